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

}

/// <summary>
/// Global hotkey configuration stored in dock.json.
/// </summary>
public record HotkeySettings
{
    /// <summary>Global hotkey to toggle show/hide. null = use default.</summary>
    public string? ToggleShowHide { get; init; }
}
