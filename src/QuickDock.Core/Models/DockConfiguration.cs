namespace QuickDock.Core.Models;

/// <summary>
/// Complete dock configuration - persisted to settings.json.
/// </summary>
public record DockConfiguration
{
    /// <summary>Configuration schema version for migration support.</summary>
    public int Version { get; init; } = 1;
    
    /// <summary>When the configuration was last saved.</summary>
    public DateTime LastSavedUtc { get; init; } = DateTime.UtcNow;
    
    /// <summary>General app behavior settings.</summary>
    public GeneralSettings General { get; init; } = new();
    
    /// <summary>Window position and size.</summary>
    public WindowPlacement Placement { get; init; } = new();
    
    /// <summary>Visual appearance settings.</summary>
    public AppearanceSettings Appearance { get; init; } = new();
    
    /// <summary>Global hotkey settings.</summary>
    public HotkeySettings Hotkey { get; init; } = new();
}

/// <summary>
/// General application behavior settings.
/// </summary>
public record GeneralSettings
{
    /// <summary>Auto-start with Windows.</summary>
    public bool StartWithWindows { get; init; } = true;
    
    /// <summary>Start minimized to system tray.</summary>
    public bool StartMinimizedToTray { get; init; }
    
    /// <summary>Keep window always on top of other windows.</summary>
    public bool AlwaysOnTop { get; init; } = true;
    
    /// <summary>Minimize to tray instead of taskbar.</summary>
    public bool MinimizeToTray { get; init; } = true;
    
    /// <summary>Close to tray instead of exiting.</summary>
    public bool CloseToTray { get; init; } = true;
    
    /// <summary>Lock window position and size (prevent accidental moves).</summary>
    public bool IsLocked { get; init; }
    
    /// <summary>Hide dock window after launching an item.</summary>
    public bool HideAfterLaunch { get; init; }
    
    /// <summary>Auto-hide dock when it loses focus.</summary>
    public bool HideOnLostFocus { get; init; }

    /// <summary>Auto-hide dock to a screen edge when not in use.</summary>
    public bool AutoHide { get; init; }

    /// <summary>Screen edge to hide to (Top, Left, Right, Bottom).</summary>
    public string AutoHideEdge { get; init; } = "Right";

    /// <summary>Delay before hiding in milliseconds.</summary>
    public int AutoHideDelayMs { get; init; } = 400;

    /// <summary>Collapse the dock to only show the folder dock at edge.</summary>
    public bool CollapseToEdge { get; init; } = true;

    /// <summary>Position where the folder dock appears at screen edge.</summary>
    public string EdgeDockPosition { get; init; } = "Right";

    /// <summary>Whether the dock is currently collapsed to edge.</summary>
    public bool IsCollapsed { get; init; }

    /// <summary>Auto-expand dock when cursor hovers over edge dock.</summary>
    public bool AutoExpandOnHover { get; init; } = true;
}
