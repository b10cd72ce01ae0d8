using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuickDock.App.Converters;

/// <summary>Hides an element when the bound value is <see langword="null"/>; shows it otherwise.</summary>
public sealed class NullToVisibilityConverter : IValueConverter
{
    /// <summary>
    /// Only a null reference collapses; an empty string or a boxed zero still shows the element.
    /// </summary>
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        => value is null ? Visibility.Collapsed : Visibility.Visible;

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
