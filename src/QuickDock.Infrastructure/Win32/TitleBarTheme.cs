namespace QuickDock.Infrastructure.Win32;

/// <summary>Pinta a barra de título nativa no modo escuro ou claro (atributo imersivo do DWM).</summary>
public static class TitleBarTheme
{
    /// <summary>
    /// Does nothing for a null handle. With redraw set, the frame is repainted right away so the
    /// new colour shows without moving or resizing the window.
    /// </summary>
    public static void Apply(IntPtr hwnd, bool dark, bool redraw)
    {
        if (hwnd == IntPtr.Zero)
            return;

        // Only a missing DWM library or entry point is swallowed. Any other exception still
        // propagates to the caller.
        try
        {
            var value = dark ? 1 : 0;
            // Compilações do Windows 10 anteriores ao 20H1 conhecem o atributo só pelo número 19.
            if (NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE, ref value, sizeof(int)) != 0)
                NativeMethods.DwmSetWindowAttribute(hwnd, NativeMethods.DWMWA_USE_IMMERSIVE_DARK_MODE_BEFORE_20H1, ref value, sizeof(int));

            if (redraw)
            {
                // SWP_FRAMECHANGED makes Windows repaint the non-client frame while leaving
                // position, size, z-order and activation unchanged.
                NativeMethods.SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0,
                    NativeMethods.SWP_NOMOVE | NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOZORDER
                    | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_FRAMECHANGED);
            }
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Sem DWM a barra fica com a cor padrão do sistema.
        }
    }
}
