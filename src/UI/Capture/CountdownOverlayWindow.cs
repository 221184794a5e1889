using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MelbeNor.Capture;

/// <summary>
/// The seconds before a capture, counted down in a large number in the middle of the primary
/// screen. It takes no focus, so the window the user means to capture stays in front.
/// </summary>
internal sealed class CountdownOverlayWindow : Window
{
    private readonly TextBlock _number = new()
    {
        Foreground = Brushes.White,
        FontSize = 72,
        FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    private CountdownOverlayWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Width = Height = 160;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xB0, 0x1B, 0x1B, 0x1B)),
            CornerRadius = new CornerRadius(80),
            IsHitTestVisible = false,
            Child = _number,
        };
    }

    /// <summary>Shows the count from <paramref name="seconds"/> to 1, one a second, then closes.</summary>
    internal static Task RunAsync(int seconds)
        => Application.Current.Dispatcher.InvokeAsync(() => CountAsync(seconds)).Task.Unwrap();

    private static async Task CountAsync(int seconds)
    {
        var window = new CountdownOverlayWindow();
        window.Show();
        try
        {
            for (int s = seconds; s > 0; s--)
            {
                window._number.Text = s.ToString();
                await Task.Delay(1000);
            }
        }
        finally { window.Close(); }
    }
}
