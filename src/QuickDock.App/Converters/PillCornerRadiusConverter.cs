using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using QuickDock.Core.Layout;

namespace QuickDock.App.Converters;

/// <summary>
/// Derives the bar's attached-pill corner radius from its edge. The radius is capped at the pill's visible width
/// and only the edge's free (off-monitor) corners are rounded, so the flat face stays on the monitor boundary.
/// </summary>
public sealed class PillCornerRadiusConverter : IMultiValueConverter
{
    /// <summary>Visible width of the pill; also the fallback radius.</summary>
    public const double PillVisibleWidth = 12;

    public static CornerRadius Compute(double barRadius, string? edge)
    {
        // NaN or a negative radius becomes 0, and anything else is clamped to 12. For example, 20
        // gives 12 and 8 gives 8.
        var r = double.IsNaN(barRadius) || barRadius < 0 ? 0 : Math.Min(barRadius, PillVisibleWidth);
        // CornerRadius runs TopLeft, TopRight, BottomRight, BottomLeft. A left edge rounds the
        // right-hand corners, and any edge that IsLeftEdge rejects rounds the left-hand corners.
        return DockGeometryCalculator.IsLeftEdge(edge)
            ? new CornerRadius(0, r, r, 0)
            : new CornerRadius(r, 0, 0, r);
    }

    public object? Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture)
    {
        // A missing or non-double radius, such as an unset binding value, falls back to the 12 px
        // pill width.
        var barRadius = values.Length > 0 && values[0] is double d ? d : PillVisibleWidth;
        var edge = values.Length > 1 ? values[1] as string : null;
        return Compute(barRadius, edge);
    }

    public object?[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
