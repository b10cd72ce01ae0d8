/*
 * Four ways dock items can be laid out, from a single row or column to grids.
 */
namespace QuickDock.Core.Enums;

public enum DockOrientation
{
    Horizontal,
    Vertical,
    SquareGrid,
    DynamicGrid
}
