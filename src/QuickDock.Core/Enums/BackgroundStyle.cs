/*
 * Four choices for how the dock background is drawn.
 */
namespace QuickDock.Core.Enums;

public enum BackgroundStyle
{
    AcrylicBlur,
    Solid,
    Mica,
    Transparent
}
