/*
 * Keeps three observable collections in step: a flat list of favorite folder view models, the
 * group view models, and the folders that belong to no existing group. A reload reads folders and
 * groups from the folder service one reload at a time. It rebuilds every view model while keeping
 * each group's expanded flag by id, then sorts the folders into their groups. The commands check
 * their requests, call the service and report failures through ReportStatus. After a successful
 * change they reload everything from the service rather than patching the collections in place.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Core.Validation;

namespace QuickDock.App.ViewModels;

/// <summary>
///     Estado e comandos compartilhados das pastas favoritas e grupos de pastas. Cada
///     instância se mantém em dia relendo o serviço em <see cref="ReloadFoldersAsync" />.
/// </summary>
public abstract partial class FolderOrganizationViewModelBase : ObservableObject
{
    private const string MaxNameMessage = "O nome do grupo deve ter no máximo 60 caracteres.";

    /// <summary>
    /// Single-slot semaphore so that overlapping reloads run one after another and never interleave
    /// clearing and refilling the collections.
    /// </summary>
    private readonly SemaphoreSlim _folderLoadLock = new(1, 1);
    /// <summary>
    /// Set while ApplyFolderLayout refills FavoriteFolders, so that the CollectionChanged handler
    /// does not regroup after every Add.
    /// </summary>
    private bool _suspendFolderLayout;

    protected FolderOrganizationViewModelBase(IFolderMenuService folderService)
    {
        this.FolderService = folderService;
        // Any other change to FavoriteFolders, such as an add or remove by a subclass, regroups at
        // once.
        this.FavoriteFolders.CollectionChanged += (_, _) =>
        {
            if (!this._suspendFolderLayout)
            {
                this.RebuildFolderLayout();
            }
        };
    }

    public ObservableCollection<FavoriteFolderItemViewModel> FavoriteFolders { get; } = new();

    public ObservableCollection<FolderGroupViewModel> FolderGroups { get; } = new();

    public ObservableCollection<FavoriteFolderItemViewModel> UngroupedFolders { get; } = new();

    protected IFolderMenuService FolderService { get; }

    protected virtual IDialogService? ItemDialogService => null;

    /// <summary>Informa uma operação concluída ou o motivo da falha à interface.</summary>
    protected abstract void ReportStatus(string message);

    /// <summary>Última etapa de uma recarga bem-sucedida — entradas e grupos já em tela.</summary>
    protected virtual void OnFoldersReloaded()
    {
    }

    protected async Task ReloadFoldersAsync(CancellationToken cancellationToken = default)
    {
        if (this.FolderService is null)
        {
            return;
        }

        // Waits without a timeout and can be cancelled through the token.
        await this._folderLoadLock.WaitAsync(cancellationToken);
        try
        {
            // A null result from the service counts as empty, so the collections are cleared
            // rather than left stale.
            var folders = await this.FolderService.GetFavoriteFoldersAsync(cancellationToken) ?? Array.Empty<FavoriteFolderItem>();
            var groups = await this.FolderService.GetFolderGroupsAsync(cancellationToken) ?? Array.Empty<FolderGroup>();
            this.ApplyFolderLayout(folders, groups);
        }
        catch (OperationCanceledException)
        {
            // Cancellation goes back to the caller unreported, while other failures become a
            // status message.
            throw;
        }
        catch (Exception ex)
        {
            this.ReportStatus("Erro ao carregar pastas: " + ex.Message);
            // A failed load returns before OnFoldersReloaded, so that hook runs only after a
            // successful reload.
            return;
        }
        finally
        {
            this._folderLoadLock.Release();
        }

        // Called after the lock is released, so the hook can start another reload without
        // deadlocking.
        this.OnFoldersReloaded();
    }

    private void ApplyFolderLayout(IReadOnlyList<FavoriteFolderItem> folders, IReadOnlyList<FolderGroup> groups)
    {
        // Keeps each group's expanded state by id before the group view models are replaced. A
        // group that is new in this load keeps the FolderGroupViewModel default.
        var expanded = this.FolderGroups.ToDictionary(g => g.Id, g => g.IsExpanded);

        this._suspendFolderLayout = true;
        try
        {
            this.FavoriteFolders.Clear();
            foreach (var folder in folders)
            {
                this.FavoriteFolders.Add(new FavoriteFolderItemViewModel(folder, this.FolderService, this.ItemDialogService));
            }

            this.FolderGroups.Clear();
            foreach (var group in groups)
            {
                var groupViewModel = new FolderGroupViewModel(group);
                if (expanded.TryGetValue(group.Id, out var isExpanded))
                {
                    groupViewModel.IsExpanded = isExpanded;
                }

                this.FolderGroups.Add(groupViewModel);
            }
        }
        finally
        {
            this._suspendFolderLayout = false;
        }

        // One regroup, run only after both collections are complete.
        this.RebuildFolderLayout();
    }

    /// <summary>
    /// Rebuilds each group's Items and UngroupedFolders from FavoriteFolders. For example, with
    /// groups {A} and folders f1 (in A), f2 (no group) and f3 (in B), f1 goes into A, while f2 and
    /// f3 go to UngroupedFolders, because B is not among the loaded groups.
    /// </summary>
    protected void RebuildFolderLayout()
    {
        var groupIds = new HashSet<Guid>(this.FolderGroups.Select(g => g.Id));

        foreach (var group in this.FolderGroups)
        {
            group.Items.Clear();
            foreach (var folder in this.FavoriteFolders.Where(f => f.GroupId == group.Id))
            {
                group.Items.Add(folder);
            }
        }

        this.UngroupedFolders.Clear();
        foreach (var folder in this.FavoriteFolders.Where(f => f.GroupId is null || !groupIds.Contains(f.GroupId.Value)))
        {
            this.UngroupedFolders.Add(folder);
        }
    }

    protected static bool TryValidateGroupName(string? input, out string name, out string? error)
    {
        // GroupRules.NormalizeName returns null for input that cannot be used as a name, and that
        // case is reported as a missing name.
        var normalized = GroupRules.NormalizeName(input);
        if (normalized is null)
        {
            name = string.Empty;
            error = "Informe um nome para o grupo.";
            return false;
        }

        // The length limit is checked on the normalized name, so the check applies to what would
        // be stored.
        if (normalized.Length > 60)
        {
            name = string.Empty;
            error = MaxNameMessage;
            return false;
        }

        name = normalized;
        error = null;
        return true;
    }

    /// <summary>
    /// Shared path for commands whose service call returns a bool. When the call returns false, the
    /// command reports failureMessage and does not reload. When it returns true, the command
    /// reports a null status and reloads. An exception thrown by the operation is reported instead
    /// of being thrown to the command.
    /// </summary>
    private async Task RunFolderOperationAsync(Func<IFolderMenuService, Task<bool>> operation, string failureMessage)
    {
        if (this.FolderService is null)
        {
            this.ReportStatus("Serviço de pastas indisponível.");
            return;
        }

        try
        {
            var success = await operation(this.FolderService);
            if (!success)
            {
                this.ReportStatus(failureMessage);
                return;
            }

            // The null status marks that the operation succeeded.
            this.ReportStatus(null!);
            await this.ReloadFoldersAsync();
        }
        catch (Exception ex)
        {
            this.ReportStatus("Falha ao atualizar pastas: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task SetFolderColorAsync(ColorRequest request)
    {
        if (request is null)
        {
            return;
        }

        await this.RunFolderOperationAsync(s => s.SetFolderColorAsync(request.Id, request.ColorHex), "Não foi possível definir a cor da pasta.");
    }

    [RelayCommand]
    public async Task CreateFolderGroupAsync(CreateGroupRequest request)
    {
        if (request is null)
        {
            return;
        }

        if (this.FolderService is null)
        {
            this.ReportStatus("Serviço de pastas indisponível.");
            return;
        }

        if (!TryValidateGroupName(request.Name, out var name, out var error))
        {
            this.ReportStatus(error!);
            return;
        }

        try
        {
            // A null group means that the service refused the create. The message covers both a
            // duplicate name and an invalid colour.
            var group = await this.FolderService.CreateFolderGroupAsync(name, request.ColorHex);
            if (group is null)
            {
                this.ReportStatus("Já existe um grupo com este nome ou a cor informada é inválida.");
                return;
            }

            string? message = null;
            // A folder is moved only when the request names an ItemId. If that move fails, the
            // group still exists, so the command still reloads, with a partial-success message.
            if (request.ItemId is { } itemId && !await this.FolderService.AssignFolderToGroupAsync(itemId, group.Id))
            {
                message = "Grupo criado, mas a pasta não pôde ser movida para ele.";
            }

            this.ReportStatus(message!);
            await this.ReloadFoldersAsync();
        }
        catch (Exception ex)
        {
            this.ReportStatus("Falha ao criar o grupo: " + ex.Message);
        }
    }

    [RelayCommand]
    public async Task RenameFolderGroupAsync(RenameRequest request)
    {
        if (request is null)
        {
            return;
        }

        // The name is validated before the service is checked, so a bad name is reported even when
        // the service is unavailable.
        if (!TryValidateGroupName(request.NewName, out var name, out var error))
        {
            this.ReportStatus(error!);
            return;
        }

        await this.RunFolderOperationAsync(
            s => s.RenameFolderGroupAsync(request.Id, name),
            "Não foi possível renomear o grupo. Verifique se o nome já existe.");
    }

    [RelayCommand]
    public async Task SetFolderGroupColorAsync(ColorRequest request)
    {
        if (request is null)
        {
            return;
        }

        await this.RunFolderOperationAsync(s => s.SetFolderGroupColorAsync(request.Id, request.ColorHex), "Não foi possível definir a cor do grupo.");
    }

    [RelayCommand]
    public async Task DeleteFolderGroupAsync(Guid groupId)
    {
        // A false result is reported as the group not being found.
        await this.RunFolderOperationAsync(s => s.DeleteFolderGroupAsync(groupId), "Grupo não encontrado.");
    }

    [RelayCommand]
    public async Task AssignFolderToGroupAsync(AssignRequest request)
    {
        if (request is null)
        {
            return;
        }

        await this.RunFolderOperationAsync(s => s.AssignFolderToGroupAsync(request.ItemId, request.GroupId), "Não foi possível mover a pasta para o grupo.");
    }

    [RelayCommand]
    public void ToggleFolderGroupExpanded(Guid groupId)
    {
        // An unknown id does nothing. The flag is changed only on the view model, and
        // ApplyFolderLayout carries it across reloads.
        var group = this.FolderGroups.FirstOrDefault(g => g.Id == groupId);
        if (group is not null)
        {
            group.IsExpanded = !group.IsExpanded;
        }
    }
}

/// <summary>
/// Used by SetFolderColorAsync with a folder id and by SetFolderGroupColorAsync with a group id.
/// ColorHex is passed to the service unchanged.
/// </summary>
public sealed record ColorRequest(Guid Id, string? ColorHex);

/// <summary>
/// GroupId is nullable and is passed to the service as it is.
/// </summary>
public sealed record AssignRequest(Guid ItemId, Guid? GroupId);

/// <summary>
/// NewName goes through TryValidateGroupName before it reaches the service.
/// </summary>
public sealed record RenameRequest(Guid Id, string? NewName);
