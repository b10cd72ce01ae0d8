using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using QuickDock.Core.Validation;

namespace QuickDock.App.Converters;

public sealed class HexToBrushConverter : IValueConverter
{
    /// <summary>
    /// Converts a picked/typed color string (<c>#RGB</c>/<c>#RRGGBB</c>) into a frozen brush. When
    /// <paramref name="alpha"/> is given, the color's alpha channel is replaced. Returns
    /// <see langword="null"/> for an unparseable value, which leaves the bound property untouched.
    /// </summary>
    public static SolidColorBrush? Create(string? hex, byte? alpha = null)
    {
        var normalized = HexColor.Normalize(hex);
        if (normalized is null)
        {
            return null;
        }

        // ConvertFromString throws on text it cannot parse, so this relies on Normalize returning
        // either null or a parseable string.
        var color = (Color)ColorConverter.ConvertFromString(normalized);
        if (alpha is byte a)
        {
            color.A = a;
        }

        var brush = new SolidColorBrush(color);
        // Freezing makes the brush immutable and shareable across threads and binding targets.
        brush.Freeze();
        return brush;
    }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Optional alpha byte arrives via the converter parameter (e.g. "99").
        byte? alpha = null;
        // Only exactly two hex digits set the alpha. Inputs like "9", "FFF" or a non-string
        // parameter leave it unset, so the color keeps its own alpha.
        if (parameter is string p && p.Length == 2
            && byte.TryParse(p, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var parsedAlpha))
        {
            alpha = parsedAlpha;
        }

        return Create(value as string, alpha);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
