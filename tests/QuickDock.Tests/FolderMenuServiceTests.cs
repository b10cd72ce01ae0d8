/*
 * Round-trip tests for the favourite-folder service. Each test starts from a `folders.json` with
 * no favourites, makes changes, and then builds a new service over the same data path, which shows
 * the changes were written to disk and not only kept in memory. Two temporary folders are kept
 * apart: one holds the service's JSON, the other holds real directories for the favourites to
 * point at. The tests cover adding, renaming, choosing a default, reordering and removing
 * favourites, listing subfolders, and folder groups with their colours.
 */
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class FolderMenuServiceTests : IDisposable
{
    /// <summary>
    /// `_data` receives `folders.json` and `_disk` holds the directories added as favourites. xUnit
    /// builds a new instance for each test, so every test gets fresh folders, and `Dispose` deletes
    /// both.
    /// </summary>
    private readonly TempFolder _data = new();
    private readonly TempFolder _disk = new();

    public void Dispose()
    {
        _data.Dispose();
        _disk.Dispose();
    }

    /// <summary>
    /// The empty `folders.json` must exist before the service is constructed. Each name is then
    /// created under `_disk` and added by full path in argument order, and later assertions expect
    /// that same order back.
    /// </summary>
    private async Task<FolderMenuService> WithFoldersAsync(params string[] names)
    {
        // Sem folders.json o serviço grava as pastas padrão do perfil; começa-se sem nenhuma.
        await File.WriteAllTextAsync(_data.File("folders.json"), """{ "Version": 1, "FavoriteFolders": [] }""");
        var service = new FolderMenuService(_data.Path);
        foreach (var name in names)
            await service.AddFavoriteFolderAsync(Directory.CreateDirectory(_disk.File(name)).FullName);
        return service;
    }

    private static async Task<string[]> NamesAsync(FolderMenuService service)
        => (await service.GetFavoriteFoldersAsync()).Select(f => f.Name).ToArray();

    [Fact]
    public async Task AddRenameSetDefaultReorderAndRemoveAreReadBack()
    {
        var service = await WithFoldersAsync("Projetos", "Fotos", "Música");
        // Adding "Projetos" again with a trailing separator returns the existing entry with the
        // same Id, and the list still has three items. The service treats the two spellings as one
        // path.
        var again = await service.AddFavoriteFolderAsync(_disk.File("Projetos") + Path.DirectorySeparatorChar);
        var folders = await service.GetFavoriteFoldersAsync();

        Assert.Equal(new[] { "Projetos", "Fotos", "Música" }, folders.Select(f => f.Name));
        Assert.Equal(folders[0].Id, again.Id);

        // The rename trims its input, so "  Imagens  " is stored as "Imagens", as the reload below
        // shows. A whitespace-only name returns false, while an 81-character name throws
        // ArgumentException instead.
        Assert.True(await service.RenameFavoriteFolderAsync(folders[1].Id, "  Imagens  "));
        Assert.False(await service.RenameFavoriteFolderAsync(folders[1].Id, "   "));
        await Assert.ThrowsAsync<ArgumentException>(() => service.RenameFavoriteFolderAsync(folders[1].Id, new string('x', 81)));

        await service.SetDefaultFolderAsync(folders[2].Id);
        Assert.Equal(folders[2].Path, await service.GetDefaultFolderPathAsync());

        // The full list of Ids is passed in the new order. The check reads through a new service,
        // so the order must already be persisted.
        await service.ReorderFavoriteFoldersAsync(new[] { folders[2].Id, folders[0].Id, folders[1].Id });
        Assert.Equal(new[] { "Música", "Projetos", "Imagens" }, await NamesAsync(new FolderMenuService(_data.Path)));

        // Removida a pasta padrão, a primeira que resta passa a ser a padrão.
        Assert.True(await service.RemoveFavoriteFolderAsync(folders[2].Id));
        // With "Música" removed, "Projetos" and "Imagens" remain, and "Projetos" is now the
        // default on disk.
        var reloaded = new FolderMenuService(_data.Path);
        Assert.Equal(new[] { "Projetos", "Imagens" }, await NamesAsync(reloaded));
        Assert.True((await reloaded.GetFavoriteFoldersAsync())[0].IsDefault);
        Assert.Equal(folders[0].Path, await reloaded.GetDefaultFolderPathAsync());
    }

    [Fact]
    public async Task LoadSubFoldersListsVisibleChildrenByName()
    {
        // No favourites are needed, because `LoadSubFoldersAsync` is given a path directly.
        var service = await WithFoldersAsync();
        Directory.CreateDirectory(_disk.File(Path.Combine("raiz", "b", "neto")));
        Directory.CreateDirectory(_disk.File(Path.Combine("raiz", "a")));
        File.WriteAllText(_disk.File(Path.Combine("raiz", "arquivo.txt")), "x");

        // With `maxDepth` 2 the result holds raiz's children and their children: "a", then "b"
        // with "neto" under it. The file `arquivo.txt` is left out, and names are sorted, so "a"
        // comes before "b" even though "b" was created first. A path that does not exist gives an
        // empty list instead of an exception.
        var children = await service.LoadSubFoldersAsync(_disk.File("raiz"), maxDepth: 2);

        Assert.Equal(new[] { "a", "b" }, children.Select(c => c.Name));
        Assert.Equal("neto", Assert.Single(children[1].SubFolders).Name);
        Assert.Empty(await service.LoadSubFoldersAsync(_disk.File("não existe")));
    }

    [Fact]
    public async Task FolderGroupsCreateRenameColourAssignAndDelete()
    {
        var service = await WithFoldersAsync("Projetos");
        var folder = (await service.GetFavoriteFoldersAsync())[0];

        // A group name is compared after trimming and without regard to case, so " trabalho "
        // clashes with "Trabalho" and returns null. An empty name also returns null, while a
        // 61-character name throws.
        var work = await service.CreateFolderGroupAsync("Trabalho", "#e5534b");
        Assert.NotNull(work);
        Assert.Null(await service.CreateFolderGroupAsync(" trabalho "));
        Assert.Null(await service.CreateFolderGroupAsync(""));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateFolderGroupAsync(new string('x', 61)));

        Assert.True(await service.RenameFolderGroupAsync(work.Id, "Clientes"));
        // Colours are normalised: "#fff" becomes "#FFFFFF" and "#d96ca0" becomes "#D96CA0". A
        // non-hex value such as "branco" returns false, and so does assigning a folder to a group
        // Id that does not exist.
        Assert.True(await service.SetFolderGroupColorAsync(work.Id, "#fff"));
        Assert.False(await service.SetFolderGroupColorAsync(work.Id, "branco"));
        Assert.True(await service.SetFolderColorAsync(folder.Id, "#d96ca0"));
        Assert.False(await service.AssignFolderToGroupAsync(folder.Id, Guid.NewGuid()));
        Assert.True(await service.AssignFolderToGroupAsync(folder.Id, work.Id));

        var reloaded = new FolderMenuService(_data.Path);
        var group = Assert.Single(await reloaded.GetFolderGroupsAsync());
        Assert.Equal(("Clientes", "#FFFFFF"), (group.Name, group.ColorHex));
        Assert.Equal((work.Id, "#D96CA0"), ((await reloaded.GetFavoriteFoldersAsync())[0].GroupId, (await reloaded.GetFavoriteFoldersAsync())[0].ColorHex));

        // Deleting a group clears the GroupId of its folders in the file, which the new service at
        // the end reads back.
        Assert.True(await service.DeleteFolderGroupAsync(work.Id));
        Assert.Empty(await service.GetFolderGroupsAsync());
        Assert.Null((await new FolderMenuService(_data.Path).GetFavoriteFoldersAsync())[0].GroupId);
    }
}
