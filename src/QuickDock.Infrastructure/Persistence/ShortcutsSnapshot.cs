using QuickDock.Core.Models;

namespace QuickDock.Infrastructure.Persistence;

/// <summary>
/// Immutable snapshot of the persisted shortcuts and shortcut groups.
/// </summary>
public sealed record ShortcutsSnapshot(
	List<ShortcutItem> Shortcuts,
	List<ShortcutGroup> Groups);
