/*
 * Declares asynchronous backup calls that take zip paths. Export returns a string, import returns
 * a bool, and listing returns a read-only list of strings.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace QuickDock.Core.Interfaces;

public interface IBackupService
{
    Task<string> ExportBackupAsync(string destinationZipPath, CancellationToken cancellationToken = default);
    Task<bool> ImportBackupAsync(string sourceZipPath, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<string>> GetAvailableBackupsAsync(CancellationToken cancellationToken = default);
}
