using QuickDock.Core.Theming;

namespace QuickDock.App.Services;

/// <summary>Applies the light or dark theme together with the accent colors.</summary>
public interface IThemeApplier
{
    /// <summary>
    /// When isLight is false, the dark theme is applied with the same accent.
    /// </summary>
    void Apply(bool isLight, AccentColors accent);
}
