using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace QuickDock.Infrastructure.Persistence;

/// <summary>
/// Immutable snapshot of the persisted shortcuts and shortcut groups.
/// </summary>
public sealed record ShortcutsSnapshot(
	List<QuickDock.Core.Models.ShortcutItem> Shortcuts,
	List<QuickDock.Core.Models.ShortcutGroup> Groups);
