/*
 * Declares monitor lookups that return nullable MonitorTarget values, plus clamping of a rectangle
 * given as x, y, width and height into a MonitorBounds.
 */
using System.Collections.Generic;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface IMonitorService
{
    IReadOnlyList<MonitorTarget> GetAllMonitors();
    MonitorTarget? GetPrimaryMonitor();
    MonitorTarget? GetMonitorFromDeviceName(string? deviceName);
    MonitorTarget? GetMonitorFromCoordinates(double x, double y);
    MonitorBounds ClampToWorkingArea(MonitorTarget monitor, double x, double y, double width, double height);
}
