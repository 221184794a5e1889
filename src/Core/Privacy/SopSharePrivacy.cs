using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text.Json.Nodes;

namespace MelbeNor.Core.Privacy;

/// <summary>
/// An intentional refusal; the message is the UI copy. Other exceptions from
/// this code mean corruption and must surface as such, never as a "Hide personal
/// data first" that would point at the wrong fix.
/// </summary>
internal class SopShareRefusedException : InvalidOperationException
{
    public SopShareRefusedException(string userMessage) : base(userMessage) { }
}

/// <summary>
/// This derives from SopShareRefusedException, so callers catching refusals show its message as UI
/// copy.
/// </summary>
internal sealed class SopPersonalDataCheckPendingException : SopShareRefusedException
{
    public const string UserMessage =
        "some screenshots have not been checked for personal data yet. Wait for the check to finish, or open the SOP again to repeat it.";

    public SopPersonalDataCheckPendingException() : base(UserMessage) { }
}

/// <summary>
/// Removes personal data from a SOP before it leaves the machine.
/// </summary>
internal static class SopSharePrivacy
{
    internal const string PendingKey = "personalDataCheckPending";
    internal const string NotCheckedKey = "personalDataNotChecked";

    internal static bool HasRedaction(string? stateJson)
    {
        if (string.IsNullOrWhiteSpace(stateJson))
            return false;
        try
        {
            // A state with no items array has no hidden areas.
            if (JsonNode.Parse(stateJson)?["items"] is not JsonArray items)
                return false;
            foreach (var item in items)
                if (item?["t"]?.GetValue<string>() == "redact")
                    return true;
            return false;
        }
        catch (Exception)
        {
            // A state that cannot be read, or whose "t" is not a string, counts as having hidden
            // areas. Its screenshot then leaves only as the annotated image.
            return true;
        }
    }

    internal static void WriteShareableCopy(string sourcePath, string destPath)
    {
        // The copy is built under a temporary name and moved into place, so destPath never holds a
        // partly written archive. A leftover temporary file from an earlier run is removed first.
        var temp = destPath + ".tmp";
        if (File.Exists(temp))
            File.Delete(temp);
        try
        {
            using (var source = ZipFile.OpenRead(sourcePath))
            {
                // Planning runs before the temporary file is created, so a refusal leaves nothing
                // on disk.
                var (originals, skip) = PlanShareableCopy(source);
                using var dest = ZipFile.Open(temp, ZipArchiveMode.Create);
                foreach (var entry in source.Entries)
                {
                    if (skip.Contains(entry.FullName))
                        continue;
                    // A swapped entry keeps the original's name but carries the annotated image's
                    // bytes.
                    var src = originals.TryGetValue(entry.FullName, out var swap) ? swap : entry;
                    var copy = dest.CreateEntry(entry.FullName, CompressionLevel.Optimal);
                    using var input = src.Open();
                    using var output = copy.Open();
                    input.CopyTo(output);
                }
            }
            // This runs after the using block has disposed dest, because the archive is only
            // complete once it is closed.
            File.Move(temp, destPath, overwrite: true);
        }
        catch
        {
            // Cleanup errors are swallowed so the first exception is the one that surfaces.
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
            throw;
        }
    }

    /// <summary>
    /// Which original swaps to its annotated image (key = original entry name)
    /// and which entries to drop. Refuses while a check is pending or when a
    /// screenshot with hidden areas has no saved image.
    /// </summary>
    internal static (Dictionary<string, ZipArchiveEntry> originals, HashSet<string> skip) PlanShareableCopy(ZipArchive src)
    {
        var originals = new Dictionary<string, ZipArchiveEntry>(StringComparer.Ordinal);
        var skip = new HashSet<string>(StringComparer.Ordinal);

        var meta = src.GetEntry("metadata.json")
            ?? throw new InvalidOperationException("The SOP file is missing its details.");
        JsonNode? metaDoc;
        using (var s = meta.Open()) metaDoc = JsonNode.Parse(s);
        var shots = metaDoc?["shots"] as JsonArray;
        // A missing array is a document with nothing in it.
        shots ??= new JsonArray();

        // One pending shot refuses the whole share, before any entry is examined.
        foreach (var node in shots)
            if (node is not null && node[PendingKey]?.GetValue<bool>() == true)
                throw new SopPersonalDataCheckPendingException();

        var known = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in shots)
        {
            var id = node?["id"]?.GetValue<string>();
            // Ids that are empty or not plain names are never added to known, so their originals
            // are dropped by the loop below.
            if (string.IsNullOrEmpty(id) || !IsSafeName(id))
                continue;
            known.Add(id);
            var stateName = "annotation_state/" + id + ".json";
            var stateEntry = src.GetEntry(stateName);
            // With no annotation state there are no hidden areas, and the original is copied as
            // is.
            if (stateEntry is null)
                continue;
            string state;
            using (var reader = new StreamReader(stateEntry.Open()))
                state = reader.ReadToEnd();
            if (!HasRedaction(state))
                continue;
            var annotated = src.GetEntry("annotated/" + id + ".png")
                ?? throw new SopShareRefusedException("a screenshot with hidden areas has no saved image yet. Open the SOP, save it, then export again.");
            // The annotation state is left out of the copy. The annotated image itself stays.
            skip.Add(stateName);
            var originalName = "originals/" + id + ".png";
            if (src.GetEntry(originalName) is not null)
                originals[originalName] = annotated;
        }

        // Originals of screenshots the document does not list are dropped.
        foreach (var entry in src.Entries)
            if (entry.FullName.StartsWith("originals/", StringComparison.Ordinal)
                && !known.Contains(Path.GetFileNameWithoutExtension(entry.Name)))
                skip.Add(entry.FullName);
        return (originals, skip);
    }

    /// <summary>
    /// Accepts at most 64 characters, each a letter, a digit, '_' or '-'. This keeps separators and
    /// dots out of the entry names built from the id.
    /// </summary>
    private static bool IsSafeName(string id)
    {
        if (id.Length > 64)
            return false;
        foreach (var c in id)
            if (!char.IsLetterOrDigit(c) && c != '_' && c != '-')
                return false;
        return true;
    }
}
