/*
 * Message record carrying the full dock configuration after a settings change.
 */
using QuickDock.Core.Models;

namespace QuickDock.Core.Events;

public sealed record SettingsUpdatedEvent(DockConfiguration Configuration);
