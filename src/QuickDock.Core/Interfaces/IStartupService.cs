/*
 * Declares a startup check and setter; startMinimized defaults to false.
 */
namespace QuickDock.Core.Interfaces;

public interface IStartupService
{
    bool IsStartupEnabled();
    void SetStartup(bool enable, bool startMinimized = false);
}
