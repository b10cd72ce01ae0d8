namespace QuickDock.Core.Validation;

/// <summary>
/// Forma canônica das cores hexadecimais gravadas em atalhos, pastas, grupos e tema:
/// "#" seguido de dígitos em maiúsculas (#RRGGBB ou #AARRGGBB).
/// </summary>
public static class HexColor
{
    /// <summary>
    /// Devolve a forma canônica da cor, aceitando-a com ou sem "#", em qualquer caixa e
    /// também no formato curto #RGB; null quando o valor não é uma cor.
    /// </summary>
    public static string? Normalize(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        // TrimStart removes any number of leading "#", so "##FFF" is accepted.
        var digits = value.Trim().TrimStart('#');
        // Four-digit #ARGB is rejected. IsAsciiHexDigit also rejects non-ASCII digits.
        if (digits.Length is not (3 or 6 or 8) || !digits.All(char.IsAsciiHexDigit))
            return null;

        // The short form doubles each digit: "#f0a" becomes "#FF00AA".
        if (digits.Length == 3)
            digits = string.Concat(digits.Select(c => new string(c, 2)));

        return "#" + digits.ToUpperInvariant();
    }
}
