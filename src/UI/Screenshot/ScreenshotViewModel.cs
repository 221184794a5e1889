using System.ComponentModel;
using System.IO;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media.Imaging;
using Clipboard = System.Windows.Clipboard;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MelbeNor.AI;
using MelbeNor.Capture;
using MelbeNor.Core.Hotkeys;
using MelbeNor.Persistence;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using MelbeNor.UI.Overlays;

namespace MelbeNor.UI.Screenshot;

internal sealed partial class ScreenshotViewModel : ObservableObject
{
    private readonly CaptureEngine _engine;
    private readonly CaptureStore _store;
    private readonly OcrEngine _ocr;
    private readonly ISettingsStore _settings;
    private readonly AIDescriptionService _ai;
    private readonly ILogger<ScreenshotViewModel> _logger;

    [ObservableProperty] private ICollectionView? _recentPreview;
    [ObservableProperty] private ICollectionView? _savedPreview;
    [ObservableProperty] private int _recentTotal;
    [ObservableProperty] private int _savedTotal;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CaptureStatusText))] private bool _isCapturing;
    [ObservableProperty] [NotifyPropertyChangedFor(nameof(CaptureStatusText))] private bool _isCountingDown;

    /// <summary>
    /// Both flags notify this property; during a countdown "Waiting…" wins, otherwise "Capturing…".
    /// </summary>
    public string CaptureStatusText => IsCountingDown ? "Waiting…" : "Capturing…";

    /// <summary>A capture that ends, cancelled or not, shows the main window again if it hid it.</summary>
    partial void OnIsCapturingChanged(bool value)
    {
        if (!value) MainWindowOutOfCapture.Restore();
    }

    /// <summary>
    /// Raised when an MRU / card / capture hud item needs the annotation window opened. The main window subscribes
    /// and switches the active mode before opening the window.
    /// </summary>
    internal event Action<CaptureRecord>? OpenAnnotation;

    /// <summary>
    /// Invoke blocks the caller until the subscriber returns, so a caller on a background thread
    /// waits for the window to open.
    /// </summary>
    internal void RaiseOpenAnnotation(CaptureRecord record)
    {
        // Always run the subscriber on the UI thread.
        System.Windows.Application.Current.Dispatcher.Invoke(() => OpenAnnotation?.Invoke(record));
    }

    // Feedback banner text shown across all tabs.
    [ObservableProperty] private string _statusMessage = string.Empty;

    internal ScreenshotViewModel(CaptureEngine engine, CaptureStore store, OcrEngine ocr, ISettingsStore settings,
        ILogger<ScreenshotViewModel> logger, AIDescriptionService? ai = null)
    {
        _engine = engine;
        _store = store;
        _ocr = ocr;
        _settings = settings;
        _ai = ai!;
        _logger = logger;
        Refresh();

        // The capture cards' shortcut labels are bound to settings rows, so re-render them when the
        // user rebinds a shortcut — otherwise the labels stay stale until the next app restart.
        _settings.SettingChanged += key =>
        {
            // Only the three capture actions are tracked here; changes to other keys do not
            // re-render these labels.
            if (key == HotkeyActionMeta.SettingsKey(HotkeyAction.CaptureFullscreen)) OnPropertyChanged(nameof(FullScreenShortcut));
            else if (key == HotkeyActionMeta.SettingsKey(HotkeyAction.CaptureRegion)) OnPropertyChanged(nameof(RegionShortcut));
            else if (key == HotkeyActionMeta.SettingsKey(HotkeyAction.CaptureWindow)) OnPropertyChanged(nameof(WindowShortcut));
        };
    }

    // Live values for the capture cards' shortcut labels (settings-bound overrides, falling back to the default combo).
    public string FullScreenShortcut => CurrentCombo(HotkeyAction.CaptureFullscreen);
    public string RegionShortcut => CurrentCombo(HotkeyAction.CaptureRegion);
    public string WindowShortcut => CurrentCombo(HotkeyAction.CaptureWindow);

    /// <summary>
    /// A missing setting falls back to the action's default combo, so the label is never null.
    /// </summary>
    private string CurrentCombo(HotkeyAction action)
        => _settings.GetString(HotkeyActionMeta.SettingsKey(action)) ?? HotkeyActionMeta.DefaultCombo(action);

    /// <summary>
    /// Counts down before a capture: the given number of seconds, or the user's 'shot.countdown' setting when none is given.
    /// </summary>
    private async Task RunScreenshotCountdownAsync(int? overrideSeconds = null)
    {
        // A passed value takes precedence over the setting. Zero or a negative value skips the
        // countdown entirely, and IsCountingDown is never raised.
        int s = overrideSeconds ?? _settings.GetInt("shot.countdown", 0);
        if (s <= 0) return;
        IsCountingDown = true;
        try
        {
            await CountdownOverlayWindow.RunAsync(s);
            // This short pause after the overlay closes lets its last frame leave the screen, so
            // the countdown window is not captured along with the content.
            await Task.Delay(150);
        }
        finally
        {
            // Resetting in finally keeps the status text from sticking on "Waiting…" if the
            // overlay throws.
            IsCountingDown = false;
        }
    }

    [RelayCommand]
    private async Task CaptureFullScreenAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            // Pick which screen FIRST — the monitor stays put, so this needs no countdown.
            var monitor = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => MonitorPickerWindow.Pick("Select the monitor you want to capture"));
            // Returning here still runs finally, so IsCapturing is cleared on cancel.
            if (monitor is null) return;                 // picker cancelled → abort the whole capture

            // Yield to message loop so the picker has finished its visual dismissal before the desktop composite runs underneath it.
            await Task.Delay(180);

            await RunScreenshotCountdownAsync();

            var result = await _engine.CaptureMonitorAsync(monitor);
            // A null result ends the capture with nothing saved and no error logged.
            if (result is null) return;
            await FinishCaptureAsync(result, "Monitor · " + monitor.DeviceName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Full screen capture failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    [RelayCommand]
    private async Task CaptureRegionAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            // Countdown first, then the region picker takes the capture.
            await RunScreenshotCountdownAsync();

            var cap = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RegionSelectorWindow.PickForCaptureWithImage());
            if (cap is null) return;
            await FinishCaptureAsync(cap, $"Region {cap.PixelWidth}×{cap.PixelHeight}");
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Region capture failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    /// <summary>
    /// Capture a region after the usual countdown, then open the screenshot in the annotation editor
    /// instead of stopping at the HUD/editor setting.
    /// </summary>
    internal async Task CaptureRegionToEditorAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            await RunScreenshotCountdownAsync();

            var cap = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RegionSelectorWindow.PickForCaptureWithImage());
            if (cap is null) return;
            await FinishCaptureAsync(cap, $"Region {cap.PixelWidth}×{cap.PixelHeight}", forceEditor: true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Region capture (pen) failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    /// <summary>
    /// Full screen capture of the first monitor after a self-timer countdown of at least 5 seconds.
    /// </summary>
    internal async Task CaptureFullScreenAfterTimerAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            // The timer never runs shorter than 5 seconds. A setting of 3 gives 5, and a setting
            // of 12 gives 12.
            int seconds = Math.Max(5, _settings.GetInt("shot.countdown", 0));
            await RunScreenshotCountdownAsync(seconds);
            // No picker is shown here; the first monitor the enumerator returns is captured. If no
            // monitor is found, the capture ends quietly.
            var monitor = MonitorEnumerator.GetAll().FirstOrDefault();
            if (monitor is null) return;
            var result = await _engine.CaptureMonitorAsync(monitor);
            if (result is null) return;
            await FinishCaptureAsync(result, "Monitor · " + monitor.DeviceName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Self-timer capture failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    /// <summary>
    /// Silent "capture this area" (silent region capture): capture a region WITHOUT opening the editor or any
    /// HUD, just save the file, optionally put it on the clipboard, and play the capture sound.
    /// </summary>
    internal async Task CaptureAreaSilentAsync(bool copyOnly)
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            var cap = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => RegionSelectorWindow.PickForCaptureWithImage());
            if (cap is null) return;
            // The silent path uses the same format rule as FinishCaptureAsync but skips OCR, AI
            // and the HUD.
            string fmt = (_settings.GetString("shot.format", "PNG") ?? "PNG").ToLowerInvariant() == "jpg" ? "jpg" : "png";
            string label = $"Region {cap.PixelWidth}×{cap.PixelHeight}";
            // The save runs on a worker thread so the UI stays responsive while the file is
            // written.
            var result = await Task.Run(() => _store.SaveRawCapture(cap.Image, label, fmt));
            if (copyOnly)
                System.Windows.Application.Current.Dispatcher.Invoke(() => CopyImageToClipboard(cap.Image));
            if (_settings.GetBool("general.captureSound", true)) PlayCaptureSound();
            Refresh();                                   // a silent capture lands straight in Saved, no editor/HUD
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Silent area capture failed");
        }
        finally { IsCapturing = false; }
    }

    /// <summary>
    /// Open the most recently captured screenshot directly in the annotation editor; mirrors the
    /// MRU path, but spares having to go through the fly-out because the last screenshot is the most useful thing to open anyway.
    /// </summary>
    internal void OpenMostRecentCapture()
    {
        // Recent captures are preferred and Saved is the fallback. When both lists are empty,
        // nothing opens.
        var rec = _store.GetRecent().FirstOrDefault() ?? _store.GetSaved().FirstOrDefault();
        if (rec != null) RaiseOpenAnnotation(rec);
    }

    /// <summary>
    /// "Capture previous area": re-run the last selected area without drag
    /// (falls back to the normal drag flow on the first capture of a session).
    /// </summary>
    internal async Task CapturePreviousAreaAsync()
    {
        // LastRegion stays null until a region has been picked, and in that case the normal drag
        // flow runs instead.
        if (RegionSelectorWindow.LastRegion is not null)
        {
            // Countdown first, then capture the remembered area directly.
            IsCapturing = true;
            try
            {
                await MainWindowOutOfCapture.HideAsync();
                await RunScreenshotCountdownAsync();

                var result = await System.Windows.Application.Current.Dispatcher.InvokeAsync(
                    () => RegionSelectorWindow.CaptureRegionDirect(RegionSelectorWindow.LastRegion.Value));
                if (result is null) return;
                await FinishCaptureAsync(result, $"Region {result.PixelWidth}×{result.PixelHeight}");
                // Returning inside the try, including after an error, stops the fallback drag
                // capture below from also running.
                return;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Capture previous area failed");
                return;
            }
            finally
            {
                IsCapturing = false;
            }
        }
        // fall back to a fresh drag-region capture
        await CaptureRegionAsync();
    }

    [RelayCommand]
    private async Task CaptureWindowAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            var w = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => WindowPickerWindow.Pick("Select the window you want to capture"));
            if (w is null) return;
            // Let the picker window finish its visual dismissal BEFORE the countdown starts, otherwise the click-through picker can still be
            // topmost / visible during the countdown and the capture engine picks up the picker itself rather than the user's chosen window.
            await Task.Delay(180);
            await RunScreenshotCountdownAsync();
            var result = await _engine.CaptureWindowAsync(w.Hwnd, w.Title);
            if (result is null) return;
            await FinishCaptureAsync(result, "Window · " + w.Title);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Window capture failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    /// <summary>
    /// Captures a specific application's window, chosen in the application picker.
    /// The countdown runs only after the selection.
    /// </summary>
    [RelayCommand]
    private async Task CaptureApplicationAsync()
    {
        IsCapturing = true;
        try
        {
            await MainWindowOutOfCapture.HideAsync();
            var app = await System.Windows.Application.Current.Dispatcher.InvokeAsync(() => ApplicationPickerWindow.Pick("Select the application you want to capture"));
            if (app is null) return;                          // application picker cancelled → abort before any capture work
            // finish the picker's visual dismissal BEFORE the countdown starts, so the chosen app is unobscured while it counts down
            await Task.Delay(180);
            await RunScreenshotCountdownAsync();
            var result = await _engine.CaptureWindowAsync(app.Hwnd, app.Title);
            if (result is null) return;
            await FinishCaptureAsync(result, "App · " + app.AppName);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Application capture failed");
        }
        finally
        {
            IsCapturing = false;
        }
    }

    /// <summary>
    /// The single place a completed capture is finished with — OCR & AI description → save file → clipboard →
    /// sound → show the post capture HUD/editor.
    /// <paramref name="forceEditor"/> goes straight into the editor instead of stopping at the HUD/"open editor" preference.
    /// </summary>
    private async Task FinishCaptureAsync(CaptureResult result, string label, bool forceEditor = false)
    {
        // The screen is read: the main window comes back before the HUD or editor opens over it.
        MainWindowOutOfCapture.Restore();
        // Only a setting equal to "jpg" (in any letter case) produces JPEG. Any other value,
        // including a missing one, saves as PNG.
        string fmt = (_settings.GetString("shot.format", "PNG") ?? "PNG").ToLowerInvariant() == "jpg" ? "jpg" : "png";
        string? description = null;
        // Screen text recognition (OCR); opt-in.
        if (_settings.GetBool("adv.ocrAllow", false))
        {
            string? lang = _settings.GetString("adv.ocrLang");
            description = await _ocr.ExtractTextAsync(result.Image, lang);
        }
        // AI description; only if OCR gave nothing and it's configured.
        if (string.IsNullOrWhiteSpace(description) && _ai is not null && _ai.IsEnabled)
        {
            // The image is sent to the describer as PNG-encoded bytes, whatever format the file is
            // saved in.
            try { description = await _ai.DescribeAsync(EncodePngBytes(result.Image)); }
            catch (Exception ex) { _logger.LogWarning(ex, "AI description failed"); }
        }

        // Saving happens after OCR and AI so the description is stored with the record. The file
        // write runs off the UI thread.
        var rec = await Task.Run(() => _store.SaveRawCapture(result.Image, label, fmt, description));
        if (_settings.GetBool("general.copyToClipboard", true))
            System.Windows.Application.Current.Dispatcher.Invoke(() => CopyImageToClipboard(result.Image));

        if (_settings.GetBool("general.captureSound", true)) PlayCaptureSound();
        Refresh();

        // forceEditor overrides both preferences. When it is false and both the HUD and
        // open-editor settings are off, the capture is only saved, copied and announced.
        if (forceEditor)
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => OpenAnnotation?.Invoke(rec));
        }
        else if (_settings.GetBool("general.showCaptureHud", true))           // classic: post capture HUD first
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => ShowCaptureHud(rec, result.Image));
        }
        else if (_settings.GetBool("general.openEditorAfter", true))           // skip HUD, go straight to editor
        {
            System.Windows.Application.Current.Dispatcher.Invoke(() => OpenAnnotation?.Invoke(rec));
        }
    }

    private void ShowCaptureHud(CaptureRecord rec, System.Windows.Media.Imaging.BitmapSource image)
    {
        // The HUD callbacks capture this record and image. Delete removes the stored record and
        // then refreshes the lists, and copy ignores clipboard failures.
        var hud = new PostCaptureHud(image, rec.FilePath,
            open: () => OpenAnnotation?.Invoke(rec),
            copy: () => { try { Clipboard.SetImage(image); } catch { } },
            saveAs: () => SaveCaptureAs(rec),
            pin: () => new PinnedScreenshotWindow(image).Show(),
            delete: () => { _store.Delete(rec.Id); Refresh(); });
        hud.Show();
    }

    private void SaveCaptureAs(CaptureRecord rec)
    {
        try
        {
            var dlg = new Microsoft.Win32.SaveFileDialog
            {
                FileName = rec.FileName,
                Filter = rec.Format == "jpg" ? "JPEG image (*.jpg)|*.jpg" : "PNG image (*.png)|*.png",
            };
            // The rendered image is written in the capture's format. Nothing is written if the
            // capture no longer loads, for example after it was deleted from the HUD. An existing
            // target file is overwritten.
            if (dlg.ShowDialog() == true && _store.LoadRenderedImage(rec) is { } image)
            {
                BitmapEncoder enc = rec.Format == "jpg" ? new JpegBitmapEncoder() : new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(image));
                using var fs = File.Create(dlg.FileName);
                enc.Save(fs);
            }
        }
        catch (Exception e) { _logger.LogWarning(e, "Save-as failed"); }
    }

    /// <summary>
    /// Sound playback errors are ignored so they never abort a capture.
    /// </summary>
    private static void PlayCaptureSound()
    {
        // A screenshot "click" using the system exclamation tone.
        try { System.Media.SystemSounds.Exclamation.Play(); } catch { }
    }

    private static byte[] EncodePngBytes(System.Windows.Media.Imaging.BitmapSource src)
    {
        var enc = new System.Windows.Media.Imaging.PngBitmapEncoder();
        enc.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
        using var ms = new System.IO.MemoryStream();
        enc.Save(ms);
        // ToArray returns a copy of the stream's bytes, so the array remains usable after the
        // using block disposes the stream.
        return ms.ToArray();
    }

    internal void Refresh()
    {
        // The lists are rebuilt on the UI thread, so Refresh may be called from the worker
        // continuations after a capture.
        System.Windows.Application.Current.Dispatcher.Invoke(() =>
        {
            var recent = _store.GetRecent();
            var saved = _store.GetSaved();
            RecentTotal = recent.Count;
            SavedTotal = saved.Count;
            RecentPreview = BuildPreview(recent);
            SavedPreview = BuildPreview(saved);
        });
    }

    private ICollectionView BuildPreview(IEnumerable<CaptureRecord> records)
    {
        // Each list shows at most the 12 newest captures. RecentTotal and SavedTotal still count
        // every record, so a total can exceed the number of visible cards.
        var cards = records.OrderByDescending(r => r.CapturedAt)
            .Take(12)
            .Select(r => new CaptureCardVm(r, _store))
            .ToList();
        var view = new ListCollectionView(cards);
        // Grouping by DateGroup is what lays out the cards under date headings.
        view.GroupDescriptions.Add(new PropertyGroupDescription(nameof(CaptureCardVm.DateGroup)));
        return view;
    }

    [RelayCommand]
    private void OpenFolder() => GalleryFormat.OpenFolder(StorageRoots.ScreenshotsDir(_settings));

    /// <summary>Called by the main window after an annotation is saved: refresh the lists.</summary>
    internal void NotifyAnnotationSaved(string captureId) => Refresh();

    internal void DeleteCapture(CaptureCardVm card)
    {
        // The lists are refreshed immediately so the deleted card and the totals disappear
        // together.
        _store.Delete(card.Record.Id);
        Refresh();
    }

    /// <summary>Put an image on the clipboard, also as a "PNG" stream for apps that read that format.</summary>
    internal static void CopyImageToClipboard(System.Windows.Media.Imaging.BitmapSource image)
    {
        // Freezing makes the bitmap readable from threads other than the one that created it. The
        // clipboard and the PNG encoder may touch it off its owning thread. Bitmaps that cannot be
        // frozen are passed on as they are.
        if (image.CanFreeze && !image.IsFrozen) image.Freeze();
        var data = new System.Windows.DataObject();
        data.SetImage(image);
        try
        {
            // Some apps only read the older format name "PNG" rather than WPF's full MIME string.
            data.SetData("PNG", new System.IO.MemoryStream(EncodePngBytes(image)));
        }
        catch { }
        // Clipboard is a contended single process-wide resource (remote desktop redirection, the shell,
        // other apps hold it briefly); a transient OpenClipboard failure shouldn't kill the capture.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                // copy: true asks the clipboard to keep the data after this process exits, so a
                // pasted capture survives closing the app.
                Clipboard.SetDataObject(data, copy: true);
                return;
            }
            catch (System.Runtime.InteropServices.COMException) when (attempt < 8)
            {
                System.Threading.Thread.Sleep(50);
            }
        }
    }
}
