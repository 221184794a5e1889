namespace MelbeNor.UI;

/// <summary>
/// The text of an <see cref="RX"/> icon, as a glyph of Windows' own icon font
/// (<see cref="FontFamily"/>, "Segoe MDL2 Assets", present on Windows 10 and later).
/// </summary>
internal static class RxGlyphs
{
    internal const string FontFamily = "Segoe MDL2 Assets";

    private static readonly Dictionary<RX, char> Glyphs = new()
    {
        [RX.Crop] = '\uE7A8', [RX.Camera] = '\uE722', [RX.Vidicon] = '\uE714', [RX.Route] = '\uE81E',
        [RX.FileList3] = '\uE8A5', [RX.Question] = '\uE9CE', [RX.Settings3] = '\uE713', [RX.User] = '\uE77B',
        [RX.Fullscreen] = '\uE740', [RX.Window] = '\uE737', [RX.Computer] = '\uE7F4', [RX.RecordCircle] = '\uE7C8',
        [RX.ImageAdd] = '\uE91B', [RX.FolderAdd] = '\uE8F4', [RX.Refresh] = '\uE72C', [RX.Upload2] = '\uE898',
        [RX.Scissors] = '\uE8C6', [RX.Timer] = '\uE916', [RX.Play] = '\uE768', [RX.Mic] = '\uE720',
        [RX.Search] = '\uE721', [RX.Global] = '\uE774', [RX.Pencil] = '\uE70F', [RX.MarkPen] = '\uE7E6',
        [RX.ArrowRight] = '\uE72A', [RX.Subtract] = '\uE738', [RX.Text] = '\uE8D2', [RX.Chat1] = '\uE8BD',
        [RX.ListOrdered] = '\uE8FD', [RX.CheckboxBlank] = '\uE739', [RX.Circle] = '\uEA3A', [RX.Grid] = '\uE80A',
        [RX.ContrastDrop] = '\uE706', [RX.Focus3] = '\uE8B3', [RX.EyeOff] = '\uED1A', [RX.Palette] = '\uE790',
        [RX.Eraser] = '\uE75C', [RX.Image] = '\uEB9F', [RX.Keyboard] = '\uE765', [RX.Flashlight] = '\uE754',
        [RX.Cloud] = '\uE753', [RX.Tools] = '\uE90F', [RX.Information] = '\uE946', [RX.Cursor] = '\uE8B0',
        [RX.CheckboxFill] = '\uE73A', [RX.CircleFill] = '\uEA3B', [RX.CloseFill] = '\uE711', [RX.CloseCircleFill] = '\uEB90',
        [RX.ArrowGoBack] = '\uE7A7', [RX.ArrowGoForward] = '\uE7A6', [RX.ErrorWarning] = '\uE7BA', [RX.ErrorWarningFill] = '\uE814',
        [RX.CheckboxCircleFill] = '\uEC61', [RX.CheckboxCircleLine] = '\uE930', [RX.StopFill] = '\uE71A', [RX.PauseFill] = '\uE769',
        [RX.Attachment] = '\uE723', [RX.FileCopy] = '\uE8C8', [RX.Download2] = '\uE896', [RX.Save] = '\uE74E',
        [RX.ShareForward] = '\uE72D', [RX.Pushpin] = '\uE718', [RX.ArrowRightUp] = '\uE8AD', [RX.ExternalLink] = '\uE8A7',
        [RX.VolumeUp] = '\uE767', [RX.VolumeMute] = '\uE74F', [RX.MicOff] = '\uEC54', [RX.ArrowDownS] = '\uE70D',
        [RX.ArrowRightS] = '\uE76C', [RX.ArrowLeftS] = '\uE76B', [RX.Film] = '\uE8B2', [RX.Clipboard] = '\uE77F',
        [RX.ListCheck] = '\uE9D5', [RX.Inbox] = '\uE715', [RX.Link] = '\uE71B', [RX.FontSize] = '\uE8E9',
        [RX.Sun] = '\uE706', [RX.SunFill] = '\uE706', [RX.ShieldKeyhole] = '\uE72E', [RX.Draggable] = '\uE700',
        [RX.DragMove] = '\uE7C2', [RX.DeleteBin] = '\uE74D', [RX.File] = '\uE8A5', [RX.Image2] = '\uEB9F',
        [RX.Sip] = '\uEF3C', [RX.Eye] = '\uE7B3',
    };

    internal static string Text(RX icon) => Glyphs.TryGetValue(icon, out var c) ? c.ToString() : string.Empty;
}
