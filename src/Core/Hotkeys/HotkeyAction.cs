/*
 * Enumerates the actions a global hotkey can be bound to, from captures and recordings to SOP
 * additions.
 */
namespace MelbeNor.Core.Hotkeys;

internal enum HotkeyAction
{
    AllInOne, ToggleDesktopIcons, RestoreLastCapture, SelfTimer,
    CaptureFullscreen, CaptureRegion, CapturePreviousArea, CaptureWindow,
    CaptureAreaCopy, CaptureAreaSave,
    RecordScreen, RecordRegion, RecordApp, StopRecording,
    AddScreenshotToSop
}
