/*
 * Installs a custom placement callback on a Popup through the attached Enabled property. The
 * callback converts the target's screen origin to device-independent units, reads the work area of
 * the target window's monitor, and builds four positions above, below, right and left of the
 * target. Candidates are ordered by the window's shape: the first one that fits inside the work
 * area wins, and otherwise the one with the most visible area wins, returned as an offset from the
 * target's origin.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.App.Behaviors;

/// <summary>
/// Places a dock popup on the side of its target where it fits in the work area, or where most of it stays visible.
/// </summary>
public static class PopupSmartPlacement
{
    /// <summary>
    /// Distance between the target's edge and the popup on whichever side the popup is placed.
    /// </summary>
    private const double Gap = 6;

    public static readonly DependencyProperty EnabledProperty = DependencyProperty.RegisterAttached(
        name: "Enabled",
        propertyType: typeof(bool),
        ownerType: typeof(PopupSmartPlacement),
        defaultMetadata: new PropertyMetadata(defaultValue: false, propertyChangedCallback: OnEnabledChanged));

    public static bool GetEnabled(DependencyObject element) => (bool)element.GetValue(EnabledProperty);

    public static void SetEnabled(DependencyObject element, bool value) => element.SetValue(EnabledProperty, value);

    private static void OnEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Popup popup)
        {
            return;
        }

        // The lambda captures the popup so Place can read its PlacementTarget each time WPF asks
        // for a position.
        popup.CustomPopupPlacementCallback = (popupSize, targetSize, _) => Place(popup, popupSize, targetSize);
    }

    private static CustomPopupPlacement[] Place(Popup popup, Size popupSize, Size targetSize)
    {
        // Without a target element attached to a presentation source, screen coordinates cannot be
        // read, so the popup goes straight below the target.
        if (popup.PlacementTarget is not FrameworkElement target
            || PresentationSource.FromVisual(target) is not PresentationSource)
        {
            return [new CustomPopupPlacement(new Point(0, targetSize.Height + Gap), PopupPrimaryAxis.Vertical)];
        }

        var dpi = VisualTreeHelper.GetDpi(target);
        var targetOriginDevice = target.PointToScreen(new Point(0, 0));
        // PointToScreen gives device pixels, so dividing by the DPI scale puts the origin in the
        // same units as the work area.
        var targetOrigin = new Point(targetOriginDevice.X / dpi.DpiScaleX, targetOriginDevice.Y / dpi.DpiScaleY);
        var work = GetWorkArea(target, dpi);

        // A window taller than it is wide is treated as a dock on a side edge, so left and right
        // placements are tried first.
        bool sideDock = Window.GetWindow(target) is { } w && w.ActualHeight > w.ActualWidth;

        double spaceRight = work.Right - (targetOrigin.X + targetSize.Width);
        double spaceLeft = targetOrigin.X - work.Left;

        // Centered on the target and clamped into the work area. For example, a target at X 10
        // with width 40 and a popup width of 200 gives 10 - 80 = -70, which is clamped to
        // work.Left.
        var above = new Point(
            Clamp(targetOrigin.X + ((targetSize.Width - popupSize.Width) / 2), work.Left, work.Right - popupSize.Width),
            targetOrigin.Y - popupSize.Height - Gap);
        var below = new Point(above.X, targetOrigin.Y + targetSize.Height + Gap);

        // The side positions are centered the same way on the vertical axis, and left reuses this
        // Y.
        var right = new Point(
            targetOrigin.X + targetSize.Width + Gap,
            Clamp(targetOrigin.Y + ((targetSize.Height - popupSize.Height) / 2), work.Top, work.Bottom - popupSize.Height));
        var left = new Point(targetOrigin.X - popupSize.Width - Gap, right.Y);

        // The horizontal side with more room is tried first; every side is still scored.
        var horizontal = spaceRight >= spaceLeft
            ? new[] { (right, PopupPrimaryAxis.Horizontal), (left, PopupPrimaryAxis.Horizontal) }
            : new[] { (left, PopupPrimaryAxis.Horizontal), (right, PopupPrimaryAxis.Horizontal) };

        var vertical = new[] { (above, PopupPrimaryAxis.Vertical), (below, PopupPrimaryAxis.Vertical) };
        var candidates = (sideDock
                ? horizontal.Concat(vertical)
                : vertical.Concat(horizontal))
            .ToList();

        var chosen = candidates[0];
        // Starting below zero lets the first non-fitting candidate be recorded even when none of
        // it is visible.
        double bestVisibleArea = -1;
        foreach (var candidate in candidates)
        {
            var (point, axis) = candidate;
            var popupRect = new Rect(point, popupSize);
            // A fully contained candidate ends the search, so the order decides between sides that
            // fit.
            if (work.Contains(popupRect))
            {
                chosen = (point, axis);
                break;
            }

            var intersection = Rect.Intersect(work, popupRect);
            // Rect.Empty has negative infinite size, so a disjoint candidate is scored as zero
            // instead.
            double visibleArea = intersection.IsEmpty ? 0 : intersection.Width * intersection.Height;
            // The strict comparison keeps the earlier candidate on ties.
            if (visibleArea > bestVisibleArea)
            {
                bestVisibleArea = visibleArea;
                chosen = (point, axis);
            }
        }

        // WPF expects the point relative to the target, so the target origin is subtracted back
        // out.
        return [new CustomPopupPlacement(new Point(chosen.Item1.X - targetOrigin.X, chosen.Item1.Y - targetOrigin.Y), chosen.Item2)];
    }

    /// <summary>
    /// When the popup is larger than the range, max falls below min and min wins, pinning the popup
    /// to the left or top edge.
    /// </summary>
    private static double Clamp(double value, double min, double max)
        => max < min ? min : Math.Min(Math.Max(value, min), max);

    private static Rect GetWorkArea(FrameworkElement? target, DpiScale dpi)
    {
        try
        {
            if (PresentationSource.FromVisual(target!) is HwndSource source)
            {
                // The nearest monitor is used, so a window that is off every screen still gets a
                // work area.
                var monitor = NativeMethods.MonitorFromWindow(source.Handle, NativeMethods.MONITOR_DEFAULTTONEAREST);
                if (monitor != nint.Zero)
                {
                    var info = new NativeMethods.MONITORINFO { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFO>() };
                    if (NativeMethods.GetMonitorInfo(monitor, ref info))
                    {
                        // The monitor rectangle is in device pixels and is scaled by the target's
                        // DPI to match the other coordinates.
                        return new Rect(
                            info.rcWork.Left / dpi.DpiScaleX,
                            info.rcWork.Top / dpi.DpiScaleY,
                            (info.rcWork.Right - info.rcWork.Left) / dpi.DpiScaleX,
                            (info.rcWork.Bottom - info.rcWork.Top) / dpi.DpiScaleY);
                    }
                }
            }
        }
        catch
        {
            // Fall back to WPF's primary-screen work area.
        }

        // Reached when there is no HwndSource or monitor, or when the native call fails or throws.
        return SystemParameters.WorkArea;
    }
}
