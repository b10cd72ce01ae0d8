/*
 * Maps dock enum values, and the side strings "Right" and "Left", to Portuguese display labels for
 * WPF bindings. Convert dispatches on the runtime type of the value. Icon sizes go through a
 * shared IconSizeToDoubleConverter, so their labels also show the pixel size. Unknown enum members
 * fall back to their ToString name; other values use ToString, and null gives an empty string.
 */
using System.Globalization;
using System.Windows.Data;
using QuickDock.Core.Enums;

namespace QuickDock.App.Converters;

public sealed class EnumToDisplayNameConverter : IValueConverter
{
    /// <summary>
    /// This one shared instance is what FormatIconSize uses for every pixel lookup.
    /// </summary>
    private static readonly IconSizeToDoubleConverter IconSizePixels = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // Type patterns are checked in order; a string other than "Right" or "Left" comes back
        // unchanged.
        return value switch
        {
            DockTheme theme => theme switch
            {
                DockTheme.Dark => "Escuro",
                DockTheme.Light => "Claro",
                DockTheme.WindowsDefault => "Seguir o Windows",
                _ => theme.ToString(),
            },
            BackgroundStyle style => style switch
            {
                BackgroundStyle.AcrylicBlur => "Acrílico",
                BackgroundStyle.Solid => "Sólido",
                BackgroundStyle.Mica => "Mica",
                BackgroundStyle.Transparent => "Transparente",
                _ => style.ToString(),
            },
            IconSizeOption size => FormatIconSize(size),
            DockOrientation orientation => orientation switch
            {
                DockOrientation.Horizontal => "Horizontal",
                DockOrientation.Vertical => "Vertical",
                DockOrientation.SquareGrid => "Grade quadrada",
                DockOrientation.DynamicGrid => "Grade dinâmica",
                _ => orientation.ToString(),
            },
            string text => text switch
            {
                "Right" => "Direita",
                "Left" => "Esquerda",
                _ => text,
            },
            _ => value?.ToString() ?? string.Empty,
        };
    }

    /// <summary>
    /// The converter is display-only, so any binding that writes back throws here.
    /// </summary>
    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException("EnumToDisplayNameConverter e somente de exibicao.");

    private static string FormatIconSize(IconSizeOption size)
    {
        // The cast expects the other converter to return a boxed double for the given option; null
        // is passed as the parameter.
        var pixels = (double)IconSizePixels.Convert(size, typeof(double), null!, CultureInfo.InvariantCulture);
        var label = size switch
        {
            IconSizeOption.Small => "Pequeno",
            IconSizeOption.Medium => "Médio",
            IconSizeOption.Large => "Grande",
            IconSizeOption.ExtraLarge => "Extra grande",
            _ => size.ToString(),
        };
        // Invariant formatting always uses a point, so 32.5 shows as "(32.5 px)" even under a
        // comma-decimal culture.
        return $"{label} ({pixels.ToString(CultureInfo.InvariantCulture)} px)";
    }
}
