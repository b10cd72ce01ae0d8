/*
 * Message record signalling that shortcuts changed, with an optional free-text reason.
 */
namespace QuickDock.Core.Events;

public sealed record ShortcutsModifiedEvent(string? Reason = null);
