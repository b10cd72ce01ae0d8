namespace QuickDock.Core.Models;

/// <summary>
/// A named sub-section within the folder dock for grouping folder tabs.
/// Folders added under a group appear beneath a styled group header label.
/// </summary>
public record FolderGroup
{
    /// <summary>Unique identifier.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Display name shown in the group header (e.g. "Work", "Personal").</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Header accent color as hex string (e.g. #FFA0A0FF). null = default accent.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Sort order (which position within the vertical folder list).</summary>
    public int Order { get; init; }

    /// <summary>Whether the group's folders are expanded in the dock UI.</summary>
    public bool IsExpanded { get; init; } = true;
}
