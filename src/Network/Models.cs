/*
 * Immutable records that System.Text.Json maps to and from snake_case JSON for sign-in,
 * documentation links, project and task lists, and starting work sessions; the JsonPropertyName
 * attributes decouple C# names from wire names.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace MelbeNor.Network;

/// <summary>
/// EmployeeId and EmployeeName are nullable, so a user with no linked employee still deserializes.
/// </summary>
internal sealed record AuthResponse(
    [property: JsonPropertyName("user_id")] int UserId,
    [property: JsonPropertyName("user_name")] string UserName,
    [property: JsonPropertyName("employee_id")] int? EmployeeId,
    [property: JsonPropertyName("employee_name")] string? EmployeeName,
    [property: JsonPropertyName("company_id")] int CompanyId);

internal sealed record DocsLinkRequest(
    [property: JsonPropertyName("path")] string Path);

internal sealed record DocsLinkResponse(
    [property: JsonPropertyName("url")] string Url,
    [property: JsonPropertyName("expires_in")] int ExpiresIn);

internal sealed record ProjectsResponse(
    [property: JsonPropertyName("projects")] List<Project> Projects);

/// <summary>
/// Each project nests its own tasks, so one ProjectsResponse holds the whole project-task tree.
/// </summary>
internal sealed record Project(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("tasks")] List<ProjectTask> Tasks);

/// <summary>
/// Stage is a free string, so any stage value deserializes.
/// </summary>
internal sealed record ProjectTask(
    [property: JsonPropertyName("id")] int Id,
    [property: JsonPropertyName("name")] string Name,
    [property: JsonPropertyName("stage")] string Stage);

/// <summary>
/// ProjectId, TaskId and Notes are nullable, so a session may start without a project or task.
/// </summary>
internal sealed record SessionStartRequest(
    [property: JsonPropertyName("project_id")] int? ProjectId,
    [property: JsonPropertyName("task_id")] int? TaskId,
    [property: JsonPropertyName("source")] string Source,
    [property: JsonPropertyName("notes")] string? Notes);

/// <summary>
/// StartTime stays a string and is not parsed into a date type here.
/// </summary>
internal sealed record SessionStartResponse(
    [property: JsonPropertyName("session_id")] int SessionId,
    [property: JsonPropertyName("state")] string State,
    [property: JsonPropertyName("start_time")] string StartTime);
