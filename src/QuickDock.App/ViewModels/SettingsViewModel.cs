/*
 * Backs the settings dialog. InitializeAsync copies the stored configuration into observable
 * properties, then loads the shortcut and favorite-folder lists. SaveAsync and ApplyAsync rebuild
 * a configuration from those properties and persist it. The difference is that SaveAsync also
 * raises RequestClose. Shortcut and folder edits go to their services right away, and each reorder
 * sends the full list of ids in the new order. A captured hotkey is normalized and checked by
 * HotkeyParser before it replaces the current combination. User feedback goes through SetStatus.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Services;

namespace QuickDock.App.ViewModels;

/// <summary>
/// Settings dialog ViewModel: shortcuts, general options and appearance.
/// </summary>
public partial class SettingsViewModel : FolderOrganizationViewModelBase
{
    /// <summary>
    /// These strings are stored as-is in EdgeDockPosition and written back to
    /// General.EdgeDockPosition on save.
    /// </summary>
    public IReadOnlyList<string> AvailableEdgePositions { get; } = new[] { "Right", "Left" };

    private readonly ISettingsService _settingsService;
    private readonly IShortcutService _shortcutService;
    private readonly IIconExtractionService _iconExtractor;
    private readonly IShortcutLauncher _launcher;
    /// <summary>
    /// Optional. When it is null, adding, deleting and setting a default folder return without
    /// doing anything. Folder moves still reorder the in-memory list, but the order is not sent
    /// anywhere.
    /// </summary>
    private readonly IFolderMenuService? _folderService;
    /// <summary>
    /// Optional. When it is null, a picked .lnk or .url file is stored as a direct target path,
    /// with no resolution.
    /// </summary>
    private readonly IShortcutResolver? _shortcutResolver;

    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private bool _alwaysOnTop;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _autoHide;

    [ObservableProperty]
    private bool _minimizeToTray;

    [ObservableProperty]
    private bool _closeToTray;

    /// <summary>
    /// This default and the other field initializers only hold until InitializeAsync overwrites
    /// them from the loaded configuration.
    /// </summary>
    [ObservableProperty]
    private bool _collapseToEdge = true;

    [ObservableProperty]
    private string _edgeDockPosition = "Right";

    [ObservableProperty]
    private bool _autoExpandOnHover;

    [ObservableProperty]
    private DockTheme _theme;

    [ObservableProperty]
    private BackgroundStyle _backgroundStyle;

    [ObservableProperty]
    private double _opacity;

    [ObservableProperty]
    private IconSizeOption _iconSize;

    [ObservableProperty]
    private double _iconSpacing;

    [ObservableProperty]
    private double _cornerRadius;

    [ObservableProperty]
    private string _accentColorHex = "#0078D4";

    /// <summary>
    /// Target of the delete and move-up/down shortcut commands. A null value turns those commands
    /// into no-ops.
    /// </summary>
    [ObservableProperty]
    private ShortcutItemViewModel? _selectedShortcut;

    /// <summary>
    /// Target of the folder commands. Every non-null value is also recorded in
    /// _lastSelectedFolderId by OnSelectedFolderChanged.
    /// </summary>
    [ObservableProperty]
    private FavoriteFolderItemViewModel? _selectedFolder;

    [ObservableProperty]
    private int _selectedTabIndex;

    [ObservableProperty]
    private string _statusMessage = string.Empty;

    [ObservableProperty]
    private bool _statusIsError;

    /// <summary>
    /// Besides being saved, this flag is passed into HotkeyParser.TryParse when a captured
    /// combination is validated.
    /// </summary>
    [ObservableProperty]
    private bool _hotkeyIsEnabled = true;

    /// <summary>
    /// Modificadores armazenados em formato canônico ("Control", "Alt", "Shift", "Win") para enviar ao SettingsService.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HotkeyDisplayText))]
    [NotifyPropertyChangedFor(nameof(HotkeyCaptureText))]
    private List<string> _hotkeyModifiers = new(DefaultHotkeyModifiers);

    /// <summary>
    /// Tecla alvo (ex.: "Space", "Q", "F1"). Coincide com o nome do enum System.Windows.Input.Key.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HotkeyDisplayText))]
    [NotifyPropertyChangedFor(nameof(HotkeyCaptureText))]
    private string _hotkeyKey = DefaultHotkeyKey;

    /// <summary>
    /// Mensagem de validação exibida quando a combinação aplicada é inválida. Vazio quando válido.
    /// </summary>
    [ObservableProperty]
    private string? _hotkeyValidationError;

    /// <summary>
    /// True enquanto o modo de captura de combinação está ativo.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HotkeyCaptureText))]
    private bool _isCapturingHotkey;

    /// <summary>
    /// Must stay a compile-time constant because FormatHotkey uses it as a switch pattern.
    /// </summary>
    private const string DefaultHotkeyKey = "Space";

    /// <summary>
    /// Never handed out directly. Callers copy it into a new List, so edits to HotkeyModifiers
    /// cannot change these defaults.
    /// </summary>
    private static readonly string[] DefaultHotkeyModifiers = new[] { "Control", "Alt" };

    /// <summary>
    /// Fixes the order of known modifiers in NormalizeModifiers, so equal combinations always
    /// produce the same list and text.
    /// </summary>
    private static readonly string[] CanonicalModifierOrder = new[] { "Control", "Alt", "Shift", "Win" };

    /// <summary>
    /// Computed once at construction. Control becomes "Ctrl", Alt stays, and Space becomes
    /// "Espaço", giving "Ctrl + Alt + Espaço".
    /// </summary>
    public string DefaultHotkeyDisplayText { get; } = FormatHotkey(DefaultHotkeyModifiers, DefaultHotkeyKey);

    /// <summary>
    /// Texto pronto para a UI: "Ctrl + Alt + Espaço". Atualiza em tempo real quando
    /// HotkeyModifiers ou HotkeyKey mudam.
    /// </summary>
    public string HotkeyDisplayText => FormatHotkey(HotkeyModifiers, HotkeyKey);

    /// <summary>
    /// Texto exibido no botão "Capturar": mostra a combinação corrente ou instrução
    /// quando dentro do modo captura.
    /// </summary>
    public string HotkeyCaptureText => IsCapturingHotkey ? "Pressione a combinação..." : HotkeyDisplayText;

    /// <summary>
    /// Enum.GetValues returns every declared value in declaration order, which is the order the
    /// pickers show.
    /// </summary>
    public IReadOnlyList<DockTheme> AvailableThemes { get; } = Enum.GetValues<DockTheme>();
    public IReadOnlyList<BackgroundStyle> AvailableBackgroundStyles { get; } = Enum.GetValues<BackgroundStyle>();
    public IReadOnlyList<IconSizeOption> AvailableIconSizes { get; } = Enum.GetValues<IconSizeOption>();

    /// <summary>
    /// The order of this collection is the persisted shortcut order, because SaveOrderAsync sends
    /// the ids exactly as they appear here.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> Shortcuts { get; } = new();

    /// <summary>
    /// Raised only by a successful SaveAsync; ApplyAsync persists but leaves the dialog open.
    /// </summary>
    public event Action? RequestClose;

    /// <summary>
    /// Every status line in the dialog goes through here. A call without isError also clears a
    /// previous error flag.
    /// </summary>
    public void SetStatus(string message, bool isError = false)
    {
        StatusMessage = message;
        StatusIsError = isError;
    }

    /// <summary>
    /// The four required services throw ArgumentNullException when null. The folder service is also
    /// handed to the base class, which owns FavoriteFolders.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settingsService,
        IShortcutService shortcutService,
        IIconExtractionService iconExtractor,
        IShortcutLauncher launcher,
        IFolderMenuService? folderService = null,
        IShortcutResolver? shortcutResolver = null)
        : base(folderService)
    {
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _shortcutService = shortcutService ?? throw new ArgumentNullException(nameof(shortcutService));
        _iconExtractor = iconExtractor ?? throw new ArgumentNullException(nameof(iconExtractor));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _folderService = folderService;
        _shortcutResolver = shortcutResolver;
    }

    /// <summary>
    /// Must run before the dialog saves anything. BuildUpdatedConfiguration writes whatever the
    /// properties hold, so skipping it would persist the field defaults.
    /// </summary>
    public async Task InitializeAsync()
    {
        var config = await _settingsService.LoadConfigurationAsync();
        IsLocked = config.General.IsLocked;
        AlwaysOnTop = config.General.AlwaysOnTop;
        StartWithWindows = config.General.StartWithWindows;
        AutoHide = config.General.AutoHide;
        MinimizeToTray = config.General.MinimizeToTray;
        CloseToTray = config.General.CloseToTray;
        CollapseToEdge = config.General.CollapseToEdge;
        EdgeDockPosition = config.General.EdgeDockPosition;
        AutoExpandOnHover = config.General.AutoExpandOnHover;

        Theme = config.Appearance.Theme;
        BackgroundStyle = config.Appearance.BackgroundStyle;
        Opacity = config.Appearance.Opacity;
        IconSize = config.Appearance.IconSize;
        IconSpacing = config.Appearance.IconSpacing;
        CornerRadius = config.Appearance.CornerRadius;
        AccentColorHex = config.Appearance.AccentColorHex;

        // Hotkey: defensive null-safe load. Configs without the section fall back to defaults.
        var hotkey = config.Hotkey ?? new HotkeySettings();
        HotkeyIsEnabled = hotkey.IsEnabled;
        // NormalizeModifiers accepts a null list. The new list reference makes the property raise
        // change notifications for both hotkey texts.
        HotkeyModifiers = NormalizeModifiers(hotkey.Modifiers);
        // A blank stored key falls back to "Space", and any other key is only trimmed. Loading
        // never validates the key, so the validation error is simply cleared.
        HotkeyKey = string.IsNullOrWhiteSpace(hotkey.Key) ? DefaultHotkeyKey : hotkey.Key.Trim();
        HotkeyValidationError = null;

        // Shortcuts load first, then folders, one after the other.
        await LoadShortcutsAsync();
        await LoadFavoriteFoldersAsync();
    }

    /// <summary>
    /// Rebuilds every wrapper from the service. The old SelectedShortcut instance is no longer in
    /// the collection afterwards.
    /// </summary>
    public async Task LoadShortcutsAsync()
    {
        var shortcuts = await _shortcutService.GetShortcutsAsync();
        Shortcuts.Clear();
        foreach (var s in shortcuts)
        {
            var vm = new ShortcutItemViewModel(s, _launcher, _iconExtractor);
            Shortcuts.Add(vm);
        }
    }

    /// <summary>
    /// Starts from the service's current configuration with non-destructive with-copies, so any
    /// settings this dialog does not edit keep their present values. The Hotkey section is replaced
    /// whole. Its modifier list is copied so later edits to HotkeyModifiers cannot change the saved
    /// object.
    /// </summary>
    private DockConfiguration BuildUpdatedConfiguration()
    {
        var cfg = _settingsService.CurrentConfiguration;
        return cfg with
        {
            General = cfg.General with
            {
                IsLocked = IsLocked,
                AlwaysOnTop = AlwaysOnTop,
                StartWithWindows = StartWithWindows,
                AutoHide = AutoHide,
                MinimizeToTray = MinimizeToTray,
                CloseToTray = CloseToTray,
                CollapseToEdge = CollapseToEdge,
                EdgeDockPosition = EdgeDockPosition,
                AutoExpandOnHover = AutoExpandOnHover
            },
            Appearance = cfg.Appearance with
            {
                Theme = Theme,
                BackgroundStyle = BackgroundStyle,
                Opacity = Opacity,
                IconSize = IconSize,
                IconSpacing = IconSpacing,
                CornerRadius = CornerRadius,
                AccentColorHex = AccentColorHex
            },
            Hotkey = new HotkeySettings
            {
                IsEnabled = HotkeyIsEnabled,
                Modifiers = new List<string>(HotkeyModifiers),
                Key = HotkeyKey
            }
        };
    }

    /// <summary>
    /// Any exception from building or saving is caught and shown as an error status, and the dialog
    /// then stays open.
    /// </summary>
    [RelayCommand]
    public async Task SaveAsync()
    {
        try
        {
            var updatedConfig = BuildUpdatedConfiguration();
            await _settingsService.SaveConfigurationAsync(updatedConfig);
            SetStatus("Configurações salvas com sucesso!");
            RequestClose?.Invoke();
        }
        catch (Exception ex)
        {
            SetStatus($"Erro ao salvar: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Same persistence path as SaveAsync, but it never raises RequestClose.
    /// </summary>
    [RelayCommand]
    public async Task ApplyAsync()
    {
        try
        {
            var updatedConfig = BuildUpdatedConfiguration();
            await _settingsService.SaveConfigurationAsync(updatedConfig);
            SetStatus("Alterações aplicadas!");
        }
        catch (Exception ex)
        {
            SetStatus($"Erro ao aplicar: {ex.Message}", isError: true);
        }
    }

    /// <summary>
    /// Entra no modo de captura de combinação.
    /// </summary>
    public void BeginHotkeyCapture()
    {
        // This only switches the capture button text; the combination itself is unchanged until
        // ApplyHotkey succeeds.
        IsCapturingHotkey = true;
    }

    public void EndHotkeyCapture()
    {
        // Leaves the combination unchanged, so cancelling a capture keeps the previous hotkey.
        IsCapturingHotkey = false;
    }

    /// <summary>
    /// Applies a captured combination after validating it; invalid combinations only
    /// set <see cref="HotkeyValidationError"/>.
    /// </summary>
    [RelayCommand]
    public void ApplyHotkey(HotkeyCaptureRequest? request)
    {
        // A null request is ignored, so no error is shown and capture mode stays as it was.
        if (request == null)
            return;

        // Uses the same normalization as loading. For example, "ctrl" and " LWin " become
        // ["Control", "Win"]; the key is only trimmed.
        var modifiers = NormalizeModifiers(request.Modifiers);
        var key = (request.Key ?? string.Empty).Trim();

        // Validate against the same allow-list the hotkey service uses.
        if (!HotkeyParser.TryParse(
                new HotkeySettings { IsEnabled = HotkeyIsEnabled, Modifiers = modifiers, Key = key },
                out _,
                out _,
                out var error))
        {
            // On failure the previous combination stays and capture mode remains active. A fixed
            // message is used when the parser returns no text.
            HotkeyValidationError = error ?? "Combinação inválida.";
            return;
        }

        // Only reached after validation passes. Setting both properties refreshes
        // HotkeyDisplayText and HotkeyCaptureText, and ending capture switches the button back to
        // the combination.
        HotkeyModifiers = modifiers;
        HotkeyKey = key;
        HotkeyValidationError = null;
        IsCapturingHotkey = false;
    }

    [RelayCommand]
    public void RestoreDefaultHotkey()
    {
        // A fresh copy of the defaults, so the static array is never shared with the editable
        // property.
        HotkeyModifiers = new List<string>(DefaultHotkeyModifiers);
        HotkeyKey = DefaultHotkeyKey;
        HotkeyValidationError = null;
        IsCapturingHotkey = false;
    }

    /// <summary>
    /// Canonicaliza aliases de modificadores (ex.: "Ctrl", "LWin") para o formato canônico.
    /// </summary>
    private static List<string> NormalizeModifiers(IEnumerable<string> raw)
    {
        // The ordinal set removes duplicates after aliasing. For example, ["Ctrl", "Control"]
        // yields a single "Control".
        var set = new HashSet<string>(StringComparer.Ordinal);
        foreach (var m in raw ?? Enumerable.Empty<string>())
        {
            // Matching is trimmed and case-insensitive. A null entry falls to default and adds an
            // empty string. Unrecognized names are kept with their original, untrimmed spelling,
            // e.g. "Hyper".
            switch (m?.Trim().ToUpperInvariant())
            {
                case "CONTROL":
                case "CTRL":
                    set.Add("Control");
                    break;
                case "ALT":
                    set.Add("Alt");
                    break;
                case "SHIFT":
                    set.Add("Shift");
                    break;
                case "WINDOWS":
                case "LWIN":
                case "RWIN":
                case "WIN":
                    set.Add("Win");
                    break;
                default:
                    set.Add(m ?? string.Empty);
                    break;
            }
        }

        // Retorna na ordem canônica (Ctrl, Alt, Shift, Win) para a string final ser estável.
        var ordered = new List<string>();
        // Known modifiers come first in canonical order, so {"Win", "Control"} returns ["Control",
        // "Win"]. Any other entries follow in the set's enumeration order.
        ordered.AddRange(CanonicalModifierOrder.Where(set.Contains));
        ordered.AddRange(set.Where(m => !CanonicalModifierOrder.Contains(m)));
        return ordered;
    }

    /// <summary>
    /// Formato visual amigável: "Ctrl + Alt + Espaço". Tradução mínima de nomes ingleses
    /// para o usuário PT-BR.
    /// </summary>
    private static string FormatHotkey(IEnumerable<string> modifiers, string key)
    {
        // Only "Control" gets a shorter display name; every other modifier is shown as stored.
        var displayMods = modifiers.Select(m => m == "Control" ? "Ctrl" : m).ToList();
        // "Space" shows as "Espaço". A two-character key of 'D' plus a digit, the WPF Key name for
        // top-row digits, shows as the digit alone. For example, ["Control", "Shift"] with "D5"
        // gives "Ctrl + Shift + 5", while "F1" or "DA" are shown unchanged.
        displayMods.Add(key switch
        {
            DefaultHotkeyKey => "Espaço",
            { Length: 2 } when key[0] == 'D' && char.IsAsciiDigit(key[1]) => key[1].ToString(),
            _ => key
        });
        return string.Join(" + ", displayMods);
    }

    [RelayCommand]
    public async Task AddShortcutAsync()
    {
        // A modal picker. The second filter entry also lets .url files and any other file be
        // chosen.
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Selecionar Aplicativo ou Arquivo",
            Filter = "Executáveis e Atalhos (*.exe;*.lnk;*.bat;*.cmd)|*.exe;*.lnk;*.bat;*.cmd|Todos os Arquivos (*.*)|*.*",
            Multiselect = false
        };

        // Cancelling the dialog, or an empty file name, adds nothing and leaves the status
        // untouched.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FileName))
        {
            var selectedPath = dialog.FileName;
            // The title is the file name without its extension, e.g. "C:\Tools\app.lnk" becomes
            // "app".
            var defaultTitle = Path.GetFileNameWithoutExtension(selectedPath);
            
            // Smart resolver integration for .lnk and .url files
            if (_shortcutResolver != null && 
                (selectedPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) || 
                 selectedPath.EndsWith(".url", StringComparison.OrdinalIgnoreCase)))
            {
                // Resolution is attempted only when a resolver is present and the file ends in
                // .lnk or .url, compared case-insensitively.
                var resolved = _shortcutResolver.Resolve(selectedPath);
                // A null result or a blank target falls through to the direct-path branch below.
                if (resolved != null && !string.IsNullOrWhiteSpace(resolved.TargetPath))
                {
                    // An empty working directory is replaced by the target's own folder. Directory
                    // targets become Folder entries. Order equals the current count, so the new
                    // shortcut goes at the end.
                    var newShortcut = new ShortcutItem
                    {
                        Id = Guid.NewGuid(),
                        Title = defaultTitle,
                        TargetPath = resolved.TargetPath,
                        Arguments = resolved.Arguments ?? string.Empty,
                        WorkingDirectory = !string.IsNullOrWhiteSpace(resolved.WorkingDirectory) 
                            ? resolved.WorkingDirectory 
                            : Path.GetDirectoryName(resolved.TargetPath) ?? string.Empty,
                        IconPath = resolved.IconPath,
                        CustomIconIndex = resolved.IconIndex,
                        Type = resolved.IsDirectory ? ShortcutType.Folder : ShortcutType.Executable,
                        Order = Shortcuts.Count,
                        DateAddedUtc = DateTime.UtcNow
                    };

                    // The item the service returns is what gets wrapped, so any values the service
                    // assigns show up in the list.
                    var added = await _shortcutService.AddShortcutAsync(newShortcut);
                    var vm = new ShortcutItemViewModel(added, _launcher, _iconExtractor);
                    Shortcuts.Add(vm);
                    SelectedShortcut = vm;
                    SetStatus($"Atalho '{defaultTitle}' adicionado e resolvido com sucesso!");
                    return;
                }
            }

            // Standard fallback (direct .exe, .bat, or failed resolve)
            var shortcut = new ShortcutItem
            {
                Id = Guid.NewGuid(),
                Title = defaultTitle,
                TargetPath = selectedPath,
                WorkingDirectory = Path.GetDirectoryName(selectedPath) ?? string.Empty,
                Type = ShortcutType.Executable,
                Order = Shortcuts.Count,
                DateAddedUtc = DateTime.UtcNow
            };

            // Fallback entries always point at the selected file itself, including a .lnk or .url
            // whose resolution failed, and are always typed Executable.
            var addedDirect = await _shortcutService.AddShortcutAsync(shortcut);
            var vmDirect = new ShortcutItemViewModel(addedDirect, _launcher, _iconExtractor);
            Shortcuts.Add(vmDirect);
            SelectedShortcut = vmDirect;
            SetStatus($"Atalho '{defaultTitle}' adicionado!");
        }
    }

    [RelayCommand]
    public async Task DeleteShortcutAsync()
    {
        // The shortcut leaves the list only if the service reports success. Selection then moves
        // to the first remaining item, or null when the list is empty. A failed delete shows no
        // status.
        if (SelectedShortcut == null) return;

        var toRemove = SelectedShortcut;
        var success = await _shortcutService.DeleteShortcutAsync(toRemove.Id);
        if (success)
        {
            Shortcuts.Remove(toRemove);
            SelectedShortcut = Shortcuts.FirstOrDefault();
            SetStatus($"Atalho '{toRemove.Title}' removido.");
        }
    }

    [RelayCommand]
    public async Task MoveUpAsync()
    {
        if (SelectedShortcut == null) return;
        var idx = Shortcuts.IndexOf(SelectedShortcut);
        // Covers both the first position and an item not found (-1).
        if (idx <= 0) return;

        // The collection is moved first and the whole order is persisted afterwards.
        Shortcuts.Move(idx, idx - 1);
        await SaveOrderAsync();
    }

    [RelayCommand]
    public async Task MoveDownAsync()
    {
        if (SelectedShortcut == null) return;
        var idx = Shortcuts.IndexOf(SelectedShortcut);
        // Stops for an item not found and for the last position.
        if (idx < 0 || idx >= Shortcuts.Count - 1) return;

        Shortcuts.Move(idx, idx + 1);
        await SaveOrderAsync();
    }

    public async Task ReorderShortcutsAsync(int oldIndex, int newIndex)
    {
        // Out-of-range or identical indices return without moving or saving anything.
        if (oldIndex < 0 || oldIndex >= Shortcuts.Count || newIndex < 0 || newIndex >= Shortcuts.Count || oldIndex == newIndex)
            return;

        Shortcuts.Move(oldIndex, newIndex);
        await SaveOrderAsync();
    }

    private async Task SaveOrderAsync()
    {
        // Sends every id in display order. For example, [A, B, C] with C moved up sends [A, C, B].
        var orderedIds = Shortcuts.Select(s => s.Id).ToList();
        await _shortcutService.ReorderShortcutsAsync(orderedIds);
    }

    /// <summary>
    /// Loads the favorite folders from the service, mapping them to ViewModels.
    /// </summary>
    public Task LoadFavoriteFoldersAsync() => ReloadFoldersAsync();

    /// <inheritdoc />
    protected override void ReportStatus(string message) =>
        SetStatus(message ?? string.Empty, isError: !string.IsNullOrEmpty(message));

    // FavoriteFolders.Clear() na recarga faz a ListBox gravar null em SelectedFolder antes de OnFoldersReloaded.
    private Guid? _lastSelectedFolderId;

    partial void OnSelectedFolderChanged(FavoriteFolderItemViewModel? value)
    {
        // Null assignments are ignored, so the last real selection survives while the list is
        // cleared during a reload.
        if (value is not null) _lastSelectedFolderId = value.Id;
    }

    /// <inheritdoc />
    protected override void OnFoldersReloaded()
    {
        // Preserve current folder selection if possible after reload
        var previousId = SelectedFolder?.Id ?? _lastSelectedFolderId;
        // Prefers the folder with the same id. If it is gone it falls back to the first folder,
        // and to null when the list is empty.
        SelectedFolder = FavoriteFolders.FirstOrDefault(f => f.Id == previousId) ?? FavoriteFolders.FirstOrDefault();
    }

    [RelayCommand]
    public async Task AddFavoriteFolderAsync()
    {
        // Without a folder service the command does nothing, not even open the picker.
        if (_folderService == null) return;

        var dialog = new Microsoft.Win32.OpenFolderDialog
        {
            Title = "Selecionar Pasta para Favoritar",
            Multiselect = false
        };

        // Cancelling the dialog, or a blank folder name, adds nothing.
        if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            var selectedPath = dialog.FolderName;

            // Dedup against existing favorites.
            var normTarget = Path.GetFullPath(selectedPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Duplicates are found by comparing full paths with trailing separators removed,
            // ignoring case. For example, "C:\Docs\" matches a stored "c:\docs".
            if (FavoriteFolders.Any(f =>
            {
                // Path.GetFullPath can throw on a malformed stored path. In that case the raw
                // stored path, with trailing slashes trimmed, is compared instead.
                try
                {
                    return string.Equals(
                        Path.GetFullPath(f.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        normTarget,
                        StringComparison.OrdinalIgnoreCase);
                }
                catch
                {
                    return string.Equals(
                        f.Path.TrimEnd('\\', '/'),
                        normTarget,
                        StringComparison.OrdinalIgnoreCase);
                }
            }))
            {
                // A duplicate only produces an error status; nothing is added.
                SetStatus("Esta pasta já está adicionada aos favoritos.", isError: true);
                return;
            }

            // The display name is the last path segment. If that is blank, as for a drive root
            // like "C:\", the full selected path becomes the name.
            var name = Path.GetFileName(normTarget);
            if (string.IsNullOrWhiteSpace(name))
            {
                name = selectedPath;
            }

            // The path is passed exactly as picked, not the normalized form. The list is then
            // rebuilt by a full reload rather than by inserting locally.
            await _folderService.AddFavoriteFolderAsync(selectedPath, name);

            await LoadFavoriteFoldersAsync();
            SetStatus($"Pasta '{name}' favoritada com sucesso!");
        }
    }

    [RelayCommand]
    public async Task MoveFolderUpAsync()
    {
        if (SelectedFolder == null) return;
        var idx = FavoriteFolders.IndexOf(SelectedFolder);
        // Covers both the first position and a folder not found (-1).
        if (idx <= 0) return;

        FavoriteFolders.Move(idx, idx - 1);
        await SaveFavoriteFoldersOrderAsync();
    }

    [RelayCommand]
    public async Task MoveFolderDownAsync()
    {
        if (SelectedFolder == null) return;
        var idx = FavoriteFolders.IndexOf(SelectedFolder);
        // Stops for a folder not found and for the last position.
        if (idx < 0 || idx >= FavoriteFolders.Count - 1) return;

        FavoriteFolders.Move(idx, idx + 1);
        await SaveFavoriteFoldersOrderAsync();
    }

    public async Task ReorderFavoriteFoldersAsync(int oldIndex, int newIndex)
    {
        // Out-of-range or identical indices return without moving or saving anything.
        if (oldIndex < 0 || oldIndex >= FavoriteFolders.Count || newIndex < 0 || newIndex >= FavoriteFolders.Count || oldIndex == newIndex)
            return;

        FavoriteFolders.Move(oldIndex, newIndex);
        await SaveFavoriteFoldersOrderAsync();
    }

    private async Task SaveFavoriteFoldersOrderAsync()
    {
        // Without a folder service the in-memory order changes, but nothing is saved.
        if (_folderService == null) return;
        var orderedIds = FavoriteFolders.Select(f => f.Id).ToList();
        await _folderService.ReorderFavoriteFoldersAsync(orderedIds);
    }

    [RelayCommand]
    public async Task RenameFavoriteFolderAsync(FavoriteFolderItemViewModel? item)
    {
        if (item == null) return;

        // The item applies its own EditName. Edit mode is closed whether or not the rename
        // succeeded.
        var ok = await item.RenameAsync(item.EditName);
        item.IsEditing = false;
        // Shows the new name on success. On failure it shows the item's own error, or a generic
        // message if the item has none.
        SetStatus(ok ? $"Pasta renomeada para '{item.Name}'." : item.RenameError ?? "Não foi possível renomear a pasta.", isError: !ok);
    }

    [RelayCommand]
    public async Task ResetFavoriteFolderNameAsync(FavoriteFolderItemViewModel? item)
    {
        if (item == null) return;

        // Derive a friendly default name and reuse the regular rename flow.
        item.EditName = FavoriteFolderItemViewModel.DeriveDefaultName(item.Path);
        // Puts the derived default name into EditName and reuses the normal rename path, so status
        // and edit-mode handling stay the same.
        await RenameFavoriteFolderAsync(item);
    }

    [RelayCommand]
    public async Task DeleteFavoriteFolderAsync()
    {
        if (_folderService == null || SelectedFolder == null) return;

        // The folder leaves the list only if the service reports success. Selection then moves to
        // the first remaining folder, or null. A failed removal shows no status.
        var toRemove = SelectedFolder;
        var success = await _folderService.RemoveFavoriteFolderAsync(toRemove.Id);
        if (success)
        {
            FavoriteFolders.Remove(toRemove);
            SelectedFolder = FavoriteFolders.FirstOrDefault();
            SetStatus($"Pasta '{toRemove.Name}' removida dos favoritos.");
        }
    }

    [RelayCommand]
    public async Task SetDefaultFavoriteFolderAsync()
    {
        if (_folderService == null || SelectedFolder == null) return;

        // After the default is stored, the folders are reloaded. The status message reads
        // SelectedFolder as it stands after that reload.
        await _folderService.SetDefaultFolderAsync(SelectedFolder.Id);
        await LoadFavoriteFoldersAsync();
        SetStatus($"Pasta '{SelectedFolder.Name}' definida como padrão.");
    }

    [RelayCommand]
    public void OpenSelectedFolder()
    {
        // Does nothing when no folder is selected.
        SelectedFolder?.Open();
    }
}
