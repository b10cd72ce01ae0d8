using QuickDock.Core.Enums;

namespace QuickDock.Core.Models;

/// <summary>
/// Visual appearance settings for the dock.
/// </summary>
public record AppearanceSettings
{
    /// <summary>Size of icons in pixels (16-64).</summary>
    public int ItemSize { get; init; } = 48;
    
    /// <summary>Margin between items in pixels.</summary>
    public int ItemMargin { get; init; } = 4;

    /// <summary>Color theme (dark, light or follow Windows).</summary>
    public DockTheme Theme { get; init; } = DockTheme.WindowsDefault;

    /// <summary>Background material of the dock bar.</summary>
    public BackgroundStyle BackgroundStyle { get; init; } = BackgroundStyle.Solid;

    /// <summary>Opacity of the dock background (0-1).</summary>
    public double Opacity { get; init; } = 0.90;

    /// <summary>Icon size of the dock items.</summary>
    public IconSizeOption IconSize { get; init; } = IconSizeOption.Medium;

    /// <summary>Spacing between dock icons in pixels.</summary>
    public double IconSpacing { get; init; } = 8;

    /// <summary>Corner radius of the dock bar in pixels.</summary>
    public double CornerRadius { get; init; } = 12;

    /// <summary>Accent color as hex string.</summary>
    public string AccentColorHex { get; init; } = "#0078D4";
}
