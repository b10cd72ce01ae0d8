namespace QuickDock.Infrastructure.Win32;

/// <summary>
/// Mantém uma janela em HWND_TOPMOST sem ativá-la: Start a coloca no topo e cada
/// Reassert a recoloca (outras janelas topmost podem tê-la coberto).
/// </summary>
public sealed class TopmostGuard : IDisposable
{
    private readonly IntPtr _hwnd;
    private bool _started;
    private bool _disposed;

    public TopmostGuard(IntPtr hwnd)
    {
        _hwnd = hwnd;
    }

    public void Start()
    {
        _started = true;
        Reassert();
    }

    public void Reassert()
    {
        // Before Start, after Dispose, or once the window is gone, this is a no-op.
        if (!_started || _disposed || !NativeMethods.IsWindow(_hwnd))
            return;

        NativeMethods.SetWindowPos(_hwnd, NativeMethods.HWND_TOPMOST, 0, 0, 0, 0,
            NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE);
    }

    /// <summary>
    /// Dispose only stops further reasserts. The window keeps its topmost state.
    /// </summary>
    public void Dispose() => _disposed = true;
}
