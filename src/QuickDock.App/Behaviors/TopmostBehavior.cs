using System;
using System.Windows;
using System.Windows.Interop;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.App.Behaviors;

/// <summary>
/// Keeps a <see cref="Window"/> topmost through a <see cref="TopmostGuard"/> and maintains its tool-window style.
/// Hooks <c>SourceInitialized</c>/<c>IsVisibleChanged</c>/<c>Closed</c> for the window's lifetime.
/// </summary>
public sealed class TopmostBehavior : IDisposable
{
    private readonly Window _window;
    private TopmostGuard? _guard;
    private nint _hwnd;
    private bool _collapsed;
    private bool _disposed;

    public TopmostBehavior(Window window)
    {
        _window = window ?? throw new ArgumentNullException(nameof(window));
        // These handlers stay attached until Dispose, which Closed triggers.
        _window.SourceInitialized += OnSourceInitialized;
        _window.IsVisibleChanged += OnIsVisibleChanged;
        _window.Closed += OnClosed;

        // Criado depois que a janela já tem handle: SourceInitialized não dispara de novo.
        if (new WindowInteropHelper(_window).Handle != nint.Zero)
        {
            OnSourceInitialized(_window, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Sets <c>WS_EX_NOACTIVATE</c> for the collapsed state, clearing it when expanded.
    /// Safe to call before the handle exists — it just remembers the state.
    /// </summary>
    public void SetCollapsed(bool collapsed)
    {
        if (_disposed)
        {
            return;
        }

        // The state is stored even without a handle; OnSourceInitialized applies it once the
        // handle exists.
        _collapsed = collapsed;
        ApplyExtendedStyle();
        Reassert();
    }

    public void Reassert()
    {
        if (_disposed || _guard is null)
        {
            return;
        }

        _guard.Reassert();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _window.SourceInitialized -= OnSourceInitialized;
        _window.IsVisibleChanged -= OnIsVisibleChanged;
        _window.Closed -= OnClosed;
        _guard?.Dispose();
        _guard = null;
    }

    private void OnSourceInitialized(object? sender, EventArgs e)
    {
        if (_disposed)
        {
            return;
        }

        _hwnd = new WindowInteropHelper(_window).Handle;
        if (_hwnd == nint.Zero)
        {
            return;
        }

        // The guard exists only once there is a handle. Before that, Reassert does nothing.
        _guard = new TopmostGuard(_hwnd);
        ApplyExtendedStyle();
        _guard.Start();
    }

    private void OnIsVisibleChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        // Each time the window becomes visible, the topmost position is asserted again.
        if (e.NewValue is true)
        {
            Reassert();
        }
    }

    private void OnClosed(object? sender, EventArgs e) => Dispose();

    private void ApplyExtendedStyle()
    {
        // IsWindow keeps a destroyed handle from being written to after the window closes.
        if (_hwnd == nint.Zero || !NativeMethods.IsWindow(_hwnd))
        {
            return;
        }

        long current = NativeMethods.GetWindowLongPtrW(_hwnd, NativeMethods.GWL_EXSTYLE).ToInt64();
        // WS_EX_TOOLWINDOW is always kept. WS_EX_NOACTIVATE is set only while collapsed, so clicks
        // then do not activate the window.
        long updated = current | NativeMethods.WS_EX_TOOLWINDOW;
        updated = _collapsed
            ? updated | NativeMethods.WS_EX_NOACTIVATE
            : updated & ~NativeMethods.WS_EX_NOACTIVATE;

        // When nothing changed, both the style write and the frame-change SetWindowPos are
        // skipped.
        if (updated == current)
        {
            return;
        }

        NativeMethods.SetWindowLongPtrW(_hwnd, NativeMethods.GWL_EXSTYLE, new IntPtr(updated));

        // WS_EX_* styles are only re-read on a frame change; without SWP_FRAMECHANGED the flag is stored
        // but never takes effect.
        NativeMethods.SetWindowPos(
            _hwnd, IntPtr.Zero, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE
            | NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE
            | NativeMethods.SWP_FRAMECHANGED);
    }
}
