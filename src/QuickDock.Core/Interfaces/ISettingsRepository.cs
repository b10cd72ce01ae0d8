/*
 * Declares generic JSON persistence keyed by file name. ReadJsonAsync returns T?, so callers must
 * handle null; ExistsAsync checks a file name.
 */
using System.Threading;
using System.Threading.Tasks;

namespace QuickDock.Core.Interfaces;

public interface ISettingsRepository
{
    Task<T?> ReadJsonAsync<T>(string fileName, CancellationToken cancellationToken = default);
    Task SaveJsonAsync<T>(string fileName, T data, CancellationToken cancellationToken = default);
    Task<bool> ExistsAsync(string fileName, CancellationToken cancellationToken = default);
}
