using QuickDock.Core.Enums;

namespace QuickDock.Core.Theming;

/// <summary>Resolve o tema efetivo (claro ou escuro) a partir da escolha do usuário e do Windows.</summary>
public static class ThemeResolver
{
    /// <summary>
    /// Every value other than Light or Dark, WindowsDefault included, follows the system.
    /// </summary>
    public static bool IsLight(DockTheme theme, bool systemIsLight) => theme switch
    {
        DockTheme.Light => true,
        DockTheme.Dark => false,
        _ => systemIsLight,
    };
}
