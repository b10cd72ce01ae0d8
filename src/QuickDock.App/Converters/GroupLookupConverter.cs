using System.Collections;
using System.Globalization;
using System.Windows.Data;
using QuickDock.App.ViewModels;

namespace QuickDock.App.Converters;

/// <summary>
/// Resolve a cor ou o nome de um grupo a partir do seu <see cref="Guid"/> numa coleção de
/// grupos. <c>values[0]</c> é o id do grupo e <c>values[1]</c> a coleção;
/// com o parâmetro <c>"color"</c> devolve o pincel da cor, senão o nome.
/// </summary>
public sealed class GroupLookupConverter : IMultiValueConverter
{
    /// <summary>Rótulo devolvido no modo <c>GroupName</c> quando o item está sem grupo.</summary>
    public const string NoGroupLabel = "Sem grupo";

    public object Convert(object[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        var group = FindGroup(values);
        // The mode check ignores case; any other parameter, or none, returns the name.
        if (parameter is string mode && string.Equals(mode, "color", StringComparison.OrdinalIgnoreCase))
            return HexToBrushConverter.Create(group?.ColorHex);
        // A missing, non-Guid or unknown id shows "Sem grupo".
        return group?.Name ?? NoGroupLabel;
    }

    public object[] ConvertBack(object value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private static FolderGroupViewModel? FindGroup(object[] values)
    {
        // values[0] must be a boxed Guid. A null or DependencyProperty.UnsetValue, as during
        // binding setup, resolves to no group.
        if (values.Length < 2 || values[0] is not Guid id)
            return null;
        if (values[1] is not IEnumerable groups)
            return null;

        // Linear scan; if two groups share an id, the first one wins.
        foreach (var candidate in groups)
            if (candidate is FolderGroupViewModel group && group.Id == id)
                return group;
        return null;
    }
}
