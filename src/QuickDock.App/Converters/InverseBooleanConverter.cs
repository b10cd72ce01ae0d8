/*
 * Flips a boolean, and returns a Visibility instead when the binding target asks for one.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace QuickDock.App.Converters;

/// <summary>
/// Negates a boolean. Also works against <see cref="Visibility"/>: <c>Visible</c> ⇄ <c>Collapsed</c>.
/// </summary>
public class InverseBooleanConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            if (targetType == typeof(Visibility))
            {
                return b ? Visibility.Collapsed : Visibility.Visible;
            }
            return !b;
        }
        // Non-boolean input yields false in both directions, even for a Visibility target.
        return false;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is bool b)
        {
            return !b;
        }
        if (value is Visibility v)
        {
            // Any state other than Visible, Hidden included, reads back as true.
            return v != Visibility.Visible;
        }
        return false;
    }
}
