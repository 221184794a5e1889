/*
 * Maps bound values to WPF Visibility for one-way bindings. Booleans, strings, counts and null
 * checks each become Visible or Collapsed. Every ConvertBack returns Binding.DoNothing, so the
 * source is never written back. Shared instances are kept as static fields, so bindings reuse them
 * instead of building new converters.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelbeNor.UI.Record;

internal static class RecordConverters
{
    /// <summary>
    /// Each plain/inverted pair is one class, differing only in the flag passed at construction.
    /// </summary>
    public static readonly RecordBoolToVisConverter BoolToVis = new(invert: false);
    public static readonly RecordBoolToVisConverter InvBoolToVis = new(invert: true);
    public static readonly RecordEmptyToCollapsedConverter EmptyToCollapsed = new();
    public static readonly RecordCountToVisConverter CountToVis = new();
    public static readonly RecordNullToVisConverter NullToVis = new(invert: false);
    public static readonly RecordNullToVisConverter NotNullToVis = new(invert: true);
}

internal sealed class RecordBoolToVisConverter : IValueConverter
{
    private readonly bool _invert;
    public RecordBoolToVisConverter(bool invert) => _invert = invert;
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // Any non-bool value, null included, counts as false, so BoolToVis collapses it and
        // InvBoolToVis shows it.
        var b = v is bool x && x;
        if (_invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class RecordEmptyToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// Non-string values such as numbers become null through the as cast, so they collapse too.
    /// </summary>
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        string.IsNullOrEmpty(v as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class RecordCountToVisConverter : IValueConverter
{
    public object Convert(object v, Type t, object p, CultureInfo c) =>
        v is int n && n > 0 ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}

internal sealed class RecordNullToVisConverter : IValueConverter
{
    private readonly bool _invert;
    public RecordNullToVisConverter(bool invert) => _invert = invert;
    public object Convert(object v, Type t, object p, CultureInfo c)
    {
        // NullToVis shows only a null value, while NotNullToVis shows any non-null value.
        var b = v is null;
        if (_invert) b = !b;
        return b ? Visibility.Visible : Visibility.Collapsed;
    }
    public object ConvertBack(object v, Type t, object p, CultureInfo c) => Binding.DoNothing;
}
