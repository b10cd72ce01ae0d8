using System;

namespace QuickDock.App.ViewModels;

/// <summary>An entry shown in the dock bar, identified by its id and ordered by <see cref="Order"/>.</summary>
public interface IDockEntry
{
    Guid Id { get; }
    /// <summary>
    /// Order only sets the display position; Id is what identifies the entry.
    /// </summary>
    int Order { get; }
}
