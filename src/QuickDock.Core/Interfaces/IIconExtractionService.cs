/*
 * Declares icon extraction for a target path, returned either as a path string or as raw bytes, at
 * an IconSizeOption that defaults to Medium. Separate members handle cache work.
 */
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Enums;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface IIconExtractionService
{
    Task<string> ExtractIconPathAsync(string targetPath, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default);
    Task<byte[]> ExtractIconBytesAsync(string targetPath, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a whole ShortcutItem instead of a bare path.
    /// </summary>
    Task<string> GetOrCreateCachedIconAsync(ShortcutItem item, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default);
    /// <summary>
    /// Invalidates one path, whereas ClearCache takes no argument.
    /// </summary>
    void InvalidateCache(string targetPath);
    void ClearCache();
}
