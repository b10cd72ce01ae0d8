/*
 * Asynchronous contract for managing dock shortcuts and the groups they belong to, plus validation
 * and target-type resolution. Every data operation takes an optional cancellation token and works
 * by Guid identity. Callers learn of changes through the ShortcutsChanged event. ResolvedShortcut
 * is a separate value record that holds the fields read from a shortcut target.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Enums;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface IShortcutService
{
    // Shortcut methods
    Task<IReadOnlyList<ShortcutItem>> GetShortcutsAsync(CancellationToken cancellationToken = default);
    Task<ShortcutItem?> GetShortcutByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ShortcutItem> AddShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default);
    Task<ShortcutItem> UpdateShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// The bool result lets callers tell whether the delete succeeded without an exception.
    /// </summary>
    Task<bool> DeleteShortcutAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ShortcutItem> DuplicateShortcutAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes the complete sequence of ids in the desired display order, not a single move.
    /// </summary>
    Task ReorderShortcutsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default);

    // Group-based methods
    Task<IReadOnlyList<ShortcutGroup>> GetGroupsAsync(CancellationToken cancellationToken = default);
    Task<ShortcutGroup?> GetGroupByIdAsync(Guid id, CancellationToken cancellationToken = default);
    Task<ShortcutGroup> AddGroupAsync(ShortcutGroup group, CancellationToken cancellationToken = default);
    Task<ShortcutGroup> UpdateGroupAsync(ShortcutGroup group, CancellationToken cancellationToken = default);
    Task<bool> DeleteGroupAsync(Guid id, CancellationToken cancellationToken = default);
    Task<bool> SetShortcutColorAsync(Guid shortcutId, string? colorHex, CancellationToken cancellationToken = default);
    /// <summary>
    /// Unlike AddGroupAsync, this returns a nullable group, so callers must handle a null result.
    /// </summary>
    Task<ShortcutGroup?> CreateGroupAsync(string name, string? colorHex = null, CancellationToken cancellationToken = default);
    Task<bool> RenameGroupAsync(Guid id, string newName, CancellationToken cancellationToken = default);
    Task<bool> SetGroupColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default);
    /// <summary>
    /// The group id is nullable, so a shortcut can be assigned to no group at all.
    /// </summary>
    Task<bool> AssignShortcutToGroupAsync(Guid shortcutId, Guid? groupId, CancellationToken cancellationToken = default);
    Task ReorderGroupsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default);

    // Validation
    Task<bool> ValidateShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default);
    /// <summary>
    /// This is the only synchronous lookup in the interface; it works from the path string alone.
    /// </summary>
    ShortcutType ResolveShortcutType(string targetPath);

    // Events
    event EventHandler? ShortcutsChanged;

    // Notify changes
    void NotifyShortcutsChanged();
}

/// <summary>
/// Only TargetPath is required; the rest default to null, icon index 0 and not a directory.
/// </summary>
public record ResolvedShortcut(
    string TargetPath,
    string? Arguments = null,
    string? WorkingDirectory = null,
    string? IconPath = null,
    int IconIndex = 0,
    string? Description = null,
    bool IsDirectory = false);
