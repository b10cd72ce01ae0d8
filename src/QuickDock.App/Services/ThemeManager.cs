/*
 * Keeps the applied light or dark mode and accent color in step with the appearance settings and
 * the system theme. Start stores the initial appearance, subscribes to settings and system-theme
 * events, and applies once. Each later event goes through ApplyCurrent, which works out the mode,
 * normalizes the accent and calls the applier only when that pair differs from the last one
 * applied. One lock guards the appearance, the flags and the last-applied values, and Dispose
 * stops further applies and unsubscribes.
 */
using QuickDock.Core.Enums;
using QuickDock.Core.Events;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Core.Theming;
using QuickDock.Core.Validation;

namespace QuickDock.App.Services;

public sealed class ThemeManager : IDisposable
{
    private readonly ISettingsService _settings;
    private readonly ISystemThemeService _systemTheme;
    private readonly IThemeApplier _applier;
    private readonly object _gate = new();

    private AppearanceSettings _appearance = new();
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Null until the first apply, so the first ApplyCurrent can never match the skip check.
    /// </summary>
    private bool? _appliedIsLight;
    private string? _appliedAccent;

    public ThemeManager(
        ISettingsService settings,
        ISystemThemeService systemTheme,
        IThemeApplier applier)
    {
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _systemTheme = systemTheme ?? throw new ArgumentNullException(nameof(systemTheme));
        _applier = applier ?? throw new ArgumentNullException(nameof(applier));
    }

    public void Start(AppearanceSettings initial)
    {
        ArgumentNullException.ThrowIfNull(initial);

        lock (_gate)
        {
            // A repeated Start, or a Start after Dispose, does nothing, so the handlers are
            // subscribed at most once.
            if (_started || _disposed) return;
            _started = true;
            _appearance = initial;
        }

        _settings.SettingsUpdated += OnSettingsUpdated;
        _systemTheme.SystemThemeChanged += OnSystemThemeChanged;

        ApplyCurrent();
    }

    public bool? CurrentIsLight => _appliedIsLight;

    public int ApplyCount { get; private set; }

    /// <summary>
    /// Reads the system flag at call time, so a system-theme change can turn the same DockTheme
    /// into a different result.
    /// </summary>
    public bool ResolveIsLight(DockTheme theme)
        => ThemeResolver.IsLight(theme, _systemTheme.IsSystemLightTheme);

    private void OnSettingsUpdated(object? sender, SettingsUpdatedEvent e)
    {
        lock (_gate)
        {
            _appearance = e.Configuration.Appearance;
        }

        ApplyCurrent();
    }

    private void OnSystemThemeChanged(object? sender, EventArgs e) => ApplyCurrent();

    private void ApplyCurrent()
    {
        bool isLight;
        string accent;

        lock (_gate)
        {
            if (_disposed) return;

            isLight = ResolveIsLight(_appearance.Theme);
            accent = HexNormalize(_appearance.AccentColorHex);

            // For example, if light with the same normalized accent was applied last, a settings
            // update that changes neither returns here, and ApplyCount and the applier stay
            // untouched.
            if (_appliedIsLight is bool previous && previous == isLight &&
                string.Equals(_appliedAccent, accent, StringComparison.Ordinal))
            {
                return;
            }

            _appliedIsLight = isLight;
            _appliedAccent = accent;
            ApplyCount++;

            // Ainda sob o lock: os pedidos chegam ao applier na ordem em que foram registrados.
            _applier.Apply(isLight, AccentPalette.Derive(accent, isLight));
        }
    }

    private static string HexNormalize(string hex) => HexColor.Normalize(hex);

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed) return;
            // Once the flag is set under the lock, any ApplyCurrent that enters later returns at
            // its disposed check.
            _disposed = true;
        }

        _settings.SettingsUpdated -= OnSettingsUpdated;
        _systemTheme.SystemThemeChanged -= OnSystemThemeChanged;
    }
}
