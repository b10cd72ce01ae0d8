/*
 * Declares synchronous and cancellable asynchronous launching of a ShortcutItem, both returning a
 * bool.
 */
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface IShortcutLauncher
{
    bool Launch(ShortcutItem item);
    Task<bool> LaunchAsync(ShortcutItem item, CancellationToken cancellationToken = default);
}
