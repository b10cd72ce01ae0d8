namespace QuickDock.Core.Theming;

/// <summary>Cores derivadas da cor de destaque, em hexadecimal (#RRGGBB ou #AARRGGBB).</summary>
public sealed record AccentColors
{
    /// <summary>
    /// The empty strings are only unset defaults; AccentPalette.Derive fills every property.
    /// </summary>
    public string Accent { get; init; } = string.Empty;
    public string Hover { get; init; } = string.Empty;
    public string Pressed { get; init; } = string.Empty;
    public string Subtle { get; init; } = string.Empty;
    public string Selection { get; init; } = string.Empty;
    public string TextOnAccent { get; init; } = string.Empty;
}
