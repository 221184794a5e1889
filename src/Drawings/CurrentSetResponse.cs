/*
 * JSON reply shape: a has_link flag plus an optional link object.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

public sealed class CurrentSetResponse
{
    [JsonPropertyName("has_link")]
    public bool HasLink { get; set; }

    [JsonPropertyName("link")]
    public DrawingsLink? Link { get; set; }
}
