using System.Text.Json;
using System.Windows;
using Microsoft.Win32;

namespace MelbeNor.UI.Annotation;

/// <summary>How a cursor position relates to the current selection. Drives
/// which mouse handler wins — a second marquee drag, a move of the existing
/// shape, or a resize via one of the 8 handles.</summary>
internal enum DragKind
{
    Marquee,
    Move,
    /// <summary>
    /// One value stands for all 8 resize handles, so which handle was hit must be tracked outside
    /// this enum.
    /// </summary>
    Handle,

    /// <summary>Tail tip of a selected Callout — drags retarget the
    /// arrowhead to a new point inside the marquee, keeping the bubble
    /// anchored. Matches origin's "tail handle" pattern in AnnotationEditor.</summary>
    CalloutTail,
}
