/*
 * Builds a fixed-width modal delete prompt in code: a wrapped message, an optional Caldafen
 * checkbox, and Delete/Cancel buttons in a three-row grid. The caller shows it, then reads
 * Confirmed and Scope, which only the Delete click sets; Cancel, Esc or closing the window leave
 * Confirmed false.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MelbeNor.UI.Sop;

/// <summary>
/// Delete confirmation for a saved tour. When requested, an "Also delete from
/// Caldafen" checkbox lets the user widen the deletion scope.
/// </summary>
internal sealed class DeleteTourConfirmWindow : Window
{
    /// <summary>
    /// Null when the Caldafen option is not shown; every read must tolerate that.
    /// </summary>
    private readonly CheckBox? _alsoDeleteCheck;

    public bool Confirmed { get; private set; }
    /// <summary>
    /// Meaningful only when Confirmed is true; until Delete is clicked it keeps its type's default
    /// value.
    /// </summary>
    public TourDeleteScope Scope { get; private set; }

    internal DeleteTourConfirmWindow(string message, bool showCaldafenOption)
    {
        Title = "Delete";
        Width = 380;
        // Width stays at 380 while the height grows to fit however many lines the wrapped message
        // takes.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStyle = WindowStyle.ToolWindow;
        Background = Brush("SurfaceBrush", Colors.White);

        var panel = new Grid { Margin = new Thickness(18, 16, 18, 14) };
        // All three rows are Auto, so when the checkbox is not created row 1 has no content and
        // collapses to zero height, leaving the buttons directly under the message.
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        panel.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var text = new TextBlock
        {
            Text = message,
            FontFamily = AppFonts.Brand,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brush("InkBrush", Color.FromRgb(0x2B, 0x2B, 0x30)),
        };
        Grid.SetRow(text, 0);
        panel.Children.Add(text);

        if (showCaldafenOption)
        {
            _alsoDeleteCheck = new CheckBox
            {
                Content = "Also delete from Caldafen",
                FontFamily = AppFonts.Brand,
                FontSize = 12.5,
                Margin = new Thickness(0, 14, 0, 0),
                Foreground = Brush("InkBrush", Color.FromRgb(0x2B, 0x2B, 0x30)),
            };
            Grid.SetRow(_alsoDeleteCheck, 1);
            panel.Children.Add(_alsoDeleteCheck);
        }

        // IsDefault lets Enter trigger this handler, and IsCancel on the Cancel button maps Esc to
        // a false result, so keyboard use follows the same paths as clicks.
        var deleteButton = new Button
        {
            Content = "Delete",
            IsDefault = true,
            MinWidth = 80,
            Margin = new Thickness(0, 0, 8, 0),
            Padding = new Thickness(10, 5, 10, 5),
            Background = Brush("RedBrush", Color.FromRgb(0xDC, 0x35, 0x45)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        deleteButton.Click += (_, _) =>
        {
            Confirmed = true;
            // With no checkbox (option not offered) the null-conditional yields null, so Scope
            // falls back to Local; only an explicitly checked box widens it to Both.
            Scope = _alsoDeleteCheck?.IsChecked == true ? TourDeleteScope.Both : TourDeleteScope.Local;
            // Setting DialogResult closes the dialog and becomes the return value of ShowDialog.
            DialogResult = true;
        };

        var cancelButton = new Button
        {
            Content = "Cancel",
            IsCancel = true,
            MinWidth = 80,
            Padding = new Thickness(10, 5, 10, 5),
            Cursor = Cursors.Hand,
        };
        cancelButton.Click += (_, _) => DialogResult = false;

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 18, 0, 0),
        };
        buttons.Children.Add(deleteButton);
        buttons.Children.Add(cancelButton);
        Grid.SetRow(buttons, 2);
        panel.Children.Add(buttons);

        Content = panel;
    }

    /// <summary>
    /// Prefers the application's themed brush for the key; when there is no current Application,
    /// the key is absent or the resource is not a Brush, a solid brush of the fallback colour is
    /// used instead.
    /// </summary>
    private static Brush Brush(string key, Color fallback)
        => Application.Current?.TryFindResource(key) as Brush ?? new SolidColorBrush(fallback);
}
