/*
 * Enumerates monitors with EnumDisplayMonitors and turns each into a MonitorTarget with device
 * name, primary flag, full and working rectangles and a DPI scale. Every lookup calls
 * GetAllMonitors again, so results follow the current layout without caching.
 * GetMonitorFromCoordinates picks the monitor nearest a point, and ClampToWorkingArea fits a
 * rectangle inside a working area.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Descoberta de monitores desktop via EnumDisplayMonitors: devolve nome do dispositivo,
/// monitor primário, área total, área útil (WorkingArea) e escala de DPI efetiva.
/// </summary>
public sealed class MonitorService : IMonitorService
{
    /// <summary>
    /// Scale is DPI divided by 96, e.g. 144 DPI gives 1.5.
    /// </summary>
    private const double BaseDpi = 96.0;
    private const int DpiAwarenessPerMonitor = 2; // DPI_AWARENESS_PER_MONITOR_AWARE
    public IReadOnlyList<MonitorTarget> GetAllMonitors()
    {
        var monitors = new List<MonitorTarget>();
        var perMonitor = IsPerMonitorAware();

        NativeMethods.MonitorEnumProc callback = (IntPtr hMonitor, IntPtr hdc, ref NativeMethods.RECT rect, IntPtr data) =>
        {
            // cbSize must hold the struct size before the call; monitors whose info cannot be read
            // are skipped.
            var info = new NativeMethods.MONITORINFOEX { cbSize = Marshal.SizeOf<NativeMethods.MONITORINFOEX>() };
            if (NativeMethods.GetMonitorInfoEx(hMonitor, ref info))
            {
                monitors.Add(new MonitorTarget
                {
                    DeviceName = info.szDevice ?? string.Empty,
                    IsPrimary = (info.dwFlags & NativeMethods.MONITORINFOF_PRIMARY) != 0,
                    Bounds = ToBounds(info.rcMonitor),
                    WorkingArea = ToBounds(info.rcWork),
                    DpiScale = GetScale(hMonitor, perMonitor)
                });
            }
            // Returning true continues the enumeration.
            return true;
        };

        // A null DC and clip rectangle enumerate every display monitor.
        NativeMethods.EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, callback, IntPtr.Zero);
        // Keeps the delegate reachable until the native enumeration returns, so the GC cannot
        // collect it mid-call.
        GC.KeepAlive(callback);
        return monitors;
    }

    public MonitorTarget GetPrimaryMonitor()
    {
        var all = GetAllMonitors();
        // Falls back to the first monitor, then to an empty target marked primary when none were
        // found.
        return all.FirstOrDefault(m => m.IsPrimary) ?? (all.Count > 0 ? all[0] : new MonitorTarget { IsPrimary = true });
    }

    /// <summary>
    /// Case-insensitive match; null when no device name matches.
    /// </summary>
    public MonitorTarget GetMonitorFromDeviceName(string deviceName)
        => GetAllMonitors().FirstOrDefault(m => string.Equals(m.DeviceName, deviceName, StringComparison.OrdinalIgnoreCase));

    public MonitorTarget GetMonitorFromCoordinates(double x, double y)
    {
        var all = GetAllMonitors();
        if (all.Count == 0)
        {
            // No monitors: returns GetPrimaryMonitor's fallback target.
            return GetPrimaryMonitor();
        }

        // A point inside a monitor has distance 0; on ties, such as a shared edge, the primary
        // wins because true sorts first when descending.
        return all
            .OrderBy(m => DistanceToBounds(m.Bounds, x, y))
            .ThenByDescending(m => m.IsPrimary)
            .First();
    }

    /// <summary>
    /// Retorna o retângulo (x, y, width, height) encolhido e deslocado até caber na área
    /// útil do monitor alvo, mantendo-o totalmente visível mesmo quando é maior que a área
    /// útil (taskbar, telas menores, etc.).
    /// </summary>
    public MonitorBounds ClampToWorkingArea(MonitorTarget monitor, double x, double y, double width, double height)
    {
        ArgumentNullException.ThrowIfNull(monitor);
        var wa = monitor.WorkingArea;

        // Size is clamped first, so the position uses the final size. Example: working area Left
        // 0, Right 1920, width 800, x 1500 gives X = min(1500, 1920 - 800) = 1120; a 2500-wide
        // rectangle becomes 1920 wide at X = Left.
        var clampedW = Math.Min(width, wa.Width);
        var clampedH = Math.Min(height, wa.Height);
        var clampedX = Math.Min(Math.Max(x, wa.Left), Math.Max(wa.Left, wa.Right - clampedW));
        var clampedY = Math.Min(Math.Max(y, wa.Top), Math.Max(wa.Top, wa.Bottom - clampedH));

        return new MonitorBounds(clampedX, clampedY, clampedW, clampedH);
    }

    private static MonitorBounds ToBounds(NativeMethods.RECT r)
        => new(r.Left, r.Top, r.Right - r.Left, r.Bottom - r.Top);

    /// <summary>Distância quadrada mínima do ponto até o retângulo (0 se estiver dentro).</summary>
    private static double DistanceToBounds(MonitorBounds b, double x, double y)
    {
        // dx is 0 when x lies between Left and Right, else the gap to the nearer edge; bounds
        // 0..1920 and x 2000 give dx 80, and with dy 0 the result is 6400.
        var dx = Math.Max(Math.Max(b.Left - x, 0), x - b.Right);
        var dy = Math.Max(Math.Max(b.Top - y, 0), y - b.Bottom);
        return dx * dx + dy * dy;
    }

    private static bool IsPerMonitorAware()
    {
        try
        {
            // Only per-monitor awareness yields true; other awareness values give false.
            return NativeMethods.GetAwarenessFromDpiAwarenessContext(NativeMethods.GetThreadDpiAwarenessContext()) == DpiAwarenessPerMonitor;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            // Systems lacking these exports are treated as not per-monitor aware.
            return false;
        }
    }

    private static double GetScale(IntPtr hMonitor, bool perMonitor)
    {
        try
        {
            if (perMonitor &&
                NativeMethods.GetDpiForMonitor(hMonitor, NativeMethods.MDT_EFFECTIVE_DPI, out var dpiX, out _) == 0 &&
                dpiX > 0)
            {
                // Uses effective DPI only when GetDpiForMonitor returns 0 (S_OK) with a positive
                // value.
                return dpiX / BaseDpi;
            }

            var systemDpi = NativeMethods.GetDpiForSystem();
            // System DPI fallback; zero maps to scale 1.0.
            return systemDpi > 0 ? systemDpi / BaseDpi : 1.0;
        }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException)
        {
            return 1.0;
        }
    }
}
