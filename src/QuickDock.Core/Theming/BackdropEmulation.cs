using QuickDock.Core.Enums;

namespace QuickDock.Core.Theming;

/// <summary>Opacidades do preenchimento, do brilho superior e da moldura do dock.</summary>
public readonly record struct BackdropLook(double FillOpacity, double SheenOpacity, double BorderOpacity);

/// <summary>
/// Emula os materiais do Windows (acrílico, Mica) com as camadas do DockBackdrop: o
/// sólido é opaco como o usuário escolheu, acrílico e Mica deixam ver mais o fundo e o
/// transparente não tem preenchimento. A opacidade do usuário escala o preenchimento.
/// </summary>
public static class BackdropEmulation
{
    public static BackdropLook Compute(BackgroundStyle style, double opacity)
    {
        // NaN counts as fully opaque, and other values are clamped to 0-1.
        var user = double.IsNaN(opacity) ? 1.0 : Math.Clamp(opacity, 0.0, 1.0);
        // The user opacity scales only the fill, and Transparent ignores it. For example, acrylic
        // at 0.9 gives a fill of 0.63.
        return style switch
        {
            BackgroundStyle.AcrylicBlur => new BackdropLook(user * 0.70, 0.80, 0.60),
            BackgroundStyle.Mica => new BackdropLook(user * 0.85, 0.50, 0.50),
            BackgroundStyle.Transparent => new BackdropLook(0, 0, 0.35),
            _ => new BackdropLook(user, 1.0, 0.60),
        };
    }
}
