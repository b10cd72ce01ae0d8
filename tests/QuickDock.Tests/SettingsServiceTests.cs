/*
 * Tests the settings lifecycle in a temporary folder. The first load writes `settings.json` with
 * the defaults, WindowsDefault theme and accent "#0078D4". A save raises SettingsUpdated with the
 * saved configuration, and a new service reads it back, modifier list included. Reset writes the
 * defaults again.
 */
using QuickDock.Core.Enums;
using QuickDock.Core.Events;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class SettingsServiceTests : IDisposable
{
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task FirstLoadWritesDefaultsSavePersistsAndNotifiesResetRestores()
    {
        var service = new SettingsService(_data.Path);
        var loaded = await service.LoadConfigurationAsync();
        Assert.True(File.Exists(_data.File("settings.json")));
        Assert.Equal((DockTheme.WindowsDefault, "#0078D4"), (loaded.Appearance.Theme, loaded.Appearance.AccentColorHex));

        SettingsUpdatedEvent? raised = null;
        service.SettingsUpdated += (_, e) => raised = e;
        // The `with` copies change only the theme, the opacity and the hotkey. `raised` is checked
        // right after the await, so the event must have fired by the time the save completes.
        await service.SaveConfigurationAsync(loaded with
        {
            Appearance = loaded.Appearance with { Theme = DockTheme.Light, Opacity = 0.5 },
            Hotkey = loaded.Hotkey with { Modifiers = ["Win", "Shift"], Key = "D" },
        });

        Assert.Equal(DockTheme.Light, raised?.Configuration.Appearance.Theme);
        var reread = await new SettingsService(_data.Path).LoadConfigurationAsync();
        Assert.Equal((DockTheme.Light, 0.5, "D"), (reread.Appearance.Theme, reread.Appearance.Opacity, reread.Hotkey.Key));
        Assert.Equal(new[] { "Win", "Shift" }, reread.Hotkey.Modifiers);

        // The reset is checked through a new service, so it has to write the file and not only
        // change memory.
        await service.ResetToDefaultsAsync();
        Assert.Equal(DockTheme.WindowsDefault, (await new SettingsService(_data.Path).LoadConfigurationAsync()).Appearance.Theme);
    }
}
