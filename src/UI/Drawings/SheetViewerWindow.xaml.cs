using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MelbeNor.Drawings;
using MelbeNor.Network;
using MelbeNor.Persistence;
using Microsoft.Web.WebView2.Core;

namespace MelbeNor.UI.Drawings;

/// <summary>
/// One sheet in the editor page (Resources/DrawingEditor), hosted in WebView2 under
/// <see cref="DrawingEditorBridge.Host"/>: the page's files come from <see cref="OfflineMarkups.PageRoot"/>,
/// the sheet from its offline copy or a download. The page's edits and comments go through a
/// <see cref="DrawingEditorSession"/> to the shared markup outbox; a markup the server did not
/// take waits above the sheet with its choices.
/// </summary>
public partial class SheetViewerWindow : Window
{
    private static readonly TimeSpan SyncInterval = TimeSpan.FromSeconds(60);

    private readonly DrawingSheet _sheet;
    private readonly OfflineSheetEntry? _offline;
    private readonly string? _localPath;
    private readonly DateTimeOffset? _syncedAt;
    private readonly IOdooApiClient _api;
    private readonly ISettingsStore _settings;
    private readonly ICredentialStore _credentials;
    private readonly DispatcherTimer _syncTimer = new() { Interval = SyncInterval };

    private CoreWebView2Environment? _environment;
    private DrawingEditorSession? _session;
    private string? _pdfPath;
    private string? _downloaded;
    private bool _closed;

    internal SheetViewerWindow(DrawingSheet sheet, OfflineSheetEntry? offline, string? localPath, DateTimeOffset? syncedAt,
        IOdooApiClient api, ISettingsStore settings, ICredentialStore credentials)
    {
        InitializeComponent();
        _sheet = sheet;
        _offline = offline;
        _localPath = localPath;
        _syncedAt = syncedAt;
        _api = api;
        _settings = settings;
        _credentials = credentials;
        Title = $"{sheet.DisplayNumber} — {sheet.Title} (Rev {sheet.Revision})";
        _syncTimer.Tick += async (_, _) => await Guarded(SyncAsync);
        Loaded += async (_, _) => await Guarded(StartAsync);
        Closed += OnClosed;
    }

    private async Task StartAsync()
    {
        if (!WebView2Runtime.IsAvailable(out _))
        {
            Web.Visibility = Visibility.Collapsed;
            MissingPanel.Visibility = Visibility.Visible;
            return;
        }

        _pdfPath = await SheetFileAsync();
        if (_pdfPath is null || _closed) return;

        var (outbox, _, _) = OfflineMarkups.For(_settings, _credentials);
        _session = new DrawingEditorSession(outbox, _sheet.SheetRevisionId, null, _settings.ConnectedUserName ?? "You");

        _environment = await CoreWebView2Environment.CreateAsync(null, WebView2Runtime.UserDataFolder);
        await Web.EnsureCoreWebView2Async(_environment);
        if (_closed) return;
        var core = Web.CoreWebView2;
        // Every request to the page's made-up host is answered here; nothing of it goes to a network.
        core.AddWebResourceRequestedFilter(DrawingEditorBridge.Host + "*", CoreWebView2WebResourceContext.All,
            CoreWebView2WebResourceRequestSourceKinds.Document);
        core.WebResourceRequested += OnResourceRequested;
        core.WebMessageReceived += OnWebMessage;
        Web.Source = new Uri(DrawingEditorBridge.Host + "editor.html");
        _syncTimer.Start();
    }

    /// <summary>The sheet's PDF on disk: the offline copy when there is one, else a download.</summary>
    private async Task<string?> SheetFileAsync()
    {
        if (_localPath is not null && File.Exists(_localPath)) return _localPath;
        if (!_sheet.HasFile)
        {
            ShowMessage("This sheet has no file to show.");
            return null;
        }

        StatusLine.Text = "Downloading the sheet…";
        var dest = Path.Combine(Path.GetTempPath(), "MelbeNor", "sheets", $"{_sheet.SheetRevisionId}-{Guid.NewGuid():N}.pdf");
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        try
        {
            await _api.DownloadSheetAsync(_sheet, dest);
        }
        catch (Exception ex) when (ex is HttpRequestException or OdooException or TaskCanceledException or IOException)
        {
            ShowMessage("Couldn't download the sheet: " + DrawingsViewModel.Describe(ex));
            return null;
        }
        StatusLine.Text = string.Empty;
        _downloaded = dest;
        return dest;
    }

    private void OnResourceRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var path = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath);
        (string Path, string ContentType)? file = path == DrawingEditorBridge.SheetPath
            ? (_pdfPath!, "application/pdf")
            : DrawingEditorBridge.PageFile(path, OfflineMarkups.PageRoot);
        if (file is not { } f || !File.Exists(f.Path))
        {
            e.Response = _environment!.CreateWebResourceResponse(null, 404, "Not Found", string.Empty);
            return;
        }
        // Read into memory, so no file stays open while the page holds the response.
        e.Response = _environment!.CreateWebResourceResponse(
            new MemoryStream(File.ReadAllBytes(f.Path)), 200, "OK", "Content-Type: " + f.ContentType);
    }

    private async void OnWebMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        var json = e.WebMessageAsJson;
        await Guarded(async () =>
        {
            if (_session is null || JsonNode.Parse(json) is not JsonObject message) return;
            if (MarkupOutboxRules.Str(message["type"]) == "ready")
            {
                // The page is up (or was reloaded): the sheet, the markups held here, then what the
                // server has.
                Post(new JsonObject
                {
                    ["type"] = "open",
                    ["url"] = DrawingEditorBridge.SheetUrl,
                    ["title"] = Title,
                    ["note"] = _offline is null ? string.Empty : $"Offline copy from {_syncedAt?.LocalDateTime.ToString("g") ?? "an earlier sync"}",
                });
                Post(await _session.ChangeAsync());
                await SyncAsync();
                return;
            }
            foreach (var reply in await _session.HandleAsync(message)) Post(reply);
            await UpdateStatusAsync();
        });
    }

    /// <summary>Sends what waits, pulls this sheet and shows the page what changed.</summary>
    private async Task SyncAsync()
    {
        if (_session is null) return;
        Post(await _session.SyncAsync());
        await UpdateStatusAsync();
    }

    private async Task UpdateStatusAsync()
    {
        if (_session is null || _closed) return;
        var waiting = await _session.WaitingAsync();
        var parts = new List<string>();
        if (_offline is not null) parts.Add("Offline copy from " + (_syncedAt?.LocalDateTime.ToString("g") ?? "an earlier sync"));
        if (_session.LastReport is { AuthRequired: true }) parts.Add("Sign in again to send your markups.");
        else parts.Add(waiting switch
        {
            0 => "All markups sent",
            1 => "1 markup change waiting to send",
            _ => $"{waiting} markup changes waiting to send",
        });
        StatusLine.Text = string.Join("  ·  ", parts);
        await ShowDecisionAsync();
    }

    /// <summary>The first of this sheet's markups that wait for a person, with its choices.</summary>
    private async Task ShowDecisionAsync()
    {
        var op = _session is null ? null : (await _session.NeedsDecisionAsync()).FirstOrDefault();
        DecisionPanel.Visibility = op is null ? Visibility.Collapsed : Visibility.Visible;
        DecisionChoices.Children.Clear();
        if (op is null) return;
        var (headline, detail, choices) = OfflineMarkups.Describe(op);
        DecisionHeadline.Text = headline;
        DecisionDetail.Text = detail;
        foreach (var (decision, label) in choices)
        {
            var button = new Button { Content = label, Margin = new Thickness(8, 0, 0, 0) };
            button.SetResourceReference(StyleProperty, "FxButtonStyle");
            button.Click += async (_, _) => await Guarded(async () =>
            {
                Post(await _session!.DecideAsync(op.Seq, decision));
                // A kept or moved markup is queued again: send it now.
                await SyncAsync();
            });
            DecisionChoices.Children.Add(button);
        }
    }

    private void Post(JsonObject message)
    {
        if (!_closed) Web.CoreWebView2?.PostWebMessageAsJson(message.ToJsonString());
    }

    private void ShowMessage(string text)
    {
        Web.Visibility = Visibility.Collapsed;
        StatusLine.Text = string.Empty;
        Message.Text = text;
    }

    /// <summary>
    /// Runs an event's work so that a failure shows in the status line instead of ending the app:
    /// the markups file, the browser and the page's messages can all fail on their own.
    /// </summary>
    private async Task Guarded(Func<Task> work)
    {
        try
        {
            await work();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException
                                       or WebView2RuntimeNotFoundException or System.Runtime.InteropServices.COMException
                                       or InvalidOperationException)
        {
            if (!_closed) StatusLine.Text = "Something went wrong with this sheet: " + ex.Message;
        }
    }

    private void GetRuntime_Click(object sender, RoutedEventArgs e) =>
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(WebView2Runtime.DownloadUrl) { UseShellExecute = true });

    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        _syncTimer.Stop();
        Web.Dispose();
        if (_downloaded is null) return;
        try
        {
            File.Delete(_downloaded);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // a leftover download in the temp folder is harmless
        }
    }
}
