/*
 * Theme choices: dark, light, or following the Windows default.
 */
namespace QuickDock.Core.Enums;

public enum DockTheme
{
    Dark,
    Light,
    WindowsDefault
}
