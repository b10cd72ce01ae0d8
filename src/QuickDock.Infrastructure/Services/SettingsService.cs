using System;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Events;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Persistence;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Gerencia leituras e escritas no arquivo principal de configuração do QuickDock (settings.json).
/// </summary>
public class SettingsService : ISettingsService
{
    private const string SettingsFileName = "settings.json";
    
    private readonly JsonSettingsRepository _repository;
    private DockConfiguration _currentConfiguration = new();
    
    // Controle de concorrência para impedir duas threads acionando I/O paralelo na mesma janela de tempo
    private readonly SemaphoreSlim _lock = new(1, 1);

    public SettingsService(JsonSettingsRepository repository)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
    }
    
    public SettingsService(string baseDirectory)
    {
        _repository = new JsonSettingsRepository(baseDirectory);
    }

    /// <summary>Estado salvo na memória para acesso rápido pela UI.</summary>
    public DockConfiguration CurrentConfiguration => _currentConfiguration;

    /// <summary>Notificação de atualizações efetivadas no settings.json.</summary>
    public event EventHandler<SettingsUpdatedEvent> SettingsUpdated;

    /// <inheritdoc />
    public async Task<DockConfiguration> LoadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        // Load and save share one semaphore, so the in-memory copy and the file change one caller
        // at a time.
        await _lock.WaitAsync(cancellationToken);
        try
        {
            var configuration = await _repository.ReadJsonAsync<DockConfiguration>(SettingsFileName, cancellationToken);
            
            if (configuration != null)
            {
                _currentConfiguration = configuration;
            }
            else
            {
                // Caso de arquivo corrompido ou inexistente, aplica as configurações originais e salva.
                _currentConfiguration = new DockConfiguration();
                // The defaults are written back so the next load finds a file. This path sets no
                // LastSavedUtc and raises no SettingsUpdated.
                await _repository.SaveJsonAsync(SettingsFileName, _currentConfiguration, cancellationToken);
            }
            
            return _currentConfiguration;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task SaveConfigurationAsync(DockConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The record copy leaves the caller's instance unchanged.
            var updatedConfig = configuration with { LastSavedUtc = DateTime.UtcNow };
            await _repository.SaveJsonAsync(SettingsFileName, updatedConfig, cancellationToken);
            
            // Memory and the event change only after the write succeeds. A failed save keeps the
            // previous configuration.
            _currentConfiguration = updatedConfig;
            // The lock is still held here, so a handler that awaits Load or Save would wait
            // forever.
            SettingsUpdated?.Invoke(this, new SettingsUpdatedEvent(updatedConfig));
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc />
    public async Task ResetToDefaultsAsync(CancellationToken cancellationToken = default)
    {
        var defaultConfig = new DockConfiguration();
        // Going through Save stamps the time and raises SettingsUpdated, unlike the defaults
        // written on load.
        await SaveConfigurationAsync(defaultConfig, cancellationToken);
    }
}
