/*
 * Record holding a dock window's position, size, orientation, target monitor name and per-axis DPI
 * scale. By default it is a 520×48 horizontal bar at (100, 100) with a scale of 1.0.
 */
using QuickDock.Core.Enums;

namespace QuickDock.Core.Models;

public record WindowPlacement
{
    public double Left { get; init; } = 100;
    public double Top { get; init; } = 100;
    public double Width { get; init; } = 520;
    public double Height { get; init; } = 48;
    public DockOrientation Orientation { get; init; } = DockOrientation.Horizontal;
    public string TargetMonitorDeviceName { get; init; } = string.Empty;
    public double DpiScaleX { get; init; } = 1.0;
    public double DpiScaleY { get; init; } = 1.0;
}
