/*
 * WPF value converters that turn bindings on booleans, nulls and strings into Visibility values or
 * an inverted bool. Several of them give opposite results for the same input, so the choice
 * decides whether an element shows or hides.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MelbeNor.UI.Sop;

/// <summary>Boolean to <see cref="Visibility"/> — <c>Visibility.Collapsed</c> when true, <c>Visibility.Visible</c> otherwise.</summary>
internal sealed class InvertBoolToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Any non-bool value, null included, falls through to Visible.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>
    /// Only Collapsed maps back to true, so Hidden converts back to false.
    /// </summary>
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => value is Visibility v && v == Visibility.Collapsed;
}

internal sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only Collapsed or Visible is ever produced, never Hidden.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is null ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

internal sealed class NullOrEmptyToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// The pattern "" matches only the empty string: a whitespace string or any non-string object
    /// gives Collapsed, the reverse of EmptyStringToCollapsedConverter.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        value is null || value is "" ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

internal sealed class EmptyStringToCollapsedConverter : IValueConverter
{
    /// <summary>
    /// The "as string" cast turns non-strings such as a boxed 5 into null, so they collapse too.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) =>
        string.IsNullOrEmpty(value as string) ? Visibility.Collapsed : Visibility.Visible;
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

internal sealed class InvertBoolConverter : IValueConverter
{
    /// <summary>
    /// The same negation runs both ways, and null or non-bool input yields true.
    /// </summary>
    public object Convert(object value, Type t, object p, CultureInfo c) => !(value is bool b && b);
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => !(value is bool b && b);
}
