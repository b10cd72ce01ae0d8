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
            return size switch
            {
                IconSizeOption.Size24 => 24.0,
                IconSizeOption.Size32 => 32.0,
                IconSizeOption.Size48 => 48.0,
                IconSizeOption.Size64 => 64.0,
                _ => 32.0,
            };
        }
        return 32.0;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is double d)
        {
            return d switch
            {
                <= 28 => IconSizeOption.Size24,
                <= 40 => IconSizeOption.Size32,
                <= 56 => IconSizeOption.Size48,
                _ => IconSizeOption.Size64,
            };
        }
        return IconSizeOption.Size32;
    }
}
