using System.Text.Json.Serialization;

namespace MelbeNor.Recording;

/// <summary>
/// One step recorded on the desktop, sent to the extension as tour_step_captured.step with the
/// same camelCase keys as the extension's own steps.
/// </summary>
internal sealed record NativeTourStep(
    [property: JsonPropertyName("displayType")] string DisplayType,
    [property: JsonPropertyName("content")] string Content,
    [property: JsonPropertyName("trigger")] string Trigger,
    [property: JsonPropertyName("run")] string Run,
    [property: JsonPropertyName("position")] string Position,
    [property: JsonPropertyName("stepUrl")] string StepUrl,
    [property: JsonPropertyName("appName")] string AppName,
    [property: JsonPropertyName("screenshotB64")] string? ScreenshotB64);
