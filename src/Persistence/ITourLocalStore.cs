using System.Collections.Generic;
using System.Threading.Tasks;
using MelbeNor.Network;

namespace MelbeNor.Persistence;

/// <summary>
/// SOP Recorder — local persistence for recorded tours. Every created
/// tour is written to disk before any upload attempt so the user never loses
/// work and can retry an offline upload later.
///
/// Storage root (from OdooSession):
///   %LOCALAPPDATA%\CaldafenSuite\Caldafen.SOP\Tours\&lt;id&gt;\
///     metadata.json
///     shots\original\*.png
///     shots\annotated\*.png
///     exports\last-export.html
/// </summary>
internal interface ITourLocalStore
{
    /// <summary>Create a tour locally from a finished recorder run.</summary>
    Task<TourLocalMetadata> CreateAsync(TourExportPayload payload);

    /// <summary>Create a local tour from the PNGs in a recorder push directory.</summary>
    Task<TourLocalMetadata> CreateFromPushDirAsync(
        string pushDir,
        bool personalDataCheckPending = false);

    /// <summary>
    /// Create a tour store from already-loaded
    /// metadata + PNG byte arrays. Use when the caller has explicitly
    /// selected which shots to include (the IN TOUR / NOT INCLUDED
    /// picker); the metadata.Shots list must already reflect the user's
    /// pick. PNG bytes are keyed by ShotId.
    /// </summary>
    Task<TourLocalMetadata> CreateFromMetadataAsync(
        TourLocalMetadata metadata,
        IReadOnlyDictionary<string, byte[]> originalsByShotId);

    /// <summary>List every local tour, most recent first.</summary>
    Task<List<TourLocalMetadata>> ListAllAsync();

    /// <summary>Load one tour's metadata.</summary>
    Task<TourLocalMetadata?> LoadMetadataAsync(string id);

    /// <summary>Persist an updated metadata record (status / Odoo id changes).</summary>
    Task UpdateMetadataAsync(string id, TourLocalMetadata metadata);

    /// <summary>Save the original image of a shot, addressed by its shot id.</summary>
    Task SaveOriginalByShotIdAsync(string tourId, string shotId, byte[] pngBytes);

    /// <summary>Save an annotated copy of a shot.</summary>
    Task SaveAnnotatedAsync(string tourId, string shotId, byte[] pngBytes);

    /// <summary>Load an annotated shot (or null if not yet annotated).</summary>
    Task<byte[]?> LoadAnnotatedAsync(string tourId, string shotId);

    /// <summary>Save annotation state JSON (single source-of-truth for "final" version).</summary>
    Task SaveAnnotationStateAsync(string tourId, string shotId, string stateJson);

    /// <summary>Load annotation state JSON (null if none).</summary>
    Task<string?> LoadAnnotationStateAsync(string tourId, string shotId);

    /// <summary>
    /// Save a composited (highlights + annotations)
    /// PNG for the per-tour, per-shot override the wizard's Reports →
    /// SOP page picker reads when substituting the picked source image.
    /// Persisted at Shots/report/&lt;shot-id&gt;.png. Null bytes remove
    /// any prior override (user reverted to the canonical source).
    /// </summary>
    Task SaveReportImageAsync(string tourId, string shotId, byte[] pngBytes);

    /// <summary>
    /// Export the tour as a <c>.foxtour</c> ZIP file at
    /// <paramref name="destPath"/>. Useful for sharing a finished tour
    /// with the team or backing it up off-Odoo. The archive contains
    /// metadata.json + finalized PNGs only (excludes originals/ and
    /// exports/ scratch). Caller must ensure the parent dir exists.
    /// </summary>
    /// <remarks>
    /// Surfaced as "Export as .foxtour" in Workflows tab.
    /// </remarks>
    Task ExportAsFoxTourAsync(string tourId, string destPath);

    /// <summary>
    /// Import a tour previously exported via <see cref="ExportAsFoxTourAsync"/>.
    /// The .foxtour is copied into the local Tours/&lt;id&gt;/ folder; the
    /// returned metadata is ready for the caller to save / display.
    /// </summary>
    /// <remarks>
    /// Surfaced as "Import from .foxtour..." in Workflows tab.
    /// </remarks>
    Task<TourLocalMetadata?> ImportFoxTourAsync(string foxtourPath);

    /// <summary>Mark a tour as successfully uploaded.</summary>
    Task MarkUploadedAsync(string id, int odooTourId);

    /// <summary>Delete a tour (local files + metadata).</summary>
    Task DeleteAsync(string id);

    /// <summary>List tours still waiting for upload, oldest first.</summary>
    Task<List<TourLocalMetadata>> GetPendingUploadsAsync();

    /// <summary>Build the /jsonrpc/sop/create_tour request from local storage for a retry.</summary>
    Task<RecordedTourCreateRequest> BuildCreateRequestAsync(string tourId, bool isCreate = false);

    /// <summary>
    /// Path on disk to the active (annotated-fallback-original) image for this
    /// shot, or <see langword="null"/> when no candidate file exists.
    /// Used by the editor to pin shot thumbnails to disk before
    /// <see cref="SopCaptureManager.ClearTempSession"/> wipes the session.
    /// </summary>
    string? GetShotImagePath(string tourId, string shotId);

    /// <summary>
    /// Read the active image bytes for a shot (annotated when present,
    /// original otherwise). Returns <see langword="null"/> when neither
    /// exists. Used by the editor's thumbnail strip — synchronous, P/Invoke
    /// callers re-encode via BitmapToByteArray which is fast enough for
    /// per-shot bitmaps.
    /// </summary>
    byte[]? GetShotThumbnailBytes(string tourId, string shotId);

    /// <summary>
    /// Ensure Tours/&lt;tourId&gt;/annotated/ has a working
    /// (mutable) copy of every shot image. The original lives at
    /// original/&lt;id&gt;.png and never gets annotated; the working copy
    /// drives shows, exports, and shell extensions after the
    /// asymmetric SaveAnnotatedAsync transition removed the .original→.annotated
    /// rename. Skipped per-shot when the annotated copy is already in place.
    /// </summary>
    Task EnsureWorkspaceReadyAsync(string tourId);

    /// <summary>
    /// Saves the tour workspace (.foxtour v4.1) to
    /// %LOCALAPPDATA%/Caldafen/SoftCaptureSuite/foxtour-pending/&lt;id&gt;.foxtour.
    /// </summary>
    /// <param name="tourId">Metadata tour ID.</param>
    Task PersistWorkspaceToFoxTourAsync(string tourId);

    /// <summary>
    /// Returnerar canonical file path för en tour: för FoxTour-loaded tours
    /// → den laddade filens sökväg; för nya tours → prefererar
    /// <c>foxtour-pending/&lt;id&gt;.foxtour</c> om finns, annars
    /// Tours/&lt;id&gt;-folder. Returnerar null om tour inte finns på disk.
    /// </summary>
    Task<string?> GetCanonicalFilePathAsync(string tourId);
}
