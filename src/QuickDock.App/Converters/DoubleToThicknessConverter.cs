/*
 * Turns a double into a WPF Thickness with only the left side set, and reads that left value back.
 */
using System.Windows;
using System.Windows.Data;

namespace QuickDock.App.Converters;

/// <summary>Converte double (Left) para Thickness; valores negativos ou NaN viram 0.</summary>
public sealed class DoubleToThicknessConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not a double, or is NaN or negative, becomes 0. For example, -5 gives
        // Thickness(0,0,0,0) and 12.5 gives Thickness(12.5,0,0,0).
        var left = value is double d && !double.IsNaN(d) && d >= 0 ? d : 0;
        return new Thickness(left, 0, 0, 0);
    }

    /// <summary>
    /// Only Left round-trips; any other value gives 0.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => value is Thickness t ? t.Left : 0d;
}
