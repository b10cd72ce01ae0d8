/*
 * Tests shortcut groups on ShortcutService. Names are trimmed and must be unique without regard to
 * case, and colours are normalised or rejected. Bad input gives null or false, except a name that
 * is too long, which throws. The second test checks that renaming, colouring, assigning and
 * deleting all reach the file, and that deleting a group leaves its shortcuts ungrouped.
 */
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class ShortcutGroupTests : IDisposable
{
    private readonly TempFolder _data = new();

    public void Dispose() => _data.Dispose();

    [Fact]
    public async Task CreateRejectsBlankTakenAndTooLongNames()
    {
        var service = new ShortcutService(_data.Path);

        var work = await service.CreateGroupAsync("  Trabalho ", "#4c9be8");
        Assert.NotNull(work);
        Assert.Equal("Trabalho", work.Title);
        Assert.Equal("#4C9BE8", work.ColorHex);

        // Blank input gives null, and "TRABALHO" clashes with "Trabalho". An invalid colour "azul"
        // rejects the whole creation rather than creating the group without a colour. After these
        // calls only the first group exists.
        Assert.Null(await service.CreateGroupAsync("   "));
        Assert.Null(await service.CreateGroupAsync("TRABALHO"));
        Assert.Null(await service.CreateGroupAsync("Outro", "azul"));
        await Assert.ThrowsAsync<ArgumentException>(() => service.CreateGroupAsync(new string('x', 61)));
        Assert.Single(await service.GetGroupsAsync());
    }

    [Fact]
    public async Task RenameColourAssignAndDeleteLeaveShortcutsUngrouped()
    {
        var service = new ShortcutService(_data.Path);
        // The default shortcuts are written on the first load, so index 0 is always present here.
        var first = (await service.GetShortcutsAsync())[0];
        var games = (await service.CreateGroupAsync("Jogos"))!;
        var tools = (await service.CreateGroupAsync("Ferramentas"))!;

        Assert.True(await service.RenameGroupAsync(games.Id, "Diversão"));
        // Renaming "Diversão" to "ferramentas" clashes, ignoring case, with the other group and
        // returns false. The colour "#12" is rejected, while "4cb782" is stored as "#4CB782".
        Assert.False(await service.RenameGroupAsync(games.Id, "ferramentas"));
        Assert.True(await service.SetGroupColorAsync(games.Id, "#9B7BE0"));
        Assert.False(await service.SetGroupColorAsync(games.Id, "#12"));
        Assert.True(await service.SetShortcutColorAsync(first.Id, "4cb782"));
        Assert.False(await service.AssignShortcutToGroupAsync(first.Id, Guid.NewGuid()));
        Assert.True(await service.AssignShortcutToGroupAsync(first.Id, games.Id));

        var reloaded = new ShortcutService(_data.Path);
        var group = (await reloaded.GetGroupByIdAsync(games.Id))!;
        Assert.Equal(("Diversão", "#9B7BE0"), (group.Title, group.ColorHex));
        var item = (await reloaded.GetShortcutByIdAsync(first.Id))!;
        Assert.Equal((games.Id, "#4CB782"), (item.GroupId, item.ColorHex));

        // Null ungroups the shortcut. It is then put in `tools`, which is deleted, and a second
        // delete of the same group returns false. The reload shows the shortcut's GroupId cleared.
        Assert.True(await service.AssignShortcutToGroupAsync(first.Id, null));
        Assert.True(await service.AssignShortcutToGroupAsync(first.Id, tools.Id));
        Assert.True(await service.DeleteGroupAsync(tools.Id));
        Assert.False(await service.DeleteGroupAsync(tools.Id));

        Assert.Null((await new ShortcutService(_data.Path).GetShortcutByIdAsync(first.Id))!.GroupId);
        Assert.Equal(new[] { "Diversão" }, (await service.GetGroupsAsync()).Select(g => g.Title));
    }
}
