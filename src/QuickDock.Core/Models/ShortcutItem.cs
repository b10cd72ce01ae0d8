/*
 * Serializable record for one launchable shortcut: its target, arguments, icon choices, group
 * link, ordering and validity state.
 */
using System.Text.Json.Serialization;
using QuickDock.Core.Enums;

namespace QuickDock.Core.Models;

public record ShortcutItem
{
    /// <summary>
    /// A random Id is made at construction and replaced only when an initializer or the JSON sets
    /// one.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();
    public string Title { get; init; } = string.Empty;
    public string TargetPath { get; init; } = string.Empty;
    public string Arguments { get; init; } = string.Empty;
    public string WorkingDirectory { get; init; } = string.Empty;
    public ShortcutType Type { get; init; }

    public string? IconPath { get; init; }
    public string? CustomIconPath { get; init; }
    public int CustomIconIndex { get; init; } = 0;

    public bool RunAsAdmin { get; init; }
    public Guid? GroupId { get; init; }
    public string? ColorHex { get; init; }
    public int Order { get; init; }

    /// <summary>
    /// Defaults to true, so an item counts as valid until set otherwise.
    /// </summary>
    public bool IsValid { get; init; } = true;
    public string? LastErrorMessage { get; init; }
    /// <summary>
    /// Without a stored value, this is the UTC time the instance was constructed.
    /// </summary>
    public DateTime DateAddedUtc { get; init; } = DateTime.UtcNow;

    // Backward-compat aliases — existing code reads .Name and .CreatedAtUtc
    [JsonIgnore]
    public string Name => Title;
    [JsonIgnore]
    public DateTime CreatedAtUtc => DateAddedUtc;
}
