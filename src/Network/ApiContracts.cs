/*
 * Immutable records map the JSON bodies exchanged with a remote API, binding each property to a
 * snake_case field through JsonPropertyName for System.Text.Json. Document links and session
 * starts each pair a request with a response, and projects nest their tasks.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// EmployeeId is the only nullable field here, so a JSON null for "employee_id" reads as null
/// rather than failing.
/// </summary>
internal sealed record AuthResponse(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("user_name")] string UserName,
    [property: JsonPropertyName("employee_id")] int? EmployeeId,
    [property: JsonPropertyName("employee_name")] string EmployeeName,
    [property: JsonPropertyName("company_id")] int CompanyId);

/// <summary>Pide un enlace efímero a un documento.</summary>
internal sealed record DocsLinkRequest([property: JsonPropertyName("path")] string Path);

internal sealed record DocsLinkResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

internal sealed record UpdateChannelResponse(
    [property: JsonPropertyName("channel")] string Channel,
    [property: JsonPropertyName("preview_allowed")] bool PreviewAllowed);

/// <summary>
/// Projects sit under a "projects" key, so the body must be an object, not a bare array.
/// </summary>
internal sealed record ProjectsResponse(
    [property: JsonPropertyName("projects")] List<Project> Projects);

internal sealed record Project(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("tasks")] List<ProjectTask> Tasks);

internal sealed record ProjectTask(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("stage")] string Stage);

/// <summary>
/// Nullable ProjectId and TaskId let a session start without a project or task.
/// </summary>
internal sealed record SessionStartRequest(
    [property: JsonPropertyName("project_id")] int? ProjectId,
    [property: JsonPropertyName("task_id")] int? TaskId,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("notes")] string? Notes);

/// <summary>
/// StartTime stays a raw string, so any date parsing is left to callers.
/// </summary>
internal sealed record SessionStartResponse(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("start_time")] string StartTime);
