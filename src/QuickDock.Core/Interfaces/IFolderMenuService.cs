/*
 * Declares asynchronous operations on favorite folders and folder groups, each with an optional
 * cancellation token. Once created, folders and groups are addressed by Guid ids. Rename, remove,
 * color and assignment calls report their outcome as a bool, while the two reorder calls take a
 * whole ordered id sequence. A FoldersChanged event and a synchronous NotifyFoldersChanged method
 * sit beside the async members.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

/// <summary>
/// Servicio para administrar el fly-out "menú Inicio" paralelo a los Shortcuts:
/// lista curada de carpetas favoritas, lazy load de subcarpetas y set de
/// default folder para los fly-outs del dock.
/// </summary>
public interface IFolderMenuService
{
    Task<IReadOnlyList<FavoriteFolderItem>> GetFavoriteFoldersAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// One overload takes a prepared item and the other takes a path with an optional name; both
    /// return the resulting FavoriteFolderItem.
    /// </summary>
    Task<FavoriteFolderItem> AddFavoriteFolderAsync(FavoriteFolderItem item, CancellationToken cancellationToken = default);
    Task<FavoriteFolderItem> AddFavoriteFolderAsync(string folderPath, string? name = null, CancellationToken cancellationToken = default);
    Task<FavoriteFolderItem> UpdateFavoriteFolderAsync(FavoriteFolderItem item, CancellationToken cancellationToken = default);
    Task<bool> RenameFavoriteFolderAsync(Guid id, string newDisplayName, CancellationToken cancellationToken = default);
    Task<bool> RemoveFavoriteFolderAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// Sets the default by favorite id, while SetDefaultFolderPathAsync sets it by path.
    /// </summary>
    Task SetDefaultFolderAsync(Guid id, CancellationToken cancellationToken = default);
    Task ReorderFavoriteFoldersAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Takes a raw path rather than an id and returns FavoriteFolderItem entries; maxDepth defaults
    /// to 1.
    /// </summary>
    Task<IReadOnlyList<FavoriteFolderItem>> LoadSubFoldersAsync(string folderPath, int maxDepth = 1, CancellationToken cancellationToken = default);
    Task<string?> GetDefaultFolderPathAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The path is nullable, so null is an accepted argument here.
    /// </summary>
    Task SetDefaultFolderPathAsync(string? folderPath, CancellationToken cancellationToken = default);
    /// <summary>
    /// A null colorHex is accepted by the signature, as in SetFolderGroupColorAsync.
    /// </summary>
    Task<bool> SetFolderColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<FolderGroup>> GetFolderGroupsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The result is nullable, so callers must handle a null group.
    /// </summary>
    Task<FolderGroup?> CreateFolderGroupAsync(string name, string? colorHex = null, CancellationToken cancellationToken = default);
    Task<bool> RenameFolderGroupAsync(Guid id, string newName, CancellationToken cancellationToken = default);
    Task<bool> SetFolderGroupColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default);
    Task<bool> DeleteFolderGroupAsync(Guid id, CancellationToken cancellationToken = default);
    /// <summary>
    /// groupId is nullable, so null is a valid target group value.
    /// </summary>
    Task<bool> AssignFolderToGroupAsync(Guid folderId, Guid? groupId, CancellationToken cancellationToken = default);
    Task ReorderFolderGroupsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default);
    event EventHandler? FoldersChanged;
    void NotifyFoldersChanged();
}
