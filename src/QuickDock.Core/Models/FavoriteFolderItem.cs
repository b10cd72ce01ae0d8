using System.Text.Json.Serialization;

namespace QuickDock.Core.Models;

/// <summary>
/// A favorite folder that can be browsed directly from the dock.
/// Double-clicking it expands an inline file browser.
/// </summary>
public record FavoriteFolderItem
{
    /// <summary>Unique identifier.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>Display name shown on the dock button.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>Full path to the folder on disk.</summary>
    public string Path { get; init; } = string.Empty;

    /// <summary>Optional icon path (image file).</summary>
    public string? IconPath { get; init; }

    /// <summary>Sort order (display position in the folder row).</summary>
    public int Order { get; init; }

    /// <summary>Whether this is one of the built-in default folders.</summary>
    public bool IsDefault { get; init; }

    /// <summary>Custom accent color as hex string (e.g. #FF6B81FF). null = default accent.</summary>
    public string? ColorHex { get; init; }

    /// <summary>Optional group ID. Null means the folder is ungrouped (standalone).</summary>
    public Guid? GroupId { get; init; }

    /// <summary>Sub-folders nested under this folder.</summary>
    public List<FavoriteFolderItem> SubFolders { get; init; } = [];

    /// <summary>Resolved folder path (alias kept for readability).</summary>
    [JsonIgnore]
    public string FolderPath => Path;
}
