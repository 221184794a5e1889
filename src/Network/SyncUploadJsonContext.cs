namespace MelbeNor.Network;

using System.Text.Json.Serialization;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the per-tour chunked-upload queue
/// (<see cref="SyncUploadQueueState"/> + <see cref="SyncFileEntry"/>). One generated instance
/// (<c>Default</c>) is shared by the whole process.
///
/// <para>The queue is written indented. Options use <see cref="JsonIgnoreCondition.WhenWritingNull"/>, so null
/// string members of <see cref="SyncFileEntry"/> (for example <c>Mime</c>/<c>Failure</c>) and null
/// <see cref="SyncUploadQueueState.Files"/> / <see cref="SyncUploadQueueState.Tours"/> dictionaries are omitted
/// from the JSON. The file <c>state</c> is written as a string. On deserialize, the parameterless constructors of
/// <c>SyncFileEntry</c>/<c>SyncUploadQueueState</c> supply the defaults for members missing from the file.</para>
/// </summary>
[JsonSourceGenerationOptions(
    GenerationMode = JsonSourceGenerationMode.Default,
    UseStringEnumConverter = false,
    WriteIndented = true,
    DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
[JsonSerializable(typeof(SyncUploadQueueState))]
internal partial class SyncUploadJsonContext : JsonSerializerContext;
