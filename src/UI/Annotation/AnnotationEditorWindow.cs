using System.Windows;
using System.Windows.Media.Imaging;
using MelbeNor.Annotation;

namespace MelbeNor.UI.Annotation;

// SCAFFOLD: the entry the SOP composer calls, written by the annotation-editor work.
internal sealed class AnnotationEditorWindow : Window
{
    /// <summary>Edits an SOP shot's annotations in place on <paramref name="doc"/>, modally.</summary>
    internal static void EditSopShot(AnnotationDocument doc, BitmapSource baseImage, Window? owner)
        => throw new NotImplementedException();
}
