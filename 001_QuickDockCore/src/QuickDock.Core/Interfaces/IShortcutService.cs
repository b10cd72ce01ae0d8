namespace QuickDock.Core.Interfaces;

public record ResolvedShortcut(
    string TargetPath,
    string? Arguments = null,
    string? WorkingDirectory = null,
    string? IconPath = null,
    int IconIndex = 0,
    string? Description = null,
    bool IsDirectory = false);
