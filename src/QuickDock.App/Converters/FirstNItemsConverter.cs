using System.Globalization;
using System.Windows.Data;

namespace QuickDock.App.Converters;

/// <summary>
/// Filtra os N primeiros itens de uma coleção. N vem do <c>ConverterParameter</c>;
/// sem ele, todos os itens são devolvidos.
/// </summary>
public sealed class FirstNItemsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Only the first bound value is used; a missing or non-enumerable value yields an empty
        // array.
        if (values.Length == 0 || values[0] is not System.Collections.IEnumerable source)
            return Array.Empty<object>();

        // A non-string or unparsable parameter means no limit; zero or a negative value yields an
        // empty list.
        var max = parameter as string is { } s && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? n
            : int.MaxValue;

        return source.Cast<object>().Take(max).ToList();
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
