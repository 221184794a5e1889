/*
 * Maps bound values to text, arrow glyphs and Visibility for the pane's bindings. The boolean
 * converters test with an "is true" or "is bool" pattern, so null or non-bool input takes the
 * false branch. Only SopInvertBoolConverter converts back; the rest return Binding.DoNothing,
 * which leaves the source untouched in a two-way binding.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelbeNor.UI.Sop;

internal sealed class SopExpandGlyphConverter : IValueConverter
{
    /// <summary>
    /// True gives a down arrow; false, null or any other value gives a right arrow.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is true ? RxGlyphs.Text(RX.ArrowDownS) : RxGlyphs.Text(RX.ArrowRightS);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopNullToVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopYesNoConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is true ? "Yes" : "No";
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopInvBoolToVisConverter : IValueConverter
{
    /// <summary>
    /// Null also counts as not true, so a missing value shows the element.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is true ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopChevronGlyphConverter : IValueConverter
{
    /// <summary>
    /// Mirror of SopExpandGlyphConverter: true gives a right arrow, anything else a down arrow.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is true ? RxGlyphs.Text(RX.ArrowRightS) : RxGlyphs.Text(RX.ArrowDownS);
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopEmptyToVisConverter : IValueConverter
{
    /// <summary>
    /// A non-string value counts as empty because the "as" cast yields null, so the element shows.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c)
        => string.IsNullOrEmpty(v as string) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class SopInvertBoolConverter : IValueConverter
{
    /// <summary>
    /// A non-bool input, including null, yields false rather than true.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is bool b && !b;
    /// <summary>
    /// Symmetric with Convert, so a two-way binding writes the negated value back.
    /// </summary>
    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => v is bool b && !b;
}

internal sealed class SopBoolToVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c)
        => v is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object v, Type t, object p, CultureInfo c)
        => Binding.DoNothing;
}
