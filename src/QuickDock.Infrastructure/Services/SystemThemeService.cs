/*
 * Tracks whether Windows apps use the light theme. The value is read once at construction and
 * again on relevant user preference changes, and SystemThemeChanged is raised only when the value
 * flips. The internal constructor allows a different reader and no subscription, so Refresh can
 * also be called directly. _gate guards the cached value and the disposed flag.
 */
using System;
using Microsoft.Win32;
using QuickDock.Core.Interfaces;

namespace QuickDock.Infrastructure.Services;

public sealed class SystemThemeService : ISystemThemeService, IDisposable
{
    private const string PersonalizeKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Themes\\Personalize";
    private const string AppsUseLightThemeValue = "AppsUseLightTheme";

    private readonly Func<bool> _readIsLight;
    private readonly object _gate = new();
    private bool _isLight;
    private bool _subscribed;
    private bool _disposed;

    public SystemThemeService()
        : this(ReadAppsUseLightTheme, subscribeToSystemEvents: true)
    {
    }

    internal SystemThemeService(Func<bool> readIsLight, bool subscribeToSystemEvents)
    {
        _readIsLight = readIsLight ?? throw new ArgumentNullException(nameof(readIsLight));
        // The first read happens before subscribing, so the starting state raises no event.
        _isLight = _readIsLight();

        if (subscribeToSystemEvents)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _subscribed = true;
        }
    }

    public bool IsSystemLightTheme
    {
        get
        {
            lock (_gate)
            {
                return _isLight;
            }
        }
    }

    public event EventHandler? SystemThemeChanged;

    internal void Refresh()
    {
        var raise = false;
        lock (_gate)
        {
            if (_disposed)
            {
                // After Dispose, Refresh does nothing, so no more events are raised.
                return;
            }

            var next = _readIsLight();
            raise = next != _isLight;
            _isLight = next;
        }

        if (raise)
        {
            // Raised after the lock is released, so handlers never run while _gate is held.
            SystemThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            if (_subscribed)
            {
                // Removes the handler from the static SystemEvents event, which stops further
                // callbacks into this instance.
                SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
                _subscribed = false;
            }
        }
    }

    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Only these three categories trigger a registry read; all other preference changes are
        // ignored.
        if (e.Category is UserPreferenceCategory.General or UserPreferenceCategory.Color or UserPreferenceCategory.VisualStyle)
        {
            Refresh();
        }
    }

    private static bool ReadAppsUseLightTheme()
    {
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(PersonalizeKey, writable: false);
            var value = key?.GetValue(AppsUseLightThemeValue);
            // A stored 0 means dark and any other integer means light. A missing key, a missing
            // value, a non-integer value or any error counts as light.
            return value is int intValue ? intValue != 0 : true;
        }
        catch
        {
            return true;
        }
    }
}
