using System.Windows;
using System.Windows.Controls;

namespace MelbeNor.UI.Sop;

// One desc slot shows screenshots (big card) or section labels (compact
// row) depending on which item shape landed in it.
internal sealed class SopShotTemplateSelector : DataTemplateSelector
{
    public DataTemplate? ShotTemplate { get; set; }
    public DataTemplate? SectionTemplate { get; set; }

    public override DataTemplate? SelectTemplate(object item, DependencyObject container)
    {
        // Anything that is not a section view model, including null, gets ShotTemplate.
        return item is SopScreenshotVm { IsSection: true } ? SectionTemplate : ShotTemplate;
    }
}
