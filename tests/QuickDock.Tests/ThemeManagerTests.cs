/*
 * Checks how ThemeManager is wired, using a fake system theme that can raise changes and an
 * applier that records every call. A real SettingsService on a temporary folder is used, so saves
 * reach the manager through that service's own update event.
 */
using QuickDock.App.Services;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Theming;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class ThemeManagerTests
{
    private sealed class FakeSystemTheme : ISystemThemeService
    {
        public bool IsSystemLightTheme { get; set; }
        public event EventHandler? SystemThemeChanged;
        public void Change(bool isLight)
        {
            IsSystemLightTheme = isLight;
            SystemThemeChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private sealed class RecordingApplier : IThemeApplier
    {
        /// <summary>
        /// Each Apply call is stored in order, so `Applied[^1]` is the latest one and the count
        /// matches the number of applications.
        /// </summary>
        public List<(bool IsLight, AccentColors? Accent)> Applied { get; } = new();
        public void Apply(bool isLight, AccentColors accent) => Applied.Add((isLight, accent));
    }

    [Fact]
    public async Task AppliesTheResolvedThemeAndFollowsSavedSettingsAndTheSystem()
    {
        using var data = new TempFolder();
        var settings = new SettingsService(data.Path);
        var config = await settings.LoadConfigurationAsync();
        var system = new FakeSystemTheme { IsSystemLightTheme = true };
        var applier = new RecordingApplier();
        using var manager = new ThemeManager(settings, system, applier);

        // Start applies once. WindowsDefault with a light system gives light, with the palette
        // derived from the default accent.
        manager.Start(config.Appearance);
        Assert.Equal((true, AccentPalette.Derive("#0078D4", true)), applier.Applied[^1]);

        // Seguindo o Windows, uma troca do sistema reaplica; com tema fixo, não.
        system.Change(isLight: false);
        Assert.Equal((false, AccentPalette.Derive("#0078D4", false)), applier.Applied[^1]);

        // Fixing the theme to Light gives the third application. The accent "e5534b" is expected
        // as the palette of "#E5534B".
        await settings.SaveConfigurationAsync(config with { Appearance = config.Appearance with { Theme = DockTheme.Light, AccentColorHex = "e5534b" } });
        Assert.Equal((true, AccentPalette.Derive("#E5534B", true)), applier.Applied[^1]);
        Assert.Equal(3, manager.ApplyCount);

        // Salvar sem mudar tema nem destaque (ex.: a posição da janela) não reaplica.
        await settings.SaveConfigurationAsync(settings.CurrentConfiguration with { Placement = config.Placement with { Left = 400 } });
        // With the theme fixed to Light, these two system changes must not apply anything. The
        // count stays at 3 in both the manager and the applier.
        system.Change(isLight: true);
        system.Change(isLight: false);
        Assert.Equal(3, manager.ApplyCount);
        Assert.Equal(3, applier.Applied.Count);
    }
}
