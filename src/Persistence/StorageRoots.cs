namespace MelbeNor.Persistence;

/// <summary>
/// The folders the user sees: screenshots, SOPs and recordings. Both sit under the capture_save_location
/// setting when it is set, else under Documents\MelbeNor, and are created on first use.
/// </summary>
internal static class StorageRoots
{
    internal static string ScreenshotsDir(ISettingsStore settings) => Ensure(Root(settings), "Screenshots");

    internal static string SopsDir(ISettingsStore settings) => Ensure(Root(settings), "SOPs");

    internal static string RecordingsDir(ISettingsStore settings) => Ensure(Root(settings), "Recordings");

    private static string Root(ISettingsStore settings)
    {
        var chosen = settings.GetString(SettingsKeys.CaptureSaveLocation);
        return string.IsNullOrWhiteSpace(chosen)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MelbeNor")
            : chosen;
    }

    private static string Ensure(string root, string name)
    {
        var dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
