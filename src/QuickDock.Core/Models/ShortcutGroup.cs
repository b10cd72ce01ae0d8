/*
 * Serializable record for a titled, ordered group with optional color and icon.
 */
using System.Text.Json.Serialization;

namespace QuickDock.Core.Models;

public record ShortcutGroup
{
    /// <summary>
    /// Each new instance gets a fresh random Id unless an initializer or JSON supplies one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = string.Empty;
    public string? ColorHex { get; init; }
    public int Order { get; init; }
    public bool IsExpanded { get; init; }
    public string? IconName { get; init; }

    // Backward-compat alias — existing code reads .Name
    [JsonIgnore]
    public string Name => Title;
}
