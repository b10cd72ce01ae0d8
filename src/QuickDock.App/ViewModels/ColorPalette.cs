namespace QuickDock.App.ViewModels;

/// <summary>Paleta fechada de cores de atalhos, pastas e grupos (a mesma dos menus de cor).</summary>
public static class ColorPalette
{
    /// <summary>
    /// Seven fixed #RRGGBB strings; the list is read-only, so the palette cannot grow or change at
    /// runtime.
    /// </summary>
    public static IReadOnlyList<string> Colors { get; } =
        ["#E5A93D", "#F28C38", "#E5534B", "#D96CA0", "#9B7BE0", "#4C9BE8", "#4CB782"];
}
