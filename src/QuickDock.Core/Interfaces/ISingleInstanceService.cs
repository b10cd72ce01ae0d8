using System;
using System.Threading;
using System.Threading.Tasks;

namespace QuickDock.Core.Interfaces;

/// <summary>
/// Servicio para asegurar que solo exista una instancia de QuickDock
/// y para comunicar a la instancia secundaria con la principal.
/// </summary>
public interface ISingleInstanceService : IDisposable
{
    /// <summary>
    /// Verifica si esta es la primera instancia de la aplicación.
    /// </summary>
    /// <returns>True si es la primera instancia, false si ya existe otra.</returns>
    bool CheckIsFirstInstance();

    /// <summary>
    /// Inicia el servidor IPC que escucha comandos de instancias secundarias.
    /// </summary>
    /// <param name="onShowDockRequested">Acción a ejecutar cuando se solicita mostrar el dock.</param>
    void StartIpcServer(Action onShowDockRequested);

    /// <summary>
    /// Notifica a la instancia principal que debe mostrar el dock.
    /// </summary>
    Task NotifyFirstInstanceToShowAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Indica si esta instancia es la primera (o única) instancia.
    /// </summary>
    bool IsFirstInstance { get; }
}
