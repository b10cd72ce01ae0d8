/*
 * Tests how ShortcutService persists to `shortcuts.json`. The first load writes four defaults.
 * Adding a shortcut infers its type from the target, normalises its colour and drops a group Id
 * that matches no group. The tests also cover update, duplicate, delete and reorder, reading the
 * older bare-array format, and falling back to the backup when the main file is corrupt. Most
 * checks read the file again through a new service.
 */
using QuickDock.Core.Enums;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class ShortcutServiceTests : IDisposable
{
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    private async Task<string[]> TitlesAsync(ShortcutService service)
        => (await service.GetShortcutsAsync()).Select(s => s.Title).ToArray();

    [Fact]
    public async Task FirstLoadWritesTheFourDefaults()
    {
        var service = new ShortcutService(_data.Path);

        // This is the fixed order of the defaults, and the fourth one, "Terminal", is a Command.
        Assert.Equal(new[] { "Explorador de Arquivos", "Bloco de Notas", "Calculadora", "Terminal" }, await TitlesAsync(service));
        Assert.Equal(ShortcutType.Command, (await service.GetShortcutsAsync())[3].Type);
        Assert.True(File.Exists(_data.File("shortcuts.json")));
    }

    [Fact]
    public async Task AddUpdateDuplicateAndDeleteAreReadBackByANewService()
    {
        var service = new ShortcutService(_data.Path);
        // Each change that succeeds raises ShortcutsChanged. Three adds, one update, one duplicate
        // and one successful delete make the 6 asserted below, and the failed second delete raises
        // none.
        var changes = 0;
        service.ShortcutsChanged += (_, _) => changes++;

        // The type is inferred from the target: an existing directory is a Folder, an http address
        // is a Url and a .lnk path is a Link. The random GroupId matches no group, so it becomes
        // null. Order 4 follows the defaults at 0 to 3.
        var folder = await service.AddShortcutAsync(new ShortcutItem { Title = "Dados", TargetPath = _data.Path, ColorHex = "e5a93d", GroupId = Guid.NewGuid() });
        var url = await service.AddShortcutAsync(new ShortcutItem { Title = "Site", TargetPath = "https://example.org" });
        var link = await service.AddShortcutAsync(new ShortcutItem { Title = "Atalho", TargetPath = "app.lnk" });

        Assert.Equal(ShortcutType.Folder, folder.Type);
        Assert.Equal(ShortcutType.Url, url.Type);
        Assert.Equal(ShortcutType.Link, link.Type);
        Assert.Equal("#E5A93D", folder.ColorHex);
        Assert.Null(folder.GroupId);
        Assert.Equal(4, folder.Order);

        await service.UpdateShortcutAsync(url with { Title = "Exemplo", Arguments = "--novo" });
        // The copy gets a new Id and the title "Dados (Copia)", and it goes to the end of the
        // list.
        var copy = await service.DuplicateShortcutAsync(folder.Id);
        Assert.Equal("Dados (Copia)", copy.Title);
        Assert.NotEqual(folder.Id, copy.Id);
        Assert.True(await service.DeleteShortcutAsync(link.Id));
        Assert.False(await service.DeleteShortcutAsync(link.Id));
        Assert.Equal(6, changes);

        var reloaded = await new ShortcutService(_data.Path).GetShortcutsAsync();
        Assert.Equal(new[] { "Explorador de Arquivos", "Bloco de Notas", "Calculadora", "Terminal", "Dados", "Exemplo", "Dados (Copia)" },
            reloaded.Select(s => s.Title));
        Assert.Equal("--novo", reloaded.Single(s => s.Id == url.Id).Arguments);
        // Updating an item whose Id is not stored throws KeyNotFoundException.
        await Assert.ThrowsAsync<KeyNotFoundException>(() => service.UpdateShortcutAsync(new ShortcutItem()));
    }

    [Fact]
    public async Task ReorderThenDeleteKeepsTheNewOrder()
    {
        var service = new ShortcutService(_data.Path);
        // Reversed, the order is Terminal, Calculadora, Bloco de Notas, Explorador. Deleting
        // `ids[2]` removes "Bloco de Notas", and the remaining three keep the new order in memory
        // and on disk.
        var ids = (await service.GetShortcutsAsync()).Select(s => s.Id).Reverse().ToList();

        await service.ReorderShortcutsAsync(ids);
        await service.DeleteShortcutAsync(ids[2]);

        Assert.Equal(new[] { "Terminal", "Calculadora", "Explorador de Arquivos" }, await TitlesAsync(service));
        Assert.Equal(new[] { "Terminal", "Calculadora", "Explorador de Arquivos" }, await TitlesAsync(new ShortcutService(_data.Path)));
    }

    [Fact]
    public async Task LegacyBareArrayIsRead()
    {
        // A bare JSON array with no wrapper object is still read. Its "#abc" is normalised, and
        // the GroupId is dropped because no group exists.
        await File.WriteAllTextAsync(_data.File("shortcuts.json"),
            """[ { "Title": "Antigo", "TargetPath": "old.exe", "ColorHex": "#abc", "GroupId": "11111111-1111-1111-1111-111111111111" } ]""");

        var item = Assert.Single(await new ShortcutService(_data.Path).GetShortcutsAsync());

        Assert.Equal("Antigo", item.Title);
        Assert.Equal("#AABBCC", item.ColorHex);
        Assert.Null(item.GroupId);
    }

    [Fact]
    public async Task CorruptFileFallsBackToTheBackup()
    {
        var service = new ShortcutService(_data.Path);
        await service.GetShortcutsAsync();
        await service.AddShortcutAsync(new ShortcutItem { Title = "Novo", TargetPath = "novo.exe" });
        // A segunda gravação deixou a primeira (os quatro padrões) em shortcuts.json.bak.
        await File.WriteAllTextAsync(_data.File("shortcuts.json"), "{ corrompido");

        // A new service reads the backup when it meets the corrupt file, so "Novo", which existed
        // only in the main file, is missing.
        Assert.Equal(new[] { "Explorador de Arquivos", "Bloco de Notas", "Calculadora", "Terminal" },
            await TitlesAsync(new ShortcutService(_data.Path)));
    }
}
