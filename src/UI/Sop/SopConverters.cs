/*
 * Holds one shared instance of each pane converter as static read-only fields, so bindings reuse
 * them instead of each creating its own.
 */
using System.Windows;

namespace MelbeNor.UI.Sop;

// Shared converter instances for the pane; glyphs come from the Rx icon font.
internal static class SopConverters
{
    public static readonly SopInvertBoolConverter InvertBool = new();
    public static readonly SopBoolToVisConverter BoolToVis = new();
    public static readonly SopEmptyToVisConverter EmptyToVis = new();
    public static readonly SopInvBoolToVisConverter InvBoolToVis = new();
    /// <summary>
    /// ChevronGlyph and ExpandGlyph map true to opposite arrows: ChevronGlyph shows right,
    /// ExpandGlyph shows down.
    /// </summary>
    public static readonly SopChevronGlyphConverter ChevronGlyph = new();
    public static readonly SopNullToVisConverter NullToVis = new();
    public static readonly SopYesNoConverter YesNo = new();
    public static readonly SopExpandGlyphConverter ExpandGlyph = new();
}
