namespace QuickDock.Core.Models;

/// <summary>
/// Global hotkey configuration stored in settings.json.
/// </summary>
public record HotkeySettings
{
    /// <summary>Global hotkey to toggle show/hide. null = use default.</summary>
    public string? ToggleShowHide { get; init; }

    /// <summary>Whether the global popup hotkey is active.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>Modifier key names, e.g. "Control", "Shift", "Alt", "Win".</summary>
    public List<string> Modifiers { get; init; } = ["Control", "Alt"];

    /// <summary>Key name, e.g. "Space", "Q", "F12".</summary>
    public string Key { get; init; } = "Space";
}
