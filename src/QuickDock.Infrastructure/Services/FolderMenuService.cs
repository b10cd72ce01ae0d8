/*
 * Keeps favorite folders, folder groups and a default folder path in memory and saves all three
 * together as one JSON document through ISettingsRepository. The first call that needs stored
 * state loads the file once. That load migrates the older bare-array format, drops duplicate or
 * empty paths and invalid groups, and supplies built-in folders when no list was stored. Reads and
 * writes of the lists go through a single SemaphoreSlim, and a successful change saves the whole
 * document and then raises FoldersChanged. Several edits snapshot the lists so that a failed save
 * puts memory back in step with the file. LoadSubFoldersAsync only lists directories on disk,
 * under a timeout, and stores nothing.
 */
using System.Text.Json;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Core.Validation;
using QuickDock.Infrastructure.Persistence;

namespace QuickDock.Infrastructure.Services;

public class FolderMenuService : IFolderMenuService
{
    /// <summary>
    /// Name of the single document that holds folders, groups and the default path; the older
    /// bare-array format is read from the same name.
    /// </summary>
    private const string FoldersFileName = "folders.json";
    /// <summary>
    /// Limit for a renamed folder's display name, counted after trimming; group names have their
    /// own 60-character limit in ValidateGroupName.
    /// </summary>
    private const int MaxDisplayNameLength = 80;

    private readonly ISettingsRepository _repository;
    private readonly IIconExtractionService? _iconExtractor;
    /// <summary>
    /// Set only at the end of a successful EnsureInitializedAsync; if loading throws it stays false
    /// and the next call tries again.
    /// </summary>
    private bool _initialized;

    public event EventHandler? FoldersChanged;

    /// <summary>
    /// The mutating methods call this after their save succeeds and before they release _lock, so
    /// handlers run while the lock is still held.
    /// </summary>
    public void NotifyFoldersChanged()
    {
        FoldersChanged?.Invoke(this, EventArgs.Empty);
    }
    /// <summary>
    /// List position is not kept equal to Order except right after a reorder, so every place that
    /// needs order sorts a copy by Order.
    /// </summary>
    private readonly List<FavoriteFolderItem> _favoriteFolders = new();
    private readonly List<FolderGroup> _folderGroups = new();
    /// <summary>
    /// Kept apart from the IsDefault flags and may name a path with no favorite entry, which
    /// SetDefaultFolderPathAsync allows.
    /// </summary>
    private string _defaultFolderPath = string.Empty;
    /// <summary>
    /// One permit, not reentrant: public methods await EnsureInitializedAsync before WaitAsync
    /// because initialization takes this same lock, and the private helpers that touch the lists
    /// expect the caller to hold it already.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);

    public FolderMenuService(ISettingsRepository repository, IIconExtractionService? iconExtractor = null)
    {
        _repository = repository ?? throw new ArgumentNullException(nameof(repository));
        _iconExtractor = iconExtractor;
    }

    public FolderMenuService(string baseDirectory, IIconExtractionService? iconExtractor = null)
    {
        _repository = new JsonSettingsRepository(baseDirectory);
        _iconExtractor = iconExtractor;
    }

    /// <summary>
    /// Builds the key used to spot duplicate folders: the full path, with a relative path resolved
    /// against the current directory, minus trailing separators, so C:\Data\Projects\ becomes
    /// C:\Data\Projects. Blank input gives an empty string, which callers treat as invalid, and if
    /// GetFullPath throws on a malformed path the raw text is only trimmed.
    /// </summary>
    private static string NormalizePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return string.Empty;

        try
        {
            return Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
        catch
        {
            return path.Trim().TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        }
    }

    /// <summary>
    /// Double-checked: the unlocked test skips the semaphore once loading is done, and the test
    /// inside the lock stops a caller that was waiting from loading a second time.
    /// </summary>
    private async Task EnsureInitializedAsync(CancellationToken cancellationToken)
    {
        if (_initialized)
            return;

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_initialized)
                return;

            // A null result here sends control to the else branch, which reads the same file again
            // as a plain list.
            var container = await _repository.ReadJsonAsync<FoldersDocument>(FoldersFileName, cancellationToken).ConfigureAwait(false);

            _folderGroups.Clear();
            List<FavoriteFolderItem>? loaded;
            if (container is not null)
            {
                // Groups are sanitized before folders so that SanitizeFolderReferences can later
                // check folder GroupIds against the groups that survived.
                _folderGroups.AddRange(SanitizeGroups(container.Groups));
                _defaultFolderPath = container.DefaultFolderPath ?? string.Empty;
                loaded = container.FavoriteFolders ?? new List<FavoriteFolderItem>();
            }
            else
            {
                // Formato anterior: a pasta era um array puro, sem grupos.
                loaded = await _repository.ReadJsonAsync<List<FavoriteFolderItem>>(FoldersFileName, cancellationToken).ConfigureAwait(false);
            }

            _favoriteFolders.Clear();
            var cleaned = false;
            if (loaded is not null)
            {
                var seenPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                // Removes duplicates by normalized path, ignoring case, keeping the entry with the
                // lower Order, and renumbers the rest from zero. For example, orders 3, 1 and 7,
                // where the 1 and 7 entries share a path, give two items: the old 1 as Order 0 and
                // the old 3 as Order 1, with cleaned set to true.
                foreach (var item in loaded.OrderBy(f => f.Order))
                {
                    var normalized = NormalizePath(item.Path);
                    if (string.IsNullOrEmpty(normalized) || !seenPaths.Add(normalized))
                    {
                        cleaned = true;
                        continue;
                    }

                    _favoriteFolders.Add(item with { Order = _favoriteFolders.Count });
                }
            }
            else
            {
                // Built-in folders are used only when neither format produced a list; a stored
                // empty list stays empty.
                _favoriteFolders.AddRange(GetDefaultFavoriteFolders());
            }

            // Only a legacy or missing file needs a derived default: the first IsDefault folder,
            // else the first folder, else the user profile directory.
            if (container is null)
            {
                _defaultFolderPath = _favoriteFolders.FirstOrDefault(f => f.IsDefault)?.Path
                                     ?? _favoriteFolders.FirstOrDefault()?.Path
                                     ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            }

            // Rewrites the file in the new format after a migration, a missing file or a dedup, so
            // the same cleanup does not run again on the next start.
            if (container is null || cleaned)
            {
                await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            }

            // Fills in a default for a document whose DefaultFolderPath was null or blank.
            if (string.IsNullOrWhiteSpace(_defaultFolderPath) && _favoriteFolders.Count > 0)
            {
                _defaultFolderPath = _favoriteFolders.FirstOrDefault(f => f.IsDefault)?.Path ?? _favoriteFolders[0].Path;
            }

            // Runs after the save above, so the colour and group corrections it makes stay in
            // memory until the next save.
            SanitizeFolderReferences();

            _initialized = true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Writes the complete state every time, with both lists sorted by Order in the copy so the
    /// file follows Order even when list positions differ; callers must hold _lock.
    /// </summary>
    private async Task SaveInternalAsync(CancellationToken cancellationToken)
    {
        var container = new FoldersDocument
        {
            Version = 1,
            DefaultFolderPath = _defaultFolderPath,
            FavoriteFolders = _favoriteFolders.OrderBy(f => f.Order).ToList(),
            Groups = _folderGroups.OrderBy(g => g.Order).ToList(),
        };

        await _repository.SaveJsonAsync(FoldersFileName, container, cancellationToken).ConfigureAwait(false);
    }

    public async Task<IReadOnlyList<FavoriteFolderItem>> GetFavoriteFoldersAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Returns a sorted copy, so callers cannot change the internal list.
            return _favoriteFolders.OrderBy(f => f.Order).ToList().AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Adds a folder. When its normalized path already exists, ignoring case, only that entry's
    /// Name changes, and only if a different non-blank name is given; the stored entry is returned
    /// and a save happens only in that case.
    /// </summary>
    public async Task<FavoriteFolderItem> AddFavoriteFolderAsync(FavoriteFolderItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        if (string.IsNullOrWhiteSpace(item.Path))
        {
            throw new ArgumentException("O caminho da pasta não pode ser vazio.", nameof(item));
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var normPath = NormalizePath(item.Path);
            var existingIndex = _favoriteFolders.FindIndex(f => string.Equals(NormalizePath(f.Path), normPath, StringComparison.OrdinalIgnoreCase));
            if (existingIndex >= 0)
            {
                var existing = _favoriteFolders[existingIndex];
                if (!string.IsNullOrWhiteSpace(item.Name) &&
                    !string.Equals(existing.Name, item.Name, StringComparison.Ordinal))
                {
                    existing = existing with { Name = item.Name };
                    _favoriteFolders[existingIndex] = existing;
                    await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
                    NotifyFoldersChanged();
                }
                return existing;
            }

            // The name falls back to the last path segment and then to the whole path. For
            // example, D:\Music\ gives Music, and a root such as D:\ has no segment, so its name
            // is D:\.
            var resolvedName = string.IsNullOrWhiteSpace(item.Name)
                ? Path.GetFileName(item.Path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar))
                : item.Name;
            if (string.IsNullOrWhiteSpace(resolvedName))
            {
                resolvedName = item.Path;
            }

            // One past the highest Order, so orders 0, 1 and 4 give 5; an empty list gives 0.
            var maxOrder = _favoriteFolders.Count > 0 ? _favoriteFolders.Max(f => f.Order) + 1 : 0;

            // A new default clears the flag on every other folder, so at most one folder stays
            // marked.
            if (item.IsDefault)
            {
                for (var i = 0; i < _favoriteFolders.Count; i++)
                {
                    if (_favoriteFolders[i].IsDefault)
                    {
                        _favoriteFolders[i] = _favoriteFolders[i] with { IsDefault = false };
                    }
                }
                _defaultFolderPath = item.Path;
            }

            // An empty Id gets a new Guid and an Order of 0 counts as unset and becomes maxOrder.
            // The colour is normalized, and a group id that matches no existing group becomes
            // null.
            var newItem = item with
            {
                Id = item.Id == Guid.Empty ? Guid.NewGuid() : item.Id,
                Name = resolvedName,
                Order = item.Order == 0 ? maxOrder : item.Order,
                ColorHex = HexColor.Normalize(item.ColorHex),
                GroupId = ResolveGroupId(item.GroupId),
            };
            _favoriteFolders.Add(newItem);

            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();

            return newItem;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Builds an item from a path and an optional name, then delegates; the other overload still
    /// runs the duplicate check, so an existing path returns the stored entry.
    /// </summary>
    public async Task<FavoriteFolderItem> AddFavoriteFolderAsync(string folderPath, string? name = null, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        var resolvedName = string.IsNullOrWhiteSpace(name) ? Path.GetFileName(folderPath.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) : name;
        if (string.IsNullOrWhiteSpace(resolvedName))
        {
            resolvedName = folderPath;
        }

        var item = new FavoriteFolderItem
        {
            Id = Guid.NewGuid(),
            Name = resolvedName,
            Path = folderPath
        };

        return await AddFavoriteFolderAsync(item, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Replaces the entry with the same Id as a whole, taking Name, Path and Order as given and
    /// sanitizing only the colour and group.
    /// </summary>
    public async Task<FavoriteFolderItem> UpdateFavoriteFolderAsync(FavoriteFolderItem item, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(item);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _favoriteFolders.FindIndex(f => f.Id == item.Id);
            if (index < 0)
            {
                throw new KeyNotFoundException($"Pasta favorita com ID {item.Id} não encontrada.");
            }

            // Copied before the default flags change, so a failed save can also restore the flags
            // on other folders.
            var folderSnapshot = _favoriteFolders.ToList();
            var previousDefaultPath = _defaultFolderPath;
            if (item.IsDefault)
            {
                for (var i = 0; i < _favoriteFolders.Count; i++)
                {
                    if (_favoriteFolders[i].IsDefault && _favoriteFolders[i].Id != item.Id)
                    {
                        _favoriteFolders[i] = _favoriteFolders[i] with { IsDefault = false };
                    }
                }
                _defaultFolderPath = item.Path;
            }

            var sanitized = item with
            {
                ColorHex = HexColor.Normalize(item.ColorHex),
                GroupId = ResolveGroupId(item.GroupId),
            };
            _favoriteFolders[index] = sanitized;

            try
            {
                await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                // Volta também as marcas de padrão das outras pastas e o caminho padrão.
                _favoriteFolders.Clear();
                _favoriteFolders.AddRange(folderSnapshot);
                _defaultFolderPath = previousDefaultPath;
                throw;
            }
            NotifyFoldersChanged();
            return sanitized;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <inheritdoc/>
    public async Task<bool> RenameFavoriteFolderAsync(Guid id, string newDisplayName, CancellationToken cancellationToken = default)
    {
        // A null or blank name returns false without touching state, and a name over
        // MaxDisplayNameLength after trimming throws; both checks run before initialization.
        var trimmed = newDisplayName?.Trim() ?? string.Empty;
        if (trimmed.Length == 0)
        {
            return false;
        }
        if (trimmed.Length > MaxDisplayNameLength)
        {
            throw new ArgumentException($"O nome de exibição não pode exceder {MaxDisplayNameLength} caracteres.", nameof(newDisplayName));
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _favoriteFolders.FindIndex(f => f.Id == id);
            if (index < 0)
            {
                return false;
            }

            var current = _favoriteFolders[index];
            // An unchanged name returns true without saving or raising FoldersChanged.
            if (string.Equals(current.Name, trimmed, StringComparison.Ordinal))
            {
                return true;
            }

            _favoriteFolders[index] = current with { Name = trimmed };

            // Se a gravação falhar, a memória volta ao nome anterior para não divergir do arquivo.
            try
            {
                await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            }
            catch
            {
                _favoriteFolders[index] = current;
                throw;
            }

            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes the folder with the given Id. If it was the default and others remain, the folder
    /// now at list position 0 takes the flag and the default path, and an empty list clears the
    /// path.
    /// </summary>
    public async Task<bool> RemoveFavoriteFolderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _favoriteFolders.FindIndex(f => f.Id == id);
            if (index < 0)
            {
                return false;
            }

            var wasDefault = _favoriteFolders[index].IsDefault;
            _favoriteFolders.RemoveAt(index);

            // Removing a folder that was not the default leaves _defaultFolderPath as it was.
            if (wasDefault && _favoriteFolders.Count > 0)
            {
                _favoriteFolders[0] = _favoriteFolders[0] with { IsDefault = true };
                _defaultFolderPath = _favoriteFolders[0].Path;
            }
            else if (_favoriteFolders.Count == 0)
            {
                _defaultFolderPath = string.Empty;
            }

            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Marks only the folder with this Id as default and copies its path; an unknown Id throws
    /// KeyNotFoundException before anything changes.
    /// </summary>
    public async Task SetDefaultFolderAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var targetIndex = _favoriteFolders.FindIndex(f => f.Id == id);
            if (targetIndex < 0)
            {
                throw new KeyNotFoundException($"Pasta favorita com ID {id} não encontrada.");
            }

            for (var i = 0; i < _favoriteFolders.Count; i++)
            {
                var shouldBeDefault = _favoriteFolders[i].Id == id;
                if (_favoriteFolders[i].IsDefault != shouldBeDefault)
                {
                    _favoriteFolders[i] = _favoriteFolders[i] with { IsDefault = shouldBeDefault };
                }
            }

            _defaultFolderPath = _favoriteFolders[targetIndex].Path;

            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Gives each listed Id its index as Order, then sorts the list so that positions match Order.
    /// </summary>
    public async Task ReorderFavoriteFoldersAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var idList = orderedIds.ToList();
            // Pastas ausentes da lista vão para o fim, na ordem atual, sem colidir com as novas posições.
            idList.AddRange(_favoriteFolders.OrderBy(f => f.Order).Select(f => f.Id).Where(id => !idList.Contains(id)).ToList());
            // For example, folders A(0), B(1) and C(2) with input [C, A] give idList [C, A, B], so
            // C=0, A=1 and B=2. An unknown Id still takes up a position and leaves a gap, and a
            // repeated Id ends with its last position.
            for (var i = 0; i < idList.Count; i++)
            {
                var targetId = idList[i];
                var itemIndex = _favoriteFolders.FindIndex(f => f.Id == targetId);
                if (itemIndex >= 0)
                {
                    _favoriteFolders[itemIndex] = _favoriteFolders[itemIndex] with { Order = i };
                }
            }

            _favoriteFolders.Sort((a, b) => a.Order.CompareTo(b.Order));

            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Lists the visible subfolders of a directory as throwaway items with new Ids and stores
    /// nothing. A missing path, the three-second timeout, cancellation or any exception gives an
    /// empty list instead of an error.
    /// </summary>
    public async Task<IReadOnlyList<FavoriteFolderItem>> LoadSubFoldersAsync(
        string folderPath, int maxDepth = 1, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath))
        {
            return Array.Empty<FavoriteFolderItem>();
        }

        try
        {
            // The linked token ends the work when either the caller's token or the three-second
            // timer fires.
            using var timeoutCts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var linkedCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timeoutCts.Token);

            return await Task.Run(
                () =>
                {
                    var list = new List<FavoriteFolderItem>();
                    var dirInfo = new DirectoryInfo(folderPath);
                    // Hidden and system folders are skipped, and the rest are sorted by name with
                    // the default culture-aware string comparison.
                    var dirs = dirInfo.EnumerateDirectories()
                        .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                        .OrderBy(d => d.Name);
                    var index = 0;
                    foreach (var d in dirs)
                    {
                        // Cancellation is checked once per top-level folder.
                        linkedCts.Token.ThrowIfCancellationRequested();
                        var children = new List<FavoriteFolderItem>();
                        // Any maxDepth above 1 adds a single level of at most 30 children. A child
                        // listing that fails, for example with access denied, leaves that folder
                        // with an empty child list instead of ending the scan.
                        if (maxDepth > 1)
                        {
                            try
                            {
                                var childDirs = d.EnumerateDirectories()
                                    .Where(c => (c.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                                    .OrderBy(c => c.Name)
                                    .Take(30);
                                var ci = 0;
                                foreach (var cd in childDirs)
                                {
                                    children.Add(new FavoriteFolderItem
                                    {
                                        Id = Guid.NewGuid(),
                                        Name = cd.Name,
                                        Path = cd.FullName,
                                        Order = ci++
                                    });
                                }
                            }
                            catch { }
                        }

                        list.Add(new FavoriteFolderItem
                        {
                            Id = Guid.NewGuid(),
                            Name = d.Name,
                            Path = d.FullName,
                            Order = index++,
                            SubFolders = children
                        });
                    }
                    return list.AsReadOnly();
                },
                linkedCts.Token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return Array.Empty<FavoriteFolderItem>();
        }
        catch (Exception)
        {
            return Array.Empty<FavoriteFolderItem>();
        }
    }

    public async Task<string> GetDefaultFolderPathAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);
        return _defaultFolderPath;
    }

    /// <summary>
    /// Stores the path as given and sets IsDefault on each folder whose raw Path matches it,
    /// ignoring case, clearing the flag on the others. With no match, no folder is marked but the
    /// path is still saved.
    /// </summary>
    public async Task SetDefaultFolderPathAsync(string folderPath, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folderPath);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            _defaultFolderPath = folderPath;

            for (var i = 0; i < _favoriteFolders.Count; i++)
            {
                var shouldBeDefault = string.Equals(_favoriteFolders[i].Path, folderPath, StringComparison.OrdinalIgnoreCase);
                if (_favoriteFolders[i].IsDefault != shouldBeDefault)
                {
                    _favoriteFolders[i] = _favoriteFolders[i] with { IsDefault = shouldBeDefault };
                }
            }

            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// A null colour clears the folder's colour, and a non-null colour that HexColor.Normalize
    /// rejects returns false before initialization.
    /// </summary>
    public async Task<bool> SetFolderColorAsync(Guid id, string? colorHex, CancellationToken cancellationToken = default)
    {
        if (!TryResolveColor(colorHex, out var color))
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _favoriteFolders.FindIndex(f => f.Id == id);
            if (index < 0)
            {
                return false;
            }

            // A colour equal to the stored normalized value returns true without saving.
            if (string.Equals(_favoriteFolders[index].ColorHex, color, StringComparison.Ordinal))
            {
                return true;
            }

            await PersistAsync(
                () => _favoriteFolders[index] = _favoriteFolders[index] with { ColorHex = color },
                cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    public async Task<IReadOnlyList<FolderGroup>> GetFolderGroupsAsync(CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return _folderGroups.OrderBy(g => g.Order).ToList().AsReadOnly();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Returns null instead of throwing for an unusable name, a rejected colour or a name already
    /// used by another group, ignoring case; only a name over 60 characters throws, from
    /// ValidateGroupName.
    /// </summary>
    public async Task<FolderGroup?> CreateFolderGroupAsync(string name, string? colorHex = null, CancellationToken cancellationToken = default)
    {
        var trimmed = ValidateGroupName(name);
        if (trimmed is null || !TryResolveColor(colorHex, out var color))
        {
            return null;
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (IsFolderGroupNameTaken(trimmed, exceptId: null))
            {
                return null;
            }

            // The new group goes one past the highest existing Order, so orders 0, 1 and 3 give 4,
            // and it starts collapsed.
            var group = new FolderGroup
            {
                Id = Guid.NewGuid(),
                Name = trimmed,
                ColorHex = color,
                Order = _folderGroups.Count > 0 ? _folderGroups.Max(g => g.Order) + 1 : 0,
                IsExpanded = false,
            };

            await PersistAsync(() => _folderGroups.Add(group), cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();

            return group;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Checks run in this order: valid name, group exists, same name (true with no save), then a
    /// clash with another group's name (false). A change of letter case alone passes the clash test
    /// because the group's own Id is excluded.
    /// </summary>
    public async Task<bool> RenameFolderGroupAsync(Guid id, string newName, CancellationToken cancellationToken = default)
    {
        var trimmed = ValidateGroupName(newName);
        if (trimmed is null)
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _folderGroups.FindIndex(g => g.Id == id);
            if (index < 0)
            {
                return false;
            }
            if (string.Equals(_folderGroups[index].Name, trimmed, StringComparison.Ordinal))
            {
                return true;
            }
            if (IsFolderGroupNameTaken(trimmed, exceptId: id))
            {
                return false;
            }

            await PersistAsync(() => _folderGroups[index] = _folderGroups[index] with { Name = trimmed }, cancellationToken)
                .ConfigureAwait(false);
            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Same pattern as SetFolderColorAsync, applied to a group's colour.
    /// </summary>
    public async Task<bool> SetFolderGroupColorAsync(Guid id, string colorHex, CancellationToken cancellationToken = default)
    {
        if (!TryResolveColor(colorHex, out var color))
        {
            return false;
        }

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _folderGroups.FindIndex(g => g.Id == id);
            if (index < 0)
            {
                return false;
            }
            if (string.Equals(_folderGroups[index].ColorHex, color, StringComparison.Ordinal))
            {
                return true;
            }

            await PersistAsync(() => _folderGroups[index] = _folderGroups[index] with { ColorHex = color }, cancellationToken)
                .ConfigureAwait(false);
            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Removes the group and clears GroupId on its folders in one PersistAsync call, so a failed
    /// save restores both.
    /// </summary>
    public async Task<bool> DeleteFolderGroupAsync(Guid id, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (!_folderGroups.Any(g => g.Id == id))
            {
                return false;
            }

            await PersistAsync(
                () =>
                {
                    // Apagar um grupo nunca remove pastas: elas voltam a não ter grupo.
                    _folderGroups.RemoveAll(g => g.Id == id);

                    for (var i = 0; i < _favoriteFolders.Count; i++)
                    {
                        if (_favoriteFolders[i].GroupId == id)
                        {
                            _favoriteFolders[i] = _favoriteFolders[i] with { GroupId = null };
                        }
                    }
                },
                cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// A null groupId takes the folder out of its group. Guid.Empty or an unknown group returns
    /// false, because ResolveGroupId maps both to null.
    /// </summary>
    public async Task<bool> AssignFolderToGroupAsync(Guid folderId, Guid? groupId, CancellationToken cancellationToken = default)
    {
        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var index = _favoriteFolders.FindIndex(f => f.Id == folderId);
            if (index < 0)
            {
                return false;
            }
            if (groupId is not null && ResolveGroupId(groupId) is null)
            {
                return false;
            }
            if (_favoriteFolders[index].GroupId == groupId)
            {
                return true;
            }

            await PersistAsync(
                () => _favoriteFolders[index] = _favoriteFolders[index] with { GroupId = groupId },
                cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();

            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Repeated and unknown Ids are dropped before positions are given, so the groups end up with
    /// Orders 0 to n-1. For example, groups X(0), Y(1) and Z(2) with input [Z, Q, Z] give [Z, X,
    /// Y].
    /// </summary>
    public async Task ReorderFolderGroupsAsync(IEnumerable<Guid> orderedIds, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(orderedIds);

        await EnsureInitializedAsync(cancellationToken).ConfigureAwait(false);

        await _lock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var requested = orderedIds.Distinct()
                .Where(id => _folderGroups.Any(g => g.Id == id))
                .ToList();
            // Grupos ausentes da lista entram no fim, na ordem atual — assim nenhum
            // grupo se perde na reordenação.
            var missing = _folderGroups
                .OrderBy(g => g.Order)
                .Where(g => !requested.Contains(g.Id))
                .Select(g => g.Id);

            var final = requested.Concat(missing).ToList();
            // The renumbered records are built before PersistAsync, so the mutation only swaps the
            // list contents.
            var reordered = final.Select((id, position) => _folderGroups.First(g => g.Id == id) with { Order = position }).ToList();

            await PersistAsync(
                () =>
                {
                    _folderGroups.Clear();
                    _folderGroups.AddRange(reordered);
                },
                cancellationToken).ConfigureAwait(false);
            NotifyFoldersChanged();
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Aplica a mutação e grava no disco. Se a gravação falhar, pastas e grupos voltam
    /// ao estado anterior e a exceção é propagada.
    /// </summary>
    private async Task PersistAsync(Action mutate, CancellationToken cancellationToken)
    {
        // Shallow copies are enough because the mutations here replace entries with new records
        // instead of changing them in place. The mutation runs inside the try, so an exception it
        // throws is rolled back too. Callers must hold _lock.
        var folderSnapshot = _favoriteFolders.ToList();
        var groupSnapshot = _folderGroups.ToList();
        try
        {
            mutate();
            await SaveInternalAsync(cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            _favoriteFolders.Clear();
            _favoriteFolders.AddRange(folderSnapshot);
            _folderGroups.Clear();
            _folderGroups.AddRange(groupSnapshot);
            throw;
        }
    }

    /// <summary>
    /// Maps null, Guid.Empty and ids of groups that do not exist to null, which keeps folders from
    /// pointing at a missing group; it reads _folderGroups, so it needs the lock held.
    /// </summary>
    private Guid? ResolveGroupId(Guid? groupId)
    {
        if (groupId is not { } id || id == Guid.Empty)
        {
            return null;
        }

        return _folderGroups.Any(g => g.Id == id) ? id : null;
    }

    /// <summary>
    /// exceptId lets a rename skip the group being renamed; a null exceptId compares against every
    /// group.
    /// </summary>
    private bool IsFolderGroupNameTaken(string name, Guid? exceptId)
    {
        return _folderGroups.Any(g => g.Id != exceptId && string.Equals(g.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A null from GroupRules.NormalizeName means the name is unusable, and callers turn it into
    /// false or null; only an over-long name throws.
    /// </summary>
    private static string? ValidateGroupName(string? name)
    {
        var trimmed = GroupRules.NormalizeName(name);
        if (trimmed is not null && trimmed.Length > 60)
        {
            throw new ArgumentException("O nome do grupo não pode exceder 60 caracteres.", nameof(name));
        }

        return trimmed;
    }

    /// <summary>
    /// Null input means no colour and succeeds; any other input succeeds only when
    /// HexColor.Normalize returns a value, which becomes the stored form.
    /// </summary>
    private static bool TryResolveColor(string? input, out string? normalized)
    {
        if (input is null)
        {
            normalized = null;
            return true;
        }

        normalized = HexColor.Normalize(input);
        return normalized is not null;
    }

    // Saneamento de legado: grupos sem id, com nome vazio ou com id repetido são
    // descartados, e a ordem é renumerada a partir de zero.
    private static List<FolderGroup> SanitizeGroups(IEnumerable<FolderGroup>? groups)
    {
        var result = new List<FolderGroup>();
        if (groups is null)
        {
            return result;
        }

        var seenIds = new HashSet<Guid>();
        // Groups are walked by Order, so the first one wins on a repeated Id. For example, orders
        // 2, 0 and 5, where the order-5 group repeats the order-0 Id, keep the 0 and 2 groups,
        // renumbered 0 and 1.
        foreach (var group in groups.OrderBy(g => g.Order))
        {
            var name = GroupRules.NormalizeName(group.Name);
            if (group.Id == Guid.Empty || name is null || !seenIds.Add(group.Id))
            {
                continue;
            }

            result.Add(group with
            {
                Name = name,
                ColorHex = HexColor.Normalize(group.ColorHex),
                Order = result.Count,
            });
        }

        return result;
    }

    /// <summary>
    /// Normalizes each folder's colour and clears group ids that match no loaded group, replacing
    /// only the entries that changed.
    /// </summary>
    private void SanitizeFolderReferences()
    {
        var groupIds = _folderGroups.Select(g => g.Id).ToHashSet();
        for (var i = 0; i < _favoriteFolders.Count; i++)
        {
            var folder = _favoriteFolders[i];
            var color = HexColor.Normalize(folder.ColorHex);
            var groupId = folder.GroupId is { } id && groupIds.Contains(id) ? id : (Guid?)null;
            if (color != folder.ColorHex || groupId != folder.GroupId)
            {
                _favoriteFolders[i] = folder with { ColorHex = color, GroupId = groupId };
            }
        }
    }

    /// <summary>
    /// Adds Downloads (the profile path joined with Downloads), Documents, Desktop and Pictures,
    /// each only if its directory exists, numbering Order by what was added. Downloads is marked
    /// default, Documents only when Downloads was missing, and the other two never.
    /// </summary>
    private static List<FavoriteFolderItem> GetDefaultFavoriteFolders()
    {
        var list = new List<FavoriteFolderItem>();
        var order = 0;

        var downloadsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
        if (Directory.Exists(downloadsPath))
        {
            list.Add(new FavoriteFolderItem { Name = "Downloads", Path = downloadsPath, Order = order++, IsDefault = true });
        }

        var docsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (Directory.Exists(docsPath))
        {
            list.Add(new FavoriteFolderItem { Name = "Documentos", Path = docsPath, Order = order++, IsDefault = list.Count == 0 });
        }

        var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        if (Directory.Exists(desktopPath))
        {
            list.Add(new FavoriteFolderItem { Name = "Área de Trabalho", Path = desktopPath, Order = order++ });
        }

        var picsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        if (Directory.Exists(picsPath))
        {
            list.Add(new FavoriteFolderItem { Name = "Imagens", Path = picsPath, Order = order++ });
        }

        return list;
    }

    /// <summary>
    /// Shape of the saved JSON. EnsureInitializedAsync handles a null path or null lists when
    /// loading, and SaveInternalAsync always writes Version as 1.
    /// </summary>
    private sealed record FoldersDocument
    {
        public int Version { get; init; } = 1;
        public string? DefaultFolderPath { get; init; }
        public List<FavoriteFolderItem>? FavoriteFolders { get; init; }
        public List<FolderGroup>? Groups { get; init; }
    }
}
