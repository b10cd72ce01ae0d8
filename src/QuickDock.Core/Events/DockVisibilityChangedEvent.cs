/*
 * Message record carrying whether the dock is now shown or hidden.
 */
namespace QuickDock.Core.Events;

public sealed record DockVisibilityChangedEvent(bool IsVisible);
