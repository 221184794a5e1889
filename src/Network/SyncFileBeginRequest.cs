using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// Corps de <c>POST /api/v1/sync/file/begin</c>. Compatible avec le body
/// traditionnel (pas de chunks, juste les métadonnées du fichier à commiter
/// après l'upload) — choix fait ici pour ne pas supporter le flux par chunks
/// (simplifie nettement le code) ; <c>chunk_bytes</c> reste toutefois exposé
/// via whoAmI au cas où on migrerait plus tard.
/// </summary>
internal sealed record SyncFileBeginRequest(
    [property: JsonPropertyName("sha256")] string Sha256,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("mime")] string Mime,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("purpose")] string Purpose,
    [property: JsonPropertyName("variant")] string Variant);
