/*
 * Maps the icon-size option to a pixel size and maps pixel sizes back to the nearest option.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using QuickDock.Core.Enums;

namespace QuickDock.App.Converters;

/// <summary>Maps the settings icon-size enum onto the pixel value bound to the dock buttons.</summary>
public class IconSizeToDoubleConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is IconSizeOption size)
        {
            // Unlisted enum values and non-enum input fall back to 32, the Medium size.
            return size switch
            {
                IconSizeOption.Small => 24.0,
                IconSizeOption.Medium => 32.0,
                IconSizeOption.Large => 48.0,
                IconSizeOption.ExtraLarge => 64.0,
                _ => 32.0,
            };
        }
        return 32.0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            // The thresholds lie midway between neighboring sizes, so 36 maps to Medium and 44 to
            // Large. Non-double input gives Medium.
            return d switch
            {
                <= 28 => IconSizeOption.Small,
                <= 40 => IconSizeOption.Medium,
                <= 56 => IconSizeOption.Large,
                _ => IconSizeOption.ExtraLarge,
            };
        }
        return IconSizeOption.Medium;
    }
}
