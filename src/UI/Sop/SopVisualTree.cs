using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace MelbeNor.UI.Sop;

internal static class SopVisualTree
{
    // Full logical+visual parent shim for hit tests. Walks whichever tree
    // the node lives in (content/framework vs Visual/Visual3D).
    internal static DependencyObject? Parent(DependencyObject node)
    {
        // Content elements are not Visuals, so VisualTreeHelper cannot walk them; try the content
        // parent first, then the logical parent, and return null for any other node.
        return node is ContentElement c
            ? ContentOperations.GetParent(c) ?? (c as FrameworkContentElement)?.Parent
            : node is Visual or Visual3D
                ? VisualTreeHelper.GetParent(node)
                : (node as FrameworkElement)?.Parent;
    }
}
