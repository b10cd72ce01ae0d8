using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace QuickDock.Infrastructure.Win32;

/// <summary>Converte HICONs do shell em imagens WPF.</summary>
public static class IconHelper
{
    /// <summary>
    /// Copia o HICON para um BitmapSource congelado (usável em qualquer thread) e libera o
    /// HICON com DestroyIcon; null quando o ícone não pôde ser lido.
    /// </summary>
    public static BitmapSource? ToBitmapSourceAndDestroy(IntPtr hIcon)
    {
        if (hIcon == IntPtr.Zero)
            return null;

        try
        {
            var source = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            source.Freeze();
            return source;
        }
        catch
        {
            return null;
        }
        finally
        {
            NativeMethods.DestroyIcon(hIcon);
        }
    }
}
