/*
 * Reply shapes for drawing projects and their changes, each with a server_time stamp. The lists
 * take their JSON names from the serializer's naming policy.
 */
using System.Text.Json.Serialization;

namespace MelbeNor.Drawings;

public sealed class DrawingProjectsResponse
{
    public List<Project> Projects { get; set; } = [];

    [JsonPropertyName("server_time")]
    public DateTimeOffset ServerTime { get; set; }
}

public sealed class DrawingChangesResponse
{
    public List<SystemChange> Changes { get; set; } = [];

    [JsonPropertyName("server_time")]
    public DateTimeOffset ServerTime { get; set; }
}
