using System.Windows;
using System.Windows.Controls;

namespace MelbeNor.UI.Tray;

/// <summary>
/// The flyout the tray icon opens: a header (<see cref="MenuBarViewModel"/>) and one button per
/// event below. The tray closes the flyout and does the work.
/// </summary>
public partial class MenuBarPopover : UserControl
{
    public MenuBarPopover()
    {
        InitializeComponent();
        Add(RX.Computer, "Open Caldafen Desktop", () => OpenApp);
        Add(RX.Settings3, "Settings", () => OpenSettings);
        AddSeparator();
        Add(RX.Fullscreen, "Screenshot — full screen", () => NewScreenshotFullscreen);
        Add(RX.Crop, "Screenshot — region", () => NewScreenshotRegion);
        AddSeparator();
        Add(RX.RecordCircle, "Recording — full screen", () => NewRecordingFullscreen);
        Add(RX.Focus3, "Recording — region", () => NewRecordingRegion);
        // The header is read again each time the flyout opens.
        IsVisibleChanged += (_, e) =>
        {
            if (e.NewValue is true) (DataContext as MenuBarViewModel)?.Refresh();
        };
    }

    public event EventHandler? OpenApp;
    public event EventHandler? OpenSettings;
    public event EventHandler? NewScreenshotFullscreen;
    public event EventHandler? NewScreenshotRegion;
    public event EventHandler? NewRecordingFullscreen;
    public event EventHandler? NewRecordingRegion;

    // The event is read at click time, so handlers added after construction are raised.
    private void Add(RX icon, string text, Func<EventHandler?> handlers)
    {
        var button = new Button
        {
            Style = (Style)FindResource("MenuItemButton"),
            Content = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Children =
                {
                    new TextBlock
                    {
                        Text = RxGlyphs.Text(icon),
                        FontFamily = new System.Windows.Media.FontFamily(RxGlyphs.FontFamily),
                        Width = 24,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center },
                },
            },
        };
        button.Click += (_, _) => handlers()?.Invoke(this, EventArgs.Empty);
        Items.Children.Add(button);
    }

    private void AddSeparator()
    {
        var line = new Border { Height = 1, Margin = new Thickness(6, 4, 6, 4) };
        line.SetResourceReference(Border.BackgroundProperty, "LineBrush");
        Items.Children.Add(line);
    }
}
