/*
 * Works out where the dock should reappear and where its collapsed pill sits, using plain numbers
 * rather than window APIs. The expanded rectangle arrives in DIPs and is converted to physical
 * pixels with the source scale, so it can be compared with monitor bounds. The monitor with the
 * largest overlap wins, falling back to the primary one and then the first. That monitor's working
 * area is turned back into DIPs. The restore rectangle is sized and clamped inside it, and the
 * fixed pill is pinned to the chosen edge, centred on the restored bar.
 */
using QuickDock.Core.Models;

namespace QuickDock.Core.Layout;

/// <summary>
/// Planeja a transição entre a barra expandida e a pílula recolhida usando coordenadas físicas.
/// </summary>
public readonly record struct DockGeometryPlan(
    MonitorTarget? Monitor,
    double DpiScale,
    MonitorBounds Pill,
    MonitorBounds Restore,
    bool MovedToPrimary);

/// <summary>
/// Calcula geometrias de pílula/restauração sem depender de WPF ou Win32.
/// </summary>
public static class DockGeometryCalculator
{
    /// <summary>
    /// These sizes are in DIPs, because they are compared against the working area after it is
    /// divided by the target scale.
    /// </summary>
    public const double PillWidth = 22;
    public const double PillHeight = 72;
    public const double MinExpandedWidth = 110;
    public const double MinExpandedHeight = 46;

    /// <summary>
    /// A null edge, or any value other than "Left" in any casing, places the pill on the right
    /// edge.
    /// </summary>
    public static bool IsLeftEdge(string? edge) =>
        string.Equals(edge, "Left", StringComparison.OrdinalIgnoreCase);

    public static DockGeometryPlan Plan(
        IReadOnlyList<MonitorTarget> monitors,
        MonitorBounds expandedDip,
        double sourceDpiScale,
        string edge)
    {
        ArgumentNullException.ThrowIfNull(monitors);
        if (monitors.Count == 0)
            throw new ArgumentException("E necessario ao menos um monitor.", nameof(monitors));

        // With a scale of 1.5, the DIP rectangle (100, 50, 400, 48) becomes the physical rectangle
        // (150, 75, 600, 72).
        var safeSourceScale = NormalizeScale(sourceDpiScale);
        var expandedPhysical = new MonitorBounds(
            expandedDip.X * safeSourceScale,
            expandedDip.Y * safeSourceScale,
            expandedDip.Width * safeSourceScale,
            expandedDip.Height * safeSourceScale);

        MonitorTarget? best = null;
        // Starting at zero means a monitor with no overlap is never picked, so best stays null
        // when the bar is entirely off-screen.
        double bestArea = 0;
        foreach (var monitor in monitors)
        {
            var area = IntersectionArea(expandedPhysical, monitor.Bounds);
            if (area > bestArea)
            {
                bestArea = area;
                best = monitor;
            }
        }

        // This is true whenever nothing overlaps, even when no monitor is flagged primary and
        // monitors[0] is used.
        var movedToPrimary = best is null;
        var target = best
            ?? monitors.FirstOrDefault(m => m.IsPrimary)
            ?? monitors[0];

        var targetScale = NormalizeScale(target.DpiScale);
        var workingDip = new MonitorBounds(
            target.WorkingArea.X / targetScale,
            target.WorkingArea.Y / targetScale,
            target.WorkingArea.Width / targetScale,
            target.WorkingArea.Height / targetScale);

        // When the scales match, or the bar was moved off-screen, the original DIPs are reused and
        // later clamped. Otherwise a physical width of 600 at a target scale of 1.25 becomes 480
        // DIPs.
        var expandedTargetDip = Math.Abs(safeSourceScale - targetScale) < 1e-9 || movedToPrimary
            ? expandedDip
            : new MonitorBounds(
                expandedPhysical.X / targetScale,
                expandedPhysical.Y / targetScale,
                expandedPhysical.Width / targetScale,
                expandedPhysical.Height / targetScale);

        // The minimum is applied first and then capped by the working area, so a working area
        // narrower than 110 yields a width below MinExpandedWidth.
        var width = Math.Min(Math.Max(expandedTargetDip.Width, MinExpandedWidth), workingDip.Width);
        var height = Math.Min(Math.Max(expandedTargetDip.Height, MinExpandedHeight), workingDip.Height);
        var x = ClampPosition(expandedTargetDip.X, workingDip.Left, workingDip.Right - width);
        var y = ClampPosition(expandedTargetDip.Y, workingDip.Top, workingDip.Bottom - height);
        var restore = new MonitorBounds(x, y, width, height);

        var pillX = IsLeftEdge(edge)
            ? workingDip.Left
            : workingDip.Right - PillWidth;
        // Centres the pill on the restored bar. For a restore Y of 200 and height 48, the centre
        // is 224, so pillY is 224 − 36 = 188 before clamping.
        var pillY = ClampPosition(
            restore.Y + restore.Height / 2 - PillHeight / 2,
            workingDip.Top,
            workingDip.Bottom - PillHeight);
        var pill = new MonitorBounds(pillX, pillY, PillWidth, PillHeight);

        // DpiScale is the normalised target scale, so it is never zero or NaN.
        return new DockGeometryPlan(target, targetScale, pill, restore, movedToPrimary);
    }

    /// <summary>
    /// Zero, negative and NaN scales all become 1.0, which prevents division by zero above.
    /// </summary>
    private static double NormalizeScale(double scale)
        => double.IsNaN(scale) || scale <= 0 ? 1.0 : scale;

    /// <summary>
    /// When the item is larger than the range, max falls below min and the value is pinned to min.
    /// For example, value 50 with min 0 and max −10 gives 0, not −10.
    /// </summary>
    private static double ClampPosition(double value, double min, double max)
    {
        if (max < min)
            return min;
        return Math.Min(Math.Max(value, min), max);
    }

    private static double IntersectionArea(MonitorBounds a, MonitorBounds b)
    {
        var width = Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        var height = Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top);
        // Rectangles that only touch along an edge give 0, so they never count as overlapping.
        return width <= 0 || height <= 0 ? 0 : width * height;
    }
}
