using System;

namespace QuickDock.Core.Interfaces;

/// <summary>
/// Expone el tema del sistema operativo (light/dark) y un evento para
/// notificar cambios cuando el usuario alterna el modo desde las
/// preferencias de Windows.
/// </summary>
public interface ISystemThemeService
{
    bool IsSystemLightTheme { get; }
    /// <summary>
    /// Plain EventHandler with no payload; read IsSystemLightTheme again inside the handler.
    /// </summary>
    event EventHandler SystemThemeChanged;
}
