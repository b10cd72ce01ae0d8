namespace QuickDock.Core.Validation;

/// <summary>Regras comuns aos nomes de grupos de atalhos e de pastas.</summary>
public static class GroupRules
{
    /// <summary>Nome sem espaços nas pontas; null quando vazio ou em branco.</summary>
    public static string? NormalizeName(string? name)
    {
        // A null input stays null, and input with only whitespace ("  ") also gives null.
        var trimmed = name?.Trim();
        return string.IsNullOrEmpty(trimmed) ? null : trimmed;
    }
}
