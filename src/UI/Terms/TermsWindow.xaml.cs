using System.Diagnostics;
using System.Windows;
using MelbeNor.Core.Terms;

namespace MelbeNor.UI.Terms;

/// <summary>
/// The first-run Terms &amp; Conditions, shown modally before anything else starts. Closing it
/// any way but Accept leaves <see cref="Accepted"/> false, and the tray shuts the app down.
/// </summary>
public partial class TermsWindow : Window
{
    public TermsWindow()
    {
        InitializeComponent();
        UpdatedText.Text = $"Last updated {TermsContent.Updated}";
        OnlineLink.ToolTip = TermsContent.OnlineUrl;
        SectionList.ItemsSource = TermsContent.Sections.Select(s => new TermsSectionVm(s.Title, s.Body)).ToList();
    }

    /// <summary>True once the user pressed Accept. Decline (IsCancel) closes the dialog with it false.</summary>
    public bool Accepted { get; private set; }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        Close();
    }

    private void OnlineLink_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo(TermsContent.OnlineUrl) { UseShellExecute = true });
        }
        catch
        {
            // No browser registered: the text above is the full terms anyway.
        }
    }
}
