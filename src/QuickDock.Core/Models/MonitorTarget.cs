/*
 * Describes one display: device name, primary flag, full and working-area rectangles, and a DPI
 * scale defaulting to 1.0.
 */
namespace QuickDock.Core.Models;

public record MonitorTarget
{
    public string DeviceName { get; init; } = string.Empty;
    public bool IsPrimary { get; init; }
    public MonitorBounds Bounds { get; init; } = MonitorBounds.Empty;
    public MonitorBounds WorkingArea { get; init; } = MonitorBounds.Empty;
    public double DpiScale { get; init; } = 1.0;
}
