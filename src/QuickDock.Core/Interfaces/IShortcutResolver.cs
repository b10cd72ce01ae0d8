/*
 * Maps a path string to a ResolvedShortcut through one synchronous call.
 */
namespace QuickDock.Core.Interfaces;

public interface IShortcutResolver
{
    ResolvedShortcut Resolve(string path);
}
