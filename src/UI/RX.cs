using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Windows;
using MelbeNor.Utilities;

namespace MelbeNor.UI;

/// <summary>Remix icon identifiers used across the UI. Kept as enum (not a
/// stringly-typed path) so usage compiles against
/// the same names as the XAML resource dictionary.</summary>
[SuppressMessage("Naming", "CA1707:Identifiers should not contain underscores", Justification = "Icon names match Remix Icon conventions (ri-arrow-right-circle)")]
internal enum RX
{
    /// <summary>
    /// Values are implicit and counted from zero in declaration order, so Crop is 0 and Eye is 85.
    /// Appending keeps existing numbers, but inserting or reordering shifts every later member.
    /// </summary>
    Crop,
    Camera,
    Vidicon,
    Route,
    FileList3,
    Question,
    Settings3,
    User,
    Fullscreen,
    Window,
    Computer,
    RecordCircle,
    ImageAdd,
    FolderAdd,
    Refresh,
    Upload2,
    Scissors,
    Timer,
    Play,
    Mic,
    Search,
    Global,
    Pencil,
    MarkPen,
    ArrowRight,
    Subtract,
    Text,
    Chat1,
    ListOrdered,
    CheckboxBlank,
    Circle,
    Grid,
    ContrastDrop,
    Focus3,
    EyeOff,
    Palette,
    Eraser,
    Image,
    Keyboard,
    Flashlight,
    Cloud,
    Tools,
    Information,
    Cursor,
    /// <summary>
    /// The Fill and Line suffixes are separate icons, not styles of one icon, such as CheckboxBlank
    /// versus CheckboxFill.
    /// </summary>
    CheckboxFill,
    CircleFill,
    CloseFill,
    CloseCircleFill,
    ArrowGoBack,
    ArrowGoForward,
    ErrorWarning,
    ErrorWarningFill,
    CheckboxCircleFill,
    CheckboxCircleLine,
    StopFill,
    PauseFill,
    Attachment,
    FileCopy,
    Download2,
    Save,
    ShareForward,
    Pushpin,
    ArrowRightUp,
    ExternalLink,
    VolumeUp,
    VolumeMute,
    MicOff,
    ArrowDownS,
    ArrowRightS,
    ArrowLeftS,
    Film,
    Clipboard,
    ListCheck,
    Inbox,
    Link,
    FontSize,
    Sun,
    SunFill,
    ShieldKeyhole,
    Draggable,
    DragMove,
    DeleteBin,
    File,
    Image2,
    Sip,
    Eye,
}
