/*
 * Keeps the dock's shortcuts and shortcut groups in two in-memory lists, loads them lazily from a
 * JSON repository on first use, and writes the whole document back after every change. Each public
 * operation first runs EnsureInitializedAsync and then takes the single-slot semaphore, so reads,
 * mutations and saves never overlap. Most mutations go through PersistAsync, which snapshots both
 * lists, applies the change, saves, and restores the snapshot if the save throws. Group references
 * on shortcuts are checked on load, when shortcuts are added, updated or assigned, and when a
 * group is deleted. ShortcutsChanged is raised after each successful public mutation of either
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Core.Validation;
using QuickDock.Infrastructure.Persistence;

namespace QuickDock.Infrastructure.Services;

public class ShortcutService : IShortcutService
{
    /// <summary>
    /// Fallback file for the groups list, read only when the repository's snapshot has no groups of
    /// its own.
    /// </summary>
    private const string GroupsFileName = "groups.json";

    private readonly JsonSettingsRepository _repository;
    /// <summary>
    /// Optional; when null, shortcuts keep whatever IconPath they were given and no icon is cached.
    /// </summary>
    private readonly IIconExtractionService? _iconExtractor;
    /// <summary>
    /// Kept in list order matching Order after Add and Reorder, because DeleteShortcutAsync
    /// renumbers Order from list positions.
    /// </summary>
    private readonly List<ShortcutItem> _shortcuts = new();
    private readonly List<ShortcutGroup> _groups = new();
    /// <summary>
    /// Single slot guarding both lists and the first load. It is not reentrant, so nothing may wait
    /// on it while already holding it.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// Set only after a successful load, so a load or first save that throws leaves it false and
    /// the next call retries.
    /// </summary>
    private bool _initialized;

    public event EventHandler? ShortcutsChanged;

    /// <summary>
    /// Also raised for group changes. Callers here invoke it inside the locked region, before the
    /// lock is released.
    /// </summary>
    public void NotifyShortcutsChanged() => ShortcutsChanged?.Invoke(this, EventArgs.Empty);

    public ShortcutService(JsonSettingsRepository repository, IIconExtractionService? iconExtractor = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _iconExtractor = iconExtractor;
    }

    /// <summary>
    /// Builds its own repository rooted at the given directory instead of receiving one.
    /// </summary>
    public ShortcutService(string baseDirectory, IIconExtractionService? iconExtractor = null)
    {
        _repository = new JsonSettingsRepository(baseDirectory);
        _iconExtractor = iconExtractor;
    }

    /// <summary>
    /// Called before each method takes _lock. Calling it while holding the lock would block
    /// forever, since the semaphore has one slot.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        // Fast path without the lock once loading has finished; the flag is checked again under
        // the lock because two first callers can both pass here.
        if (_initialized)
        {
            return;
        }

        await _lock.WaitAsync(cancellationToken);
        try
        {
            if (_initialized)
            {
                return;
            }

            var snapshot = await _repository.ReadShortcutsSnapshotAsync(cancellationToken);
            // Groups come from the snapshot when it has a list; otherwise they come from
            // groups.json, which may also yield null, handled by SanitizeGroups.
            var groups = snapshot?.Groups ?? await _repository.ReadJsonAsync<List<ShortcutGroup>>(GroupsFileName, cancellationToken);

            _groups.Clear();
            _groups.AddRange(SanitizeGroups(groups));

            // A missing snapshot means no stored shortcuts, so the four defaults are seeded and
            // saved immediately. An existing snapshot is only sanitized in memory, not rewritten.
            if (snapshot is not null)
            {
                _shortcuts.Clear();
                _shortcuts.AddRange(snapshot.Shortcuts);
                SanitizeShortcutReferences();
            }
            else
            {
                _shortcuts.Clear();
                _shortcuts.AddRange(GetDefaultShortcuts());
                await SaveDocumentAsync(cancellationToken);
            }

            _initialized = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---------------------------------------------------------------------
    // Atalhos
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<ShortcutItem>> GetShortcutsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Returns a sorted copy, so callers never enumerate the live list outside the lock.
            return _shortcuts.OrderBy(s => s.Order).ToList().AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutItem?> GetShortcutByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            return _shortcuts.FirstOrDefault(s => s.Id == id);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutItem> AddShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // The new item goes after the highest existing Order, not after Count. For example,
            // Orders 0, 1 and 5 give 6, and an empty list gives 0.
            int newOrder = _shortcuts.Count > 0 ? _shortcuts.Max(s => s.Order) + 1 : 0;

            ShortcutItem preparedItem = item with
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Order = newOrder,
                Type = item.Type == ShortcutType.Executable ? ResolveShortcutType(item.TargetPath) : item.Type,
                ColorHex = HexColor.Normalize(item.ColorHex),
                GroupId = ResolveGroupId(item.GroupId),
            };

            // The icon is fetched while the lock is held, and only when no IconPath was supplied.
            // The cached path is stored on the item before it is saved.
            if (_iconExtractor is not null && string.IsNullOrEmpty(preparedItem.IconPath))
            {
                string cachedIconPath = await _iconExtractor.GetOrCreateCachedIconAsync(preparedItem, IconSizeOption.Medium, cancellationToken);
                preparedItem = preparedItem with { IconPath = cachedIconPath };
            }

            // Passing the Add as the mutation lets PersistAsync remove it again if the save fails.
            await PersistAsync(() => _shortcuts.Add(preparedItem), cancellationToken);
            NotifyShortcutsChanged();
            return preparedItem;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutItem> UpdateShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _shortcuts.FindIndex(s => s.Id == item.Id);
            if (index == -1)
            {
                throw new KeyNotFoundException($"Atalho com ID {item.Id} não foi encontrado.");
            }

            // Everything else, including Order, Type and Title, is taken from the caller's item as
            // given. A caller must therefore carry over the existing Order to keep the shortcut's
            // position.
            ShortcutItem updated = item with
            {
                ColorHex = HexColor.Normalize(item.ColorHex),
                GroupId = ResolveGroupId(item.GroupId),
            };
            if (_iconExtractor is not null && string.IsNullOrEmpty(updated.IconPath))
            {
                string cachedIconPath = await _iconExtractor.GetOrCreateCachedIconAsync(updated, IconSizeOption.Medium, cancellationToken);
                updated = updated with { IconPath = cachedIconPath };
            }

            // Rollback here is done by hand for the single slot: the previous entry is put back if
            // saving throws, and the exception still propagates.
            ShortcutItem previous = _shortcuts[index];
            _shortcuts[index] = updated;
            try
            {
                await SaveDocumentAsync(cancellationToken);
            }
            catch
            {
                _shortcuts[index] = previous;
                throw;
            }

            NotifyShortcutsChanged();
            return updated;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> DeleteShortcutAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Counting first avoids a save and an event when the Id is unknown, which returns
            // false.
            int removed = _shortcuts.Count(s => s.Id == id);
            if (removed > 0)
            {
                await PersistAsync(() =>
                {
                    _shortcuts.RemoveAll(s => s.Id == id);
                    // After removal, Order is renumbered from list position. For example, Orders
                    // 0, 1, 2 and 3 with the second removed become 0, 1 and 2.
                    for (int i = 0; i < _shortcuts.Count; i++)
                    {
                        _shortcuts[i] = _shortcuts[i] with { Order = i };
                    }
                }, cancellationToken);
                NotifyShortcutsChanged();
                return true;
            }
            return false;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutItem> DuplicateShortcutAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            ShortcutItem? original = _shortcuts.FirstOrDefault(s => s.Id == id);
            if (original == null)
            {
                throw new KeyNotFoundException($"Atalho com ID {id} não encontrado para duplicação.");
            }

            // Max is safe without a Count check because the original was just found in the list.
            int newOrder = _shortcuts.Max(s => s.Order) + 1;
            // The copy keeps the original's target, icon, color and group, and only gets a fresh
            // Id, a " (Copia)" title suffix, the last position and the current UTC time.
            ShortcutItem duplicate = original with
            {
                Id = Guid.NewGuid(),
                Title = original.Title + " (Copia)",
                Order = newOrder,
                DateAddedUtc = DateTime.UtcNow,
            };

            await PersistAsync(() => _shortcuts.Add(duplicate), cancellationToken);
            NotifyShortcutsChanged();
            return duplicate;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ReorderShortcutsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            var idList = orderedIds.ToList();
            // Atalhos ausentes da lista vão para o fim, na ordem atual, sem colidir com as novas posições.
            idList.AddRange(_shortcuts.OrderBy(s => s.Order).Select(s => s.Id).Where(id => !idList.Contains(id)).ToList());
            for (int i = 0; i < idList.Count; i++)
            {
                Guid id = idList[i];
                int index = _shortcuts.FindIndex(s => s.Id == id);
                if (index != -1)
                {
                    _shortcuts[index] = _shortcuts[index] with { Order = i };
                }
            }

            // Sorting keeps list positions aligned with Order, which the renumbering in
            // DeleteShortcutAsync depends on.
            _shortcuts.Sort((a, b) => a.Order.CompareTo(b.Order));

            await SaveDocumentAsync(cancellationToken);
            NotifyShortcutsChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---------------------------------------------------------------------
    // Grupos de atalhos (tags) — CRUD + helpers de domínio
    // ---------------------------------------------------------------------

    public async Task<IReadOnlyList<ShortcutGroup>> GetGroupsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            return _groups.OrderBy(g => g.Order).ToList().AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutGroup?> GetGroupByIdAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            return _groups.FirstOrDefault(g => g.Id == id);
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutGroup> AddGroupAsync(ShortcutGroup group, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(group);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Same placement rule as shortcuts: the highest Order plus one, or 0 when there are no
            // groups.
            int newOrder = _groups.Count > 0 ? _groups.Max(g => g.Order) + 1 : 0;
            ShortcutGroup prepared = group with
            {
                Id = group.Id == Guid.Empty ? Guid.NewGuid() : group.Id,
                Order = newOrder,
                ColorHex = HexColor.Normalize(group.ColorHex),
            };

            await PersistAsync(() => _groups.Add(prepared), cancellationToken);
            NotifyShortcutsChanged();
            return prepared;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutGroup> UpdateGroupAsync(ShortcutGroup group, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(group);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _groups.FindIndex(g => g.Id == group.Id);
            if (index == -1)
            {
                throw new KeyNotFoundException($"Grupo com ID {group.Id} não foi encontrado.");
            }

            // Id and Order come from the caller unchanged; only the color is normalized before
            // replacing the stored group.
            ShortcutGroup sanitized = group with { ColorHex = HexColor.Normalize(group.ColorHex) };
            await PersistAsync(() => _groups[index] = sanitized, cancellationToken);
            NotifyShortcutsChanged();
            return sanitized;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> DeleteGroupAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            bool exists = _groups.Any(g => g.Id == id);
            if (!exists)
            {
                return false;
            }

            // Removing the group and clearing GroupId on its shortcuts happen in one mutation, so
            // a failed save restores both together.
            await PersistAsync(() =>
            {
                _groups.RemoveAll(g => g.Id == id);
                for (int i = 0; i < _shortcuts.Count; i++)
                {
                    if (_shortcuts[i].GroupId == id)
                    {
                        _shortcuts[i] = _shortcuts[i] with { GroupId = null };
                    }
                }
            }, cancellationToken);

            NotifyShortcutsChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task ReorderGroupsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            var idList = orderedIds.ToList();
            // Grupos ausentes da lista vão para o fim, na ordem atual, sem colidir com as novas posições.
            idList.AddRange(_groups.OrderBy(g => g.Order).Select(g => g.Id).Where(id => !idList.Contains(id)).ToList());
            await PersistAsync(() =>
            {
                for (int i = 0; i < idList.Count; i++)
                {
                    Guid id = idList[i];
                    int index = _groups.FindIndex(g => g.Id == id);
                    if (index != -1)
                    {
                        _groups[index] = _groups[index] with { Order = i };
                    }
                }
            }, cancellationToken);
            NotifyShortcutsChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> SetShortcutColorAsync(Guid shortcutId, string? colorHex, CancellationToken cancellationToken = default)
    {
        // A non-null color that fails normalization returns false before any loading or locking. A
        // null color passes as "no color" and clears it.
        if (!TryResolveColor(colorHex, out string color))
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _shortcuts.FindIndex(s => s.Id == shortcutId);
            if (index < 0)
            {
                return false;
            }

            string previous = _shortcuts[index].ColorHex;
            // An unchanged color returns true without saving or raising the event.
            if (string.Equals(previous, color, StringComparison.Ordinal))
            {
                return true;
            }

            await PersistAsync(() => _shortcuts[index] = _shortcuts[index] with { ColorHex = color }, cancellationToken);
            NotifyShortcutsChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<ShortcutGroup?> CreateGroupAsync(string? name, string? colorHex = null, CancellationToken cancellationToken = default)
    {
        // A name over 60 characters throws from ValidateGroupName instead of returning null. A
        // name that normalizes to null, or an invalid color, returns null.
        string? trimmed = ValidateGroupName(name);
        if (trimmed is null || !TryResolveColor(colorHex, out string color))
        {
            return null;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            // Uniqueness is case-insensitive, so "Work" is rejected when "work" exists. The check
            // runs under the lock so two creates cannot both pass it.
            if (IsGroupNameTaken(trimmed, exceptId: null))
            {
                return null;
            }

            // New groups start collapsed and are placed after the highest existing Order.
            var group = new ShortcutGroup
            {
                Id = Guid.NewGuid(),
                Title = trimmed,
                ColorHex = color,
                Order = _groups.Count > 0 ? _groups.Max(g => g.Order) + 1 : 0,
                IsExpanded = false,
            };

            await PersistAsync(() => _groups.Add(group), cancellationToken);
            NotifyShortcutsChanged();
            return group;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> RenameGroupAsync(Guid id, string? newName, CancellationToken cancellationToken = default)
    {
        string? trimmed = ValidateGroupName(newName);
        if (trimmed is null)
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _groups.FindIndex(g => g.Id == id);
            if (index < 0)
            {
                return false;
            }

            string previous = _groups[index].Title;
            // Renaming to the exact current title succeeds without a save. A case-only change such
            // as "work" to "Work" reaches the uniqueness check, which ignores this group's own Id.
            if (string.Equals(previous, trimmed, StringComparison.Ordinal))
            {
                return true;
            }

            if (IsGroupNameTaken(trimmed, exceptId: id))
            {
                return false;
            }

            await PersistAsync(() => _groups[index] = _groups[index] with { Title = trimmed }, cancellationToken);
            NotifyShortcutsChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> SetGroupColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default)
    {
        if (!TryResolveColor(colorHex, out string color))
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _groups.FindIndex(g => g.Id == id);
            if (index < 0)
            {
                return false;
            }

            string previous = _groups[index].ColorHex;
            if (string.Equals(previous, color, StringComparison.Ordinal))
            {
                return true;
            }

            await PersistAsync(() => _groups[index] = _groups[index] with { ColorHex = color }, cancellationToken);
            NotifyShortcutsChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<bool> AssignShortcutToGroupAsync(Guid shortcutId, Guid? groupId, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken);

        await _lock.WaitAsync(cancellationToken);
        try
        {
            int index = _shortcuts.FindIndex(s => s.Id == shortcutId);
            if (index < 0)
            {
                return false;
            }

            // A null groupId means unassign and is always allowed. A non-null one must name an
            // existing group, so Guid.Empty or an unknown Id returns false.
            if (groupId is { } target && ResolveGroupId(target) is null)
            {
                return false;
            }

            Guid? previous = _shortcuts[index].GroupId;
            // When the assignment is unchanged, returns true without saving or raising the event.
            if (previous == groupId)
            {
                return true;
            }

            await PersistAsync(() => _shortcuts[index] = _shortcuts[index] with { GroupId = groupId }, cancellationToken);
            NotifyShortcutsChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    // ---------------------------------------------------------------------
    // Validação e Utilidades
    // ---------------------------------------------------------------------

    public Task<bool> ValidateShortcutAsync(ShortcutItem item, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(item.TargetPath))
        {
            return Task.FromResult(false);
        }

        // Environment variables are expanded first, so a target like %WINDIR% is checked at its
        // real location.
        string path = Environment.ExpandEnvironmentVariables(item.TargetPath.Trim());

        if (item.Type == ShortcutType.Url)
        {
            return Task.FromResult(Uri.TryCreate(path, UriKind.Absolute, out _));
        }

        if (item.Type == ShortcutType.Folder)
        {
            return Task.FromResult(Directory.Exists(path));
        }

        if (item.Type == ShortcutType.Command)
        {
            // Commands are not checked on disk; any non-blank expanded text counts as valid.
            return Task.FromResult(!string.IsNullOrWhiteSpace(path));
        }

        // Executable, Link and any other type pass when the path names an existing file or
        // directory.
        return Task.FromResult(File.Exists(path) || Directory.Exists(path));
    }

    public ShortcutType ResolveShortcutType(string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
        {
            return ShortcutType.Executable;
        }

        string value = targetPath.Trim();
        // Checked before expansion and the disk check, so web addresses never touch the file
        // system.
        if (value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            return ShortcutType.Url;
        }

        string expanded = Environment.ExpandEnvironmentVariables(value);
        // A trailing slash or backslash makes the target a Folder even if that directory does not
        // exist.
        if (Directory.Exists(expanded) || value.EndsWith('\\') || value.EndsWith('/'))
        {
            return ShortcutType.Folder;
        }

        string extension = Path.GetExtension(expanded).ToLowerInvariant();
        // Only .lnk maps to Link; every other extension, listed or not, and no extension at all,
        // yields Executable.
        return extension switch
        {
            ".lnk" => ShortcutType.Link,
            ".exe" or ".bat" or ".cmd" or ".ps1" or ".msc" => ShortcutType.Executable,
            _ => ShortcutType.Executable,
        };
    }

    private Task SaveDocumentAsync(CancellationToken cancellationToken)
    {
        // Saves both lists together as one document, even when only one of them changed.
        return _repository.SaveShortcutsDocumentAsync(_shortcuts, _groups, cancellationToken);
    }

    /// <summary>
    /// Aplica uma mutação local e então persiste. Se a escrita falhar,
    /// restaura o estado em memória a partir do snapshot e propaga a exceção.
    /// Sem isso, a UI mostra mudanças que vão sumir no próximo restart.
    /// </summary>
    private async Task PersistAsync(Action mutate, CancellationToken cancellationToken)
    {
        // Copies are taken before the mutation runs, so an exception from mutate itself is rolled
        // back as well as one from the save. The caller must already hold _lock.
        List<ShortcutItem> shortcutSnapshot = _shortcuts.ToList();
        List<ShortcutGroup> groupSnapshot = _groups.ToList();
        try
        {
            mutate();
            await SaveDocumentAsync(cancellationToken);
        }
        catch
        {
            _shortcuts.Clear();
            _shortcuts.AddRange(shortcutSnapshot);
            _groups.Clear();
            _groups.AddRange(groupSnapshot);
            throw;
        }
    }

    private Guid? ResolveGroupId(Guid? groupId)
    {
        // Guid.Empty is treated the same as no group.
        if (groupId is not { } id || id == Guid.Empty)
        {
            return null;
        }

        // Orphan guard: groupId must point at a real group; unknown Ids are
        // dropped instead of storing a broken link.
        return _groups.Any(g => g.Id == id) ? id : null;
    }

    private bool IsGroupNameTaken(string name, Guid? exceptId)
    {
        // With exceptId null, the comparison against each group's Id is always unequal, so every
        // group is checked.
        return _groups.Any(g => g.Id != exceptId
            && string.Equals(g.Title, name, StringComparison.OrdinalIgnoreCase));
    }

    private static string? ValidateGroupName(string? name)
    {
        string? trimmed = GroupRules.NormalizeName(name);
        // The 60-character limit applies after GroupRules.NormalizeName, so surrounding text it
        // removes does not count.
        if (trimmed is { Length: > 60 })
        {
            throw new ArgumentException("O nome do grupo não pode exceder 60 caracteres.", nameof(name));
        }

        return trimmed;
    }

    private static bool TryResolveColor(string? input, out string normalized)
    {
        // Null is a valid request meaning no color, so it returns true with a null result. Callers
        // must not treat the out value as non-null.
        if (input is null)
        {
            normalized = null!;
            return true;
        }

        string? maybeNormalized = HexColor.Normalize(input);
        // On failure the out value is null and the method returns false; callers read it only
        // after a true result.
        normalized = maybeNormalized!;
        return maybeNormalized is not null;
    }

    private static List<ShortcutGroup> SanitizeGroups(IEnumerable<ShortcutGroup>? groups)
    {
        var sanitized = new List<ShortcutGroup>();
        if (groups is null)
        {
            return sanitized;
        }

        var seenIds = new HashSet<Guid>();
        // OrderBy is stable, so among groups with equal Order the earlier one in the input keeps a
        // duplicated Id and later copies are skipped.
        foreach (ShortcutGroup group in groups.OrderBy(g => g.Order))
        {
            if (group.Id == Guid.Empty || !seenIds.Add(group.Id))
            {
                continue;
            }

            // Bounded normalization: never trust the JSON.
            sanitized.Add(group with
            {
                Title = group.Title?.Trim() ?? string.Empty,
                ColorHex = HexColor.Normalize(group.ColorHex),
                Order = sanitized.Count,
            });
        }

        return sanitized;
    }

    /// <summary>
    /// Aplica a invariante referencial após carregar do disco: ShortcutItem.GroupId
    /// jamais pode apontar para um Id que não existe em <see cref="_groups"/>, e
    /// ColorHex é forçado a forma canônica se algum writer antigo armazenou
    /// caixa variável ou sem tag. Apenas mutação local, sem salvar.
    /// </summary>
    private void SanitizeShortcutReferences()
    {
        var validGroupIds = _groups.Select(g => g.Id).ToHashSet();
        for (int i = 0; i < _shortcuts.Count; i++)
        {
            ShortcutItem current = _shortcuts[i];
            string canonicalColor = HexColor.Normalize(current.ColorHex);
            // A GroupId that names no loaded group, for example one dropped by SanitizeGroups, is
            // cleared to null.
            Guid? canonicalGroup = current.GroupId is { } id && validGroupIds.Contains(id)
                ? id
                : null;
            // Entries are replaced only when the color or group actually changed, leaving
            // untouched items as they were loaded.
            if (canonicalColor != current.ColorHex || canonicalGroup != current.GroupId)
            {
                _shortcuts[i] = current with { ColorHex = canonicalColor, GroupId = canonicalGroup };
            }
        }
    }

    private static List<ShortcutItem> GetDefaultShortcuts()
    {
        return new List<ShortcutItem>
        {
            new ShortcutItem
            {
                // Ids are generated on each call, so the defaults get new Ids every time they are
                // seeded.
                Id = Guid.NewGuid(),
                Title = "Explorador de Arquivos",
                TargetPath = "explorer.exe",
                Type = ShortcutType.Executable,
                Order = 0,
            },
            new ShortcutItem
            {
                Id = Guid.NewGuid(),
                Title = "Bloco de Notas",
                TargetPath = "notepad.exe",
                Type = ShortcutType.Executable,
                Order = 1,
            },
            new ShortcutItem
            {
                Id = Guid.NewGuid(),
                Title = "Calculadora",
                TargetPath = "calc.exe",
                Type = ShortcutType.Executable,
                Order = 2,
            },
            new ShortcutItem
            {
                Id = Guid.NewGuid(),
                Title = "Terminal",
                TargetPath = "cmd.exe",
                Type = ShortcutType.Command,
                Order = 3,
            },
        };
    }
}
