using QuickDock.Core.Validation;

namespace QuickDock.Core.Theming;

/// <summary>
/// Deriva os estados da cor de destaque: hover e pressionado um passo mais claros no tema
/// escuro e mais escuros no claro, versões translúcidas para fundo e seleção, e o texto
/// preto ou branco conforme a luminância do destaque.
/// </summary>
public static class AccentPalette
{
    private const double HoverStep = 0.15;
    private const double PressedStep = 0.30;
    private const string SubtleAlpha = "33";
    private const string SelectionAlpha = "66";

    /// <summary>null quando não há destaque ou ele é inválido: vale então o destaque do tema.</summary>
    public static AccentColors? Derive(string? accentHex, bool isLight)
    {
        // An invalid or blank accent gives null, and callers then use the theme's own accent.
        if (HexColor.Normalize(accentHex) is not { } normalized)
            return null;

        var rgb = ToRgb(normalized);
        // The accent is re-emitted as #RRGGBB without alpha; for example, "#80FF0000" becomes
        // "#FF0000".
        var accent = ToHex(rgb);
        // A light theme darkens toward 0, and a dark theme lightens toward 255.
        byte toward = isLight ? (byte)0 : (byte)255;

        return new AccentColors
        {
            Accent = accent,
            Hover = ToHex(Mix(rgb, toward, HoverStep)),
            Pressed = ToHex(Mix(rgb, toward, PressedStep)),
            Subtle = "#" + SubtleAlpha + accent[1..],
            Selection = "#" + SelectionAlpha + accent[1..],
            TextOnAccent = Brightness(rgb) >= 150 ? "#000000" : "#FFFFFF",
        };
    }

    // Canais vermelho, verde e azul de uma cor normalizada; o alfa de #AARRGGBB é ignorado.
    private static (byte R, byte G, byte B) ToRgb(string normalized)
    {
        // Normalize guarantees 6 or 8 digits, so the last six always decode to three bytes.
        var rgb = Convert.FromHexString(normalized[^6..]);
        return (rgb[0], rgb[1], rgb[2]);
    }

    // Aproxima cada canal do preto (0) ou do branco (255).
    private static (byte R, byte G, byte B) Mix((byte R, byte G, byte B) from, byte to, double amount)
        => (Lerp(from.R, to, amount), Lerp(from.G, to, amount), Lerp(from.B, to, amount));

    /// <summary>
    /// Math.Round rounds .5 to even. For example, 0x78 (120) toward 255 at 0.15 gives 120 + 135 ×
    /// 0.15 = 140.25, which becomes 140 (0x8C).
    /// </summary>
    private static byte Lerp(byte from, byte to, double amount)
        => (byte)Math.Round(from + ((to - from) * amount));

    /// <summary>
    /// Subtle and Selection prefix alpha 0x33 (about 20%) and 0x66 (about 40%), so "#0078D4"
    /// becomes "#330078D4".
    /// </summary>
    private static string ToHex((byte R, byte G, byte B) c) => $"#{c.R:X2}{c.G:X2}{c.B:X2}";

    // Brilho percebido (YIQ, 0-255): em destaques claros o texto preto lê melhor que o branco.
    private static double Brightness((byte R, byte G, byte B) c)
        => ((299 * c.R) + (587 * c.G) + (114 * c.B)) / 1000.0;
}
