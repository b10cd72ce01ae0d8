/*
 * Immutable rectangle in double coordinates whose edges follow from position and size, e.g. X=100,
 * Width=1920 gives Right=2020.
 */
namespace QuickDock.Core.Models;

public readonly record struct MonitorBounds(
    double X,
    double Y,
    double Width,
    double Height)
{
    public static MonitorBounds Empty => new(0, 0, 0, 0);

    public double Left   => X;
    public double Top    => Y;
    public double Right  => X + Width;
    public double Bottom => Y + Height;
}
