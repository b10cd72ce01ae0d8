using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using QuickDock.App.Converters;
using QuickDock.App.ViewModels;
using QuickDock.Core.Models;

namespace QuickDock.App.Menus;

/// <summary>Linha do menu de grupos, já desacoplada do ViewModel.</summary>
public readonly record struct GroupMenuEntry(Guid Id, string Name, string ColorHex);

/// <summary>
/// Itens e submenus compartilháveis entre o toolbar do item do dock e o
/// <c>ContextMenu</c> do cabeçalho do grupo. Mantém "mover-para-grupo" e "cor" idênticos
/// nas duas superfícies.
/// </summary>
public static class GroupMenuBuilder
{
    /// <summary>Rótulo do item que move de volta para o dock principal (sem pasta).</summary>
    public const string NoGroupHeader = "Sem grupo";

    /// <summary>Rótulo do item que remove a cor.</summary>
    public const string NoColorHeader = "Sem cor";

    /// <summary>Rótulo dos itens de gestão de grupos.</summary>
    public const string NewGroupHeader = "Novo grupo...";
    public const string RenameGroupHeader = "Renomear grupo...";
    public const string DeleteGroupHeader = "Excluir grupo";

    /// <summary>Tooltip obrigatória do excluir grupo.</summary>
    public const string DeleteGroupToolTip = "Os atalhos e pastas NAO são excluídos: eles apenas ficam sem grupo.";

    /// <summary>Cinza neutro — bola do "Sem cor".</summary>
    private const string NeutralHex = "#8A9099";

    // Geometrias vetoriais dos ícones dos itens de gestão.
    private const string RenameIconPath =
        "M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z";
    private const string DeleteIconPath =
        "M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM19 4h-3.5l-1-1h-5l-1 1H5v2h14V4z";
    private const string FolderIconPath =
        "M10 4H4c-1.1 0-1.99.9-1.99 2L2 18c0 1.1.9 2 2 2h16c1.1 0 2-.9 2-2V8c0-1.1-.9-2-2-2h-8l-2-2z";

    /// <summary>
    /// Keys are matched case-insensitively, so "#e5a93d" and "#E5A93D" give the same name.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> Names =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["#E5A93D"] = "Amarelo",
            ["#F28C38"] = "Laranja",
            ["#E5534B"] = "Vermelho",
            ["#D96CA0"] = "Rosa",
            ["#9B7BE0"] = "Roxo",
            ["#4C9BE8"] = "Azul",
            ["#4CB782"] = "Verde",
            [NeutralHex] = "Cinza",
        };

    /// <summary>Paleta fechada (a mesma <see cref="ColorPalette"/> dos ViewModels).</summary>
    public static IReadOnlyList<string> Palette => ColorPalette.Colors;

    /// <summary>
    /// A hex outside the table shows as the raw hex; null shows "Sem cor".
    /// </summary>
    public static string ColorName(string? hex)
        => hex is not null && Names.TryGetValue(hex, out var name) ? name : (hex ?? NoColorHeader);

    /// <summary>Faixa de cor num <c>Ellipse</c> para uso como <c>MenuItem.Icon</c>.</summary>
    public static UIElement CreateDot(string? hex)
    {
        var dot = new System.Windows.Shapes.Ellipse { Width = 10, Height = 10 };
        // When no brush comes back for the hex, the dot is drawn in neutral gray instead.
        dot.Fill = HexToBrushConverter.Create(hex) ?? HexToBrushConverter.Create(NeutralHex)!;
        dot.HorizontalAlignment = HorizontalAlignment.Center;
        dot.VerticalAlignment = VerticalAlignment.Center;
        return dot;
    }

    /// <summary>Glyph vetorial colorido para <c>MenuItem.Icon</c>.</summary>
    public static UIElement CreateGlyph(string pathData, string hex)
    {
        // Geometry.Parse throws FormatException on malformed path data.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(pathData),
            Fill = HexToBrushConverter.Create(hex),
            Width = 14,
            Height = 14,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        return path;
    }

    /// <summary>
    /// Submenu "Cor" reutilizável (cabeçalho do grupo e toolbar do item). <paramref name="targetId"/>
    /// identifica o grupo ou o item; <paramref name="command"/> recebe um
    /// <see cref="ColorRequest"/>.
    /// </summary>
    public static MenuItem CreateColorSubmenu(string header, string? currentHex, Guid targetId, ICommand command)
    {
        // The parent's dot shows the current colour.
        var parent = new MenuItem { Header = header, Icon = CreateDot(currentHex) };
        foreach (var item in CreateColorItems(currentHex, targetId, command))
            parent.Items.Add(item);
        return parent;
    }

    /// <summary>
    /// Itens de cor (paleta + Sem cor), sem moldura — para submenu (<see cref="CreateColorSubmenu"/>)
    /// ou para nivelar dentro do cartão fixo do hover do item no dock (hover-click-only).
    /// </summary>
    public static IReadOnlyList<Control> CreateColorItems(string? currentHex, Guid targetId, ICommand command)
    {
        var items = new List<Control>();
        foreach (var hex in Palette)
        {
            // The comparison ignores case, matching the Names lookup.
            var isCurrent = string.Equals(hex, currentHex, StringComparison.OrdinalIgnoreCase);
            // The command receives a ColorRequest carrying the target id and the chosen hex.
            items.Add(new MenuItem
            {
                Header = isCurrent ? $"{ColorName(hex)}  (atual)" : ColorName(hex),
                Icon = CreateDot(hex),
                FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                Command = command,
                CommandParameter = new ColorRequest(targetId, hex),
            });
        }

        items.Add(new Separator());
        // A null hex in the request means removing the colour. The item is disabled when there is
        // no colour to remove.
        items.Add(new MenuItem
        {
            Header = NoColorHeader,
            Icon = new System.Windows.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Stroke = HexToBrushConverter.Create(NeutralHex),
                StrokeThickness = 1.2,
            },
            IsEnabled = currentHex is not null,
            Command = command,
            CommandParameter = new ColorRequest(targetId, null),
        });
        return items;
    }

    /// <summary>
    /// Itens de "Mover para o grupo...". <paramref name="groups"/> é a lista de grupos
    /// existentes em ordem de exibição; <paramref name="onNewGroup"/> dispara o prompt inline de
    /// criação. <paramref name="currentGroupId"/> marca o grupo atual com "(atual)" em negrito.
    /// </summary>
    public static IReadOnlyList<Control> CreateMoveToGroupItems(
        Guid itemId, Guid? currentGroupId, IReadOnlyList<GroupMenuEntry> groups,
        ICommand command, Action onNewGroup)
    {
        var items = new List<Control>();
        foreach (var group in groups)
        {
            // A null currentGroupId means the item is ungrouped, so no group is marked as current.
            var isCurrent = currentGroupId.HasValue && currentGroupId.Value == group.Id;
            items.Add(new MenuItem
            {
                Header = isCurrent ? $"{group.Name}  (atual)" : group.Name,
                Icon = CreateDot(group.ColorHex),
                FontWeight = isCurrent ? FontWeights.SemiBold : FontWeights.Normal,
                Command = command,
                CommandParameter = new AssignRequest(itemId, group.Id),
            });
        }

        // The separator is added only when groups exist, so the list never starts with one.
        if (groups.Count > 0)
            items.Add(new Separator());

        // An AssignRequest with a null group moves the item out of any group. The item is disabled
        // when the item is already ungrouped.
        items.Add(new MenuItem
        {
            Header = NoGroupHeader,
            Icon = new System.Windows.Shapes.Ellipse
            {
                Width = 10,
                Height = 10,
                Stroke = HexToBrushConverter.Create(NeutralHex),
                StrokeThickness = 1.2,
            },
            IsEnabled = currentGroupId.HasValue,
            Command = command,
            CommandParameter = new AssignRequest(itemId, null),
        });

        items.Add(new Separator());

        // Uses Click rather than the command, because creating a group needs no request parameter;
        // it only opens the prompt through the callback.
        var newGroup = new MenuItem { Header = NewGroupHeader };
        newGroup.Click += (_, _) => onNewGroup();
        items.Add(newGroup);

        return items;
    }

    /// <summary>Submenu aninhado (cartão do item) que agrupa os itens de "Mover para o grupo".</summary>
    public static MenuItem CreateMoveToGroupSubmenu(
        string header, Guid itemId, Guid? currentGroupId, IReadOnlyList<GroupMenuEntry> groups,
        ICommand command, Action onNewGroup)
    {
        var parent = new MenuItem { Header = header, Icon = CreateGlyph(FolderIconPath, "#94A3B8") };
        foreach (var item in CreateMoveToGroupItems(itemId, currentGroupId, groups, command, onNewGroup))
            parent.Items.Add(item);
        return parent;
    }

    /// <summary>Itens de nível único do hover ("Renomear grupo...", cor e "Excluir grupo").</summary>
    public static IReadOnlyList<Control> CreateGroupActionItems(
        string? colorHex, Guid groupId, ICommand colorCommand,
        Action onRename, Action onDelete)
    {
        var rename = new MenuItem { Header = RenameGroupHeader, Icon = CreateGlyph(RenameIconPath, "#60A5FA") };
        rename.Click += (_, _) => onRename();

        var delete = new MenuItem { Header = DeleteGroupHeader, ToolTip = DeleteGroupToolTip, Icon = CreateGlyph(DeleteIconPath, "#EF4444") };
        // If Application.Current is null or the resource is missing, Style is null and the default
        // menu item style applies.
        delete.Style = Application.Current?.TryFindResource("MenuDestructiveItemStyle") as Style;
        delete.Click += (_, _) => onDelete();

        // Order shown: rename, colour submenu, separator, then delete at the end.
        return new List<Control>
        {
            rename,
            CreateColorSubmenu("Cor do grupo", colorHex, groupId, colorCommand),
            new Separator(),
            delete,
        };
    }

    /// <summary>
    /// Monta um <see cref="ContextMenu"/> com os itens informados, isolando a fiação entre
    /// janelas (o menu é montado em tempo de execução).
    /// </summary>
    public static ContextMenu CreateContextMenu(
        UIElement placementTarget,
        System.Windows.Controls.Primitives.PlacementMode placement,
        IEnumerable<object> items)
    {
        // A WPF element can have only one logical parent, so each menu needs freshly built items.
        // The builders here create new controls on every call.
        var menu = new ContextMenu { PlacementTarget = placementTarget, Placement = placement };
        foreach (var item in items)
            menu.Items.Add(item);
        return menu;
    }
}
