/*
 * Declares access to a DockConfiguration. CurrentConfiguration is synchronous; loading, saving and
 * resetting are asynchronous. SettingsUpdated is an event whose arguments are
 * SettingsUpdatedEvent.
 */
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Events;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface ISettingsService
{
    DockConfiguration CurrentConfiguration { get; }
    Task<DockConfiguration> LoadConfigurationAsync(CancellationToken cancellationToken = default);
    Task SaveConfigurationAsync(DockConfiguration configuration, CancellationToken cancellationToken = default);
    Task ResetToDefaultsAsync(CancellationToken cancellationToken = default);
    event System.EventHandler<SettingsUpdatedEvent> SettingsUpdated;
}
