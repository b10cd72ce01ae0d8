using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;

namespace QuickDock.Infrastructure.Persistence;

/// <summary>
/// JSON settings repository.
/// Uses atomic file writes with backup support.
/// </summary>
public class JsonSettingsRepository : ISettingsRepository
{
    private const string ShortcutsFileName = "shortcuts.json";
    private const string GroupsFileName = "groups.json";
    private const string FoldersFileName = "folders.json";
    private const string BackupSuffix = ".bak";

    private readonly string _baseDirectory;
    private readonly JsonSerializerOptions _jsonOptions;

    /// <summary>
    /// Creates a new repository instance with configurable base directory.
    /// </summary>
    /// <param name="baseDirectory">Base directory for JSON files. Defaults to LocalAppData/QuickDock.</param>
    public JsonSettingsRepository(string? baseDirectory = null)
    {
        _baseDirectory = baseDirectory 
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuickDock");
        
        // Created up front so the folder exists even before the first save.
        if (!Directory.Exists(_baseDirectory))
            Directory.CreateDirectory(_baseDirectory);

        // Case-insensitive names and string enums let differently cased or hand-edited files still
        // bind; null properties are left out of written files.
        _jsonOptions = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            Converters = { new JsonStringEnumConverter() }
        };
    }

    /// <summary>
    /// Base directory where configuration files are stored.
    /// </summary>
    public string BaseDirectory => _baseDirectory;

    /// <summary>
    /// JSON serializer options used for all operations.
    /// </summary>
    public JsonSerializerOptions SerializerOptions => _jsonOptions;

    #region Generic Operations

    /// <summary>
    /// Reads JSON data from a file asynchronously with backup fallback support.
    /// </summary>
    public async Task<T?> ReadJsonAsync<T>(string fileName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var primaryPath = Path.Combine(_baseDirectory, fileName);
        var result = await TryReadFileAsync<T>(primaryPath, cancellationToken).ConfigureAwait(false);
        // A primary file that is missing, unreadable or holds JSON null falls back to the .bak
        // copy kept by AtomicFileWriter.
        if (result is not null) return result;

        var backupPath = primaryPath + BackupSuffix;
        return await TryReadFileAsync<T>(backupPath, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves JSON data to a file asynchronously with atomic write.
    /// </summary>
    public async Task SaveJsonAsync<T>(string fileName, T data, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        ArgumentNullException.ThrowIfNull(data);
        
        var filePath = Path.Combine(_baseDirectory, fileName);
        string json = JsonSerializer.Serialize(data, _jsonOptions);
        
        await AtomicFileWriter.WriteAtomicAsync(filePath, json, cancellationToken).ConfigureAwait(false);
    }
    
    /// <summary>
    /// Checks if a file exists in the configuration directory.
    /// </summary>
    public Task<bool> ExistsAsync(string fileName, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var filePath = Path.Combine(_baseDirectory, fileName);
        // Checks only the primary file, not its .bak copy.
        return Task.FromResult(File.Exists(filePath));
    }

    #endregion

    #region ISettingsRepository - Settings

    /// <summary>
    /// Loads dock configuration settings with default fallback.
    /// </summary>
    public async Task<DockConfiguration> LoadSettingsAsync(CancellationToken cancellationToken = default)
    {
        var configuration = await ReadJsonAsync<DockConfiguration>("settings.json", cancellationToken).ConfigureAwait(false);
        // Defaults are used when both settings.json and its backup are missing or unreadable.
        return configuration ?? new DockConfiguration();
    }

    /// <summary>
    /// Saves dock configuration settings.
    /// </summary>
    public async Task SaveSettingsAsync(DockConfiguration configuration, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        await SaveJsonAsync("settings.json", configuration, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compatibility alias for <see cref="LoadSettingsAsync"/>.
    /// </summary>
    public Task<DockConfiguration> LoadConfigurationAsync(CancellationToken cancellationToken = default)
    {
        return LoadSettingsAsync(cancellationToken);
    }

    /// <summary>
    /// Compatibility alias for <see cref="SaveSettingsAsync"/>.
    /// </summary>
    public Task SaveConfigurationAsync(DockConfiguration configuration, CancellationToken cancellationToken = default)
    {
        return SaveSettingsAsync(configuration, cancellationToken);
    }

    #endregion

    #region ISettingsRepository - Shortcuts

    /// <summary>
    /// Reads the original shortcuts document shape (`shortcuts` + `groups`), including legacy support.
    /// </summary>
    public Task<ShortcutsSnapshot?> ReadShortcutsSnapshotAsync(CancellationToken cancellationToken = default)
    {
        return ReadPrimaryThenBackupAsync(ShortcutsFileName, ReadShortcutsFromAsync, cancellationToken);
    }

    /// <summary>
    /// Loads shortcuts list with legacy fallback support.
    /// </summary>
    public async Task<IReadOnlyList<ShortcutItem>> LoadShortcutsAsync(CancellationToken cancellationToken = default)
    {
        var snapshot = await ReadShortcutsSnapshotAsync(cancellationToken).ConfigureAwait(false);

        // An empty list is returned when neither the file nor its backup yields data.
        return snapshot?.Shortcuts ?? [];
    }
    
    /// <summary>
    /// Saves shortcuts list (preserves existing groups when saving through the legacy shortcut API).
    /// </summary>
    public async Task SaveShortcutsAsync(IEnumerable<ShortcutItem> shortcuts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        
        var snapshot = await ReadShortcutsSnapshotAsync(cancellationToken).ConfigureAwait(false);
        List<ShortcutGroup>? groupsToSave = snapshot?.Groups;

        // Groups come from the combined document. Only when it has none (legacy array or missing
        // section) are they taken from groups.json, and the result is then written into
        // shortcuts.json.
        if (groupsToSave is null)
            groupsToSave = await ReadJsonAsync<List<ShortcutGroup>>(GroupsFileName, cancellationToken).ConfigureAwait(false);
        
        await SaveShortcutsDocumentAsync(shortcuts, groupsToSave ?? [], cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Saves the original shortcuts document shape with shortcuts and groups together.
    /// </summary>
    public async Task SaveShortcutsDocumentAsync(
        IEnumerable<ShortcutItem> shortcuts,
        IEnumerable<ShortcutGroup> groups,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(shortcuts);
        ArgumentNullException.ThrowIfNull(groups);

        // Version is always written as 1; shortcuts and groups go into the same file.
        var payload = new ShortcutsDocument
        {
            Version = 1,
            Shortcuts = shortcuts.ToList(),
            Groups = groups.ToList()
        };

        await SaveJsonAsync(ShortcutsFileName, payload, cancellationToken).ConfigureAwait(false);
    }


    /// <summary>
    /// Loads shortcut groups with legacy fallback from the combined shortcuts document.
    /// </summary>
    public async Task<IReadOnlyList<ShortcutGroup>> LoadGroupsAsync(CancellationToken cancellationToken = default)
    {
        var groups = await ReadJsonAsync<List<ShortcutGroup>>(GroupsFileName, cancellationToken).ConfigureAwait(false);
        if (groups is not null)
            return groups;

        var legacyDocument = await ReadJsonAsync<ShortcutsDocument>(ShortcutsFileName, cancellationToken).ConfigureAwait(false);
        // A groups.json holding an empty list is returned as is. The combined document is used
        // only when groups.json and its backup are missing or unreadable, and only if its group
        // list is non-empty.
        if (legacyDocument?.Groups is { Count: > 0 })
            return legacyDocument.Groups;

        return Array.Empty<ShortcutGroup>();
    }
    
    /// <summary>
    /// Saves shortcut groups.
    /// </summary>
    public async Task SaveGroupsAsync(IEnumerable<ShortcutGroup> groups, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(groups);
        var list = groups.ToList();
        await SaveJsonAsync(GroupsFileName, list, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compatibility alias for <see cref="LoadGroupsAsync"/>.
    /// </summary>
    public Task<IReadOnlyList<ShortcutGroup>> LoadShortcutGroupsAsync(CancellationToken cancellationToken = default)
    {
        return LoadGroupsAsync(cancellationToken);
    }

    /// <summary>
    /// Compatibility alias for <see cref="SaveGroupsAsync"/>.
    /// </summary>
    public Task SaveShortcutGroupsAsync(IEnumerable<ShortcutGroup> groups, CancellationToken cancellationToken = default)
    {
        return SaveGroupsAsync(groups, cancellationToken);
    }

    #endregion

    #region ISettingsRepository - Favorite Folders

    /// <summary>
    /// Loads favorite folders configuration with legacy document support.
    /// </summary>
    public async Task<IReadOnlyList<FavoriteFolderItem>> LoadFoldersAsync(CancellationToken cancellationToken = default)
    {
        var result = await ReadPrimaryThenBackupAsync(FoldersFileName, ReadFoldersFromAsync, cancellationToken).ConfigureAwait(false);
        return result ?? [];
    }
    
    /// <summary>
    /// Saves favorite folders configuration while preserving the default folder and group sections in the document shape.
    /// </summary>
    public async Task SaveFoldersAsync(IEnumerable<FavoriteFolderItem> folders, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(folders);
        
        // DefaultFolderPath and Groups are carried over from the current file or its backup. A
        // legacy array file yields null for both, which WhenWritingNull omits, so the first save
        // rewrites it in document shape.
        var existingDocument = await ReadJsonAsync<FoldersDocument>(FoldersFileName, cancellationToken).ConfigureAwait(false);
        var payload = new FoldersDocument
        {
            Version = 1,
            DefaultFolderPath = existingDocument?.DefaultFolderPath,
            FavoriteFolders = folders.ToList(),
            Groups = existingDocument?.Groups
        };

        await SaveJsonAsync(FoldersFileName, payload, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Compatibility alias for <see cref="LoadFoldersAsync"/>.
    /// </summary>
    public Task<IReadOnlyList<FavoriteFolderItem>> LoadFavoriteFoldersAsync(CancellationToken cancellationToken = default)
    {
        return LoadFoldersAsync(cancellationToken);
    }

    /// <summary>
    /// Compatibility alias for <see cref="SaveFoldersAsync"/>.
    /// </summary>
    public Task SaveFavoriteFoldersAsync(IEnumerable<FavoriteFolderItem> folders, CancellationToken cancellationToken = default)
    {
        return SaveFoldersAsync(folders, cancellationToken);
    }
    
    #endregion

    #region Private Methods

    /// <summary>
    /// Reads JSON content from a file; returns default when the file is missing or cannot be read.
    /// </summary>
    private async Task<T?> TryReadFileAsync<T>(string path, CancellationToken cancellationToken)
    {
        try
        {
            if (!File.Exists(path)) return default;
            
            await using var stream = File.OpenRead(path);
            return await JsonSerializer.DeserializeAsync<T>(stream, _jsonOptions, cancellationToken)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so it is not mistaken for an unreadable file and does not
            // trigger a read of the backup.
            throw;
        }
        catch
        {
            // Any I/O or JSON error counts as "no data", which lets callers fall back to the .bak
            // file or to the legacy shape.
            return default;
        }
    }

    private async Task<TResult?> ReadPrimaryThenBackupAsync<TResult>(
        string fileName,
        Func<string, CancellationToken, Task<TResult?>> readFrom,
        CancellationToken cancellationToken)
        where TResult : class
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);

        var primaryPath = Path.Combine(_baseDirectory, fileName);
        var result = await readFrom(primaryPath, cancellationToken).ConfigureAwait(false);
        if (result is not null) return result;

        var backupPath = primaryPath + BackupSuffix;
        return await readFrom(backupPath, cancellationToken).ConfigureAwait(false);
    }

    private async Task<ShortcutsSnapshot?> ReadShortcutsFromAsync(string path, CancellationToken cancellationToken)
    {
        var document = await TryReadFileAsync<ShortcutsDocument>(path, cancellationToken).ConfigureAwait(false);
        if (document is not null)
        {
            return new ShortcutsSnapshot(
                document.Shortcuts ?? [],
                document.Groups);
        }

        // A legacy file is a bare JSON array, which fails to bind as a document and reaches this
        // second read, so such a file is parsed twice. Groups stay null here so callers can tell a
        // legacy file from a document with an empty group list.
        var legacyShortcuts = await TryReadFileAsync<List<ShortcutItem>>(path, cancellationToken).ConfigureAwait(false);
        return legacyShortcuts is null ? null : new ShortcutsSnapshot(legacyShortcuts, null);
    }

    private async Task<List<FavoriteFolderItem>?> ReadFoldersFromAsync(string path, CancellationToken cancellationToken)
    {
        var document = await TryReadFileAsync<FoldersDocument>(path, cancellationToken).ConfigureAwait(false);
        if (document is not null)
            return document.FavoriteFolders ?? [];

        return await TryReadFileAsync<List<FavoriteFolderItem>>(path, cancellationToken).ConfigureAwait(false);
    }

    #endregion

    #region Document Models


    /// <summary>
    /// Document shape for shortcuts.json.
    /// </summary>
    private sealed record ShortcutsDocument
    {
        /// <summary>
        /// Defaults to 1 when a file has no version property.
        /// </summary>
        public int Version { get; init; } = 1;
        public List<ShortcutItem>? Shortcuts { get; init; }
        public List<ShortcutGroup>? Groups { get; init; }
    }

    /// <summary>
    /// Document shape for folders.json.
    /// </summary>
    private sealed record FoldersDocument
    {
        public int Version { get; init; } = 1;
        public string? DefaultFolderPath { get; init; }
        public List<FavoriteFolderItem>? FavoriteFolders { get; init; }
        public List<FolderGroup>? Groups { get; init; }
    }
    
    #endregion
}
