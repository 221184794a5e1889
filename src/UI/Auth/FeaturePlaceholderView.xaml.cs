/*
 * Shows a logged-out feature's title and what logging in unlocks. Render reads the DataContext as
 * a section string, strips an optional "placeholder:" prefix, and looks up both texts by that key,
 * and the login button hands off to the main window's view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelbeNor.UI.Auth;

/// <summary>
/// The stand-in for a feature while logged out: its title, what logging in
/// unlocks, and a button that opens the login screen.
/// </summary>
public partial class FeaturePlaceholderView : UserControl
{
    public FeaturePlaceholderView()
    {
        InitializeComponent();
        // Render runs on both events, so the texts fill in whether the context is set before or
        // after loading.
        DataContextChanged += (_, _) => Render();
        Loaded += (_, _) => Render();
    }

    private void Render()
    {
        // A null or non-string DataContext becomes empty, which gets the screenshot defaults.
        var section = (DataContext as string ?? string.Empty);
        // For example, "placeholder:sop" gives key "sop", while a bare "sop" is used as is.
        var key = section.StartsWith("placeholder:", System.StringComparison.Ordinal)
            ? section["placeholder:".Length..]
            : section;
        TitleText.Text = Title(key);
        BenefitText.Text = Benefit(key);
    }

    private void LogIn_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when there is no window or its DataContext is not the main view model.
        if ((Window.GetWindow(this)?.DataContext as UI.Main.MainWindowViewModel) is { } main)
        {
            main.ShowLoginCommand.Execute(null);
        }
    }

    /// <summary>
    /// Any unmatched key, including empty, falls to the screenshot entry, as it does in Benefit.
    /// </summary>
    internal static string Title(string section) => section switch
    {
        "record" => "Record",
        "sop" => "SOP",
        "drawings" => "Drawings",
        "report" => "Daily report",
        "settings" => "Settings",
        _ => "Screenshot",
    };

    internal static string Benefit(string section) => section switch
    {
        "record" => "Log in to record your screen, a window or a region — with audio, camera and live captions.",
        "sop" => "Log in to create standard operating procedures and save them to Caldafen.",
        "drawings" => "Log in to browse your project's current drawing set and keep it available offline.",
        "report" => "Log in to write your daily report and send it to Caldafen.",
        "settings" => "Log in to change your Caldafen Desktop settings.",
        _ => "Log in to take screenshots with Caldafen Desktop, annotate them and keep them in one gallery.",
    };
}
