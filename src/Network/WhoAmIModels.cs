using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// Réponse d'<c>GET /api/v1/config/whoami</c>. Seul le bloc <c>sync</c>
/// nous intéresse pour le moment (<see cref="Services.FileCaptureSyncService"/>);
/// les autres champs (permissions, dépôt...) sont ignorés par ce client.
/// </summary>
internal sealed record WhoAmIResponse(
    [property: JsonPropertyName("version")] int? Version = null,
    [property: JsonPropertyName("sync")] WhoAmISyncBlock? Sync = null);

/// <summary>
/// Sous-bloc <c>sync</c> de <c>/whoami</c> (SSOT 8.0.0). L'export FileCapture
/// n'utilise que <c>files.chunk_bytes</c> et toute la section <c>files.file_refs</c>
/// — <c>jobs.kinds</c> (le flux d'upload alternatif Dolibarr) est volontairement
/// ignoré, cf. <see cref="Services.FileCaptureSyncService"/>.
/// </summary>
internal sealed record WhoAmISyncBlock(
    [property: JsonPropertyName("files")] WhoAmISyncFiles? Files = null);

/// <summary>
/// Both fields default to null, so a /whoami reply lacking chunk_bytes or file_refs still
/// deserializes. Callers must treat null as "not sent", not as zero or an empty list.
/// </summary>
internal sealed record WhoAmISyncFiles(
    [property: JsonPropertyName("chunk_bytes")] int? ChunkBytes = null,
    [property: JsonPropertyName("file_refs")] List<string>? FileRefs = null);
