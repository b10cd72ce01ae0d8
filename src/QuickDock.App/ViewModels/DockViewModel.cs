/*
 * View model for the whole dock. It holds window geometry, appearance, collapse and tray state,
 * and the shortcut, group and favorite-folder collections that the toolbar binds to. Configuration
 * comes in through ApplyConfiguration, both at InitializeAsync and on every SettingsUpdated event.
 * Changes go back out as `with` copies of CurrentConfiguration passed to SaveConfigurationAsync.
 * Shortcut data is reloaded under a one-slot semaphore, wrapped in item view models and spread by
 * RebuildShortcutLayout into groups, loose pills and the ordered DockEntries list. Window actions
 * are not done here; they are raised as Request* events for the view, and status text clears
 * itself after StatusAutoClearDelay unless a newer message replaces it.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Collections.ObjectModel;
using Microsoft.Win32;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuickDock.Core.Enums;
using QuickDock.Core.Events;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Theming;
using QuickDock.Core.Models;

namespace QuickDock.App.ViewModels;

/// <summary>
/// Dock ViewModel — manages overall dock state
/// </summary>
public partial class DockViewModel : FolderOrganizationViewModelBase
{
    private readonly IShortcutService _shortcutService;
    private readonly ISettingsService _settingsService;
    private readonly IShortcutLauncher _launcher;
    private readonly IIconExtractionService _iconExtractor;
    /// <summary>
    /// The services from here down are optional, and every shown use checks for null first. Without
    /// one, the matching feature is skipped: no tray, no hotkey, no IPC, no lnk resolution, and no
    /// folder changes or dialogs.
    /// </summary>
    private readonly IFolderMenuService? _folderService;
    private readonly ITrayService? _trayService;
    private readonly IShortcutResolver? _shortcutResolver;
    private readonly IHotkeyService? _hotkeyService;
    private readonly ISingleInstanceService? _singleInstanceService;
    private readonly IDialogService? _dialogService;
    /// <summary>
    /// Single-slot lock that serializes LoadShortcutsAsync. Reloads started by ShortcutsChanged
    /// events and by commands therefore cannot interleave their Clear/Add calls on the bound
    /// collections.
    /// </summary>
    private readonly SemaphoreSlim _shortcutLoadLock = new(1, 1);
    /// <summary>
    /// Signature of the hotkey last handed to ApplyHotkey. It starts as null, so the first
    /// configuration applied always registers or unregisters.
    /// </summary>
    private string? _appliedHotkeySignature;

    /// <summary>
    /// Quanto o dock espera antes de limpar uma mensagem de status sozinho.
    /// Mutavel para que testes possam usar um valor curto sem depender do
    /// default de 6 segundos.
    /// </summary>
    public TimeSpan StatusAutoClearDelay { get; set; } = TimeSpan.FromSeconds(6);

    /// <summary>
    /// Waits on the thread pool (ConfigureAwait(false)) and then clears the message, but only if
    /// the message is still the one this timer was started for. Example: "A" is set at t=0 and "B"
    /// at t=3; A's token is cancelled, so its delay throws and the method returns, and B is cleared
    /// at t=9 with the default 6 seconds.
    /// </summary>
    private async Task ClearStatusAfterDelayAsync(string message, SynchronizationContext? context, CancellationToken token)
    {
        try
        {
            await Task.Delay(StatusAutoClearDelay, token).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            // Cancellation means OnStatusMessageChanged saw a newer value (or null), so this timer
            // has nothing left to do.
            return;
        }

        if (context is not null)
        {
            // After ConfigureAwait(false) the code is on a pool thread. Posting to the captured
            // context runs the setter and its change notifications on the thread that originally
            // set the message.
            context.Post(_ =>
            {
                // Both checks are repeated inside the callback because a newer message can arrive
                // between the end of the delay and the moment the posted callback runs.
                if (!token.IsCancellationRequested && StatusMessage == message)
                {
                    StatusMessage = null;
                }
            }, null);
        }
        else
        {
            // With no captured context (for example a caller without a synchronization context),
            // the clear runs on whatever thread finished the delay.
            if (!token.IsCancellationRequested && StatusMessage == message)
            {
                StatusMessage = null;
            }
        }
    }

    /// <summary>
    /// Setting null also cancels any pending auto-clear timer through OnStatusMessageChanged.
    /// </summary>
    [RelayCommand]
    private void DismissStatus()
    {
        StatusMessage = null;
    }

    /// <summary>
    /// Event raised when the settings should be opened
    /// </summary>
    public event Action? RequestOpenSettings;

    /// <summary>
    /// Event raised when the MainWindow should be hidden
    /// </summary>
    public event Action? RequestHideToTray;

    /// <summary>
    /// Event raised when the MainWindow should be shown from tray
    /// </summary>
    public event Action? RequestShowFromTray;

    /// <summary>
    /// Event raised when the entire QuickDock application should close
    /// </summary>
    public event Action? RequestShutdown;

    /// <summary>
    /// Event raised when the dock collapse state changes and the view should animate
    /// </summary>
    public event Action<bool>? RequestCollapseStateChanged;

    /// <summary>
    /// Event raised when the view should reposition to a new screen edge
    /// </summary>
    public event Action? RequestRepositionToEdge;

    /// <summary>
    /// Shortcuts achatados presentes na Dock (atalhos + filhos de grupos).
    /// Usado para lancamento, ajustes e geracao de icone.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> Shortcuts { get; } = new();

    /// <summary>
    /// Grupos presentes na Dock, com seus atalhos filhos.
    /// </summary>
    public ObservableCollection<ShortcutGroupViewModel> ShortcutGroups { get; } = new();

    /// <summary>
    /// Atalhos soltos (sem grupo), ordenados por ordem no dock.
    /// </summary>
    public ObservableCollection<ShortcutItemViewModel> UngroupedShortcuts { get; } = new();

    /// <summary>
    /// Entradas de primeiro nivel na ordem de varredura: pills soltas +
    /// grupos. Alimenta diretamente a toolbar do dock.
    /// </summary>
    public ObservableCollection<IDockEntry> DockEntries { get; } = new();

    /// <summary>
    /// Left/Top/Width/Height are the live window bounds. While the dock is not collapsed, each
    /// change is copied into the matching Expanded* property by the On*Changed hooks below.
    /// </summary>
    [ObservableProperty]
    private double _left = 100;

    [ObservableProperty]
    private double _top = 100;

    [ObservableProperty]
    private double _width = 560;

    [ObservableProperty]
    private double _height = 54;

    [ObservableProperty]
    private bool _isLocked;

    [ObservableProperty]
    private DockOrientation _orientation = DockOrientation.Horizontal;

    [ObservableProperty]
    private DockTheme _theme = DockTheme.WindowsDefault;

    /// <summary>
    /// This is the user's flat opacity. Each change notifies the three Background* properties,
    /// which recompute through BackdropEmulation.Compute on every read.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundOpacity))]
    [NotifyPropertyChangedFor(nameof(BackgroundSheenOpacity))]
    [NotifyPropertyChangedFor(nameof(BackgroundBorderOpacity))]
    private double _opacity = 0.90;

    /// <summary>
    /// A style change re-notifies the same three derived opacities, because each of them depends on
    /// both the style and Opacity.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BackgroundOpacity))]
    [NotifyPropertyChangedFor(nameof(BackgroundSheenOpacity))]
    [NotifyPropertyChangedFor(nameof(BackgroundBorderOpacity))]
    private BackgroundStyle _backgroundStyle = BackgroundStyle.Solid;

    /// <summary>
    /// Opacidade final do preenchimento do dock, derivada de
    /// <see cref="BackgroundStyle"/> e do <c>Opacity</c> chapado do usuario.
    /// </summary>
    public double BackgroundOpacity
        => BackdropEmulation.Compute(BackgroundStyle, Opacity).FillOpacity;

    /// <summary>
    /// Opacidade do sheen (degrade superior) derivada de
    /// <see cref="BackgroundStyle"/>.
    /// </summary>
    public double BackgroundSheenOpacity
        => BackdropEmulation.Compute(BackgroundStyle, Opacity).SheenOpacity;

    /// <summary>
    /// Opacidade da moldura, derivada de <see cref="BackgroundStyle"/>.
    /// </summary>
    public double BackgroundBorderOpacity
        => BackdropEmulation.Compute(BackgroundStyle, Opacity).BorderOpacity;

    [ObservableProperty]
    private IconSizeOption _iconSize = IconSizeOption.Medium;

    /// <summary>
    /// Drives IconItemMargin = max(0, spacing/2 - 2). Example: spacing 8 gives a margin of 2;
    /// spacing 2 gives -1, which is clamped to 0.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IconItemMargin))]
    private double _iconSpacing = 8;

    /// <summary>
    /// Margem de decoracao por item, derivada do espacamento configurado.
    /// Centralizada aqui para a camada de View nao reaplicar o calculo.
    /// </summary>
    public double IconItemMargin => Math.Max(0, IconSpacing / 2 - 2);

    [ObservableProperty]
    private double _cornerRadius = 12;

    [ObservableProperty]
    private string _accentColorHex = "#0078D4";

    [ObservableProperty]
    private bool _isResizing = false;

    /// <summary>
    /// True only while InitializeAsync runs; the finally block resets it even when loading fails.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    /// <summary>
    /// Every change runs OnStatusMessageChanged, which restarts the auto-clear timer, and
    /// re-notifies HasStatusMessage.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusMessage))]
    private string? _statusMessage;

    /// <summary>
    /// Indica se ha mensagem de status a exibir.
    /// </summary>
    public bool HasStatusMessage => !string.IsNullOrWhiteSpace(StatusMessage);

    /// <summary>
    /// Indica se o dock tem algo a exibir.
    /// </summary>
    public bool HasEntries => DockEntries.Count > 0;

    /// <summary>
    /// Cancellation source for the pending auto-clear of the current message. It is null when no
    /// timer is running.
    /// </summary>
    private CancellationTokenSource? _statusClearCts;

    /// <summary>
    /// Runs on every StatusMessage change. The previous timer is cancelled first, so either its
    /// delay throws or its posted callback sees a cancelled token; only then is a new timer started
    /// for the new value.
    /// </summary>
    partial void OnStatusMessageChanged(string? value)
    {
        _statusClearCts?.Cancel();
        _statusClearCts?.Dispose();
        _statusClearCts = null;

        // Null or whitespace messages start no timer, matching the rule used by HasStatusMessage.
        if (string.IsNullOrWhiteSpace(value)) return;

        var cts = new CancellationTokenSource();
        _statusClearCts = cts;
        // Captured on the setter's thread so the later clear can be posted back to that same
        // thread.
        var ctx = SynchronizationContext.Current;
        _ = ClearStatusAfterDelayAsync(value, ctx, cts.Token);
    }

    /// <summary>
    /// Decides whether CloseOrMinimize hides the dock to the tray or exits, and which close-button
    /// tooltip ApplyConfiguration sets.
    /// </summary>
    [ObservableProperty]
    private bool _closeToTray = true;

    [ObservableProperty]
    private bool _minimizeToTray = true;

    [ObservableProperty]
    private bool _isDockVisible = true;

    [ObservableProperty]
    private string _closeButtonToolTip = "Ocultar para a bandeja";
    
    [ObservableProperty]
    private bool _isCollapsed;

    [ObservableProperty]
    private bool _collapseToEdge = true;

    /// <summary>
    /// Kept as a string. A change to it, compared in ApplyConfiguration, raises
    /// RequestRepositionToEdge.
    /// </summary>
    [ObservableProperty]
    private string _edgeDockPosition = "Right";

    [ObservableProperty]
    private bool _autoExpandOnHover;

    /// <summary>
    /// Expanded* remember the geometry of the expanded dock. BuildExpandedPlacement persists these
    /// values rather than the live bounds.
    /// </summary>
    [ObservableProperty]
    private double _expandedLeft = 100;

    [ObservableProperty]
    private double _expandedTop = 100;

    [ObservableProperty]
    private double _expandedWidth = 560;

    [ObservableProperty]
    private double _expandedHeight = 54;

    /// <summary>
    /// True when the expanded height is above 62. It is maintained both in OnHeightChanged and in
    /// ApplyConfiguration.
    /// </summary>
    [ObservableProperty]
    private bool _isMultiRow;

    /// <summary>
    /// While collapsed, bound changes come from the collapsed window and are not copied. Expanded*
    /// therefore keep the last expanded geometry for restoring and saving.
    /// </summary>
    partial void OnLeftChanged(double value) { if (!IsCollapsed) ExpandedLeft = value; }
    partial void OnTopChanged(double value) { if (!IsCollapsed) ExpandedTop = value; }
    partial void OnWidthChanged(double value) { if (!IsCollapsed) ExpandedWidth = value; }
    partial void OnHeightChanged(double value)
    {
        if (!IsCollapsed)
        {
            ExpandedHeight = value;
            // Example: the default height of 54 gives a single row, while 120 sets IsMultiRow.
            IsMultiRow = value > 62; // 2-rows layout
        }
    }

    /// <summary>
    /// The first four services are required and throw ArgumentNullException when null; the rest may
    /// be null. folderService is also handed to the base class, which owns the favorite-folder
    /// logic.
    /// </summary>
    public DockViewModel(
        IShortcutService shortcutService,
        ISettingsService settingsService,
        IShortcutLauncher launcher,
        IIconExtractionService iconExtractor,
        IFolderMenuService? folderService = null,
        ITrayService? trayService = null,
        IShortcutResolver? shortcutResolver = null,
        IHotkeyService? hotkeyService = null,
        ISingleInstanceService? singleInstanceService = null,
        IDialogService? dialogService = null) : base(folderService)
    {
        _shortcutService = shortcutService ?? throw new ArgumentNullException(nameof(shortcutService));
        _settingsService = settingsService ?? throw new ArgumentNullException(nameof(settingsService));
        _launcher = launcher ?? throw new ArgumentNullException(nameof(launcher));
        _iconExtractor = iconExtractor ?? throw new ArgumentNullException(nameof(iconExtractor));
        _folderService = folderService;
        _trayService = trayService;
        _shortcutResolver = shortcutResolver;
        _hotkeyService = hotkeyService;
        _singleInstanceService = singleInstanceService;
        _dialogService = dialogService;

        _settingsService.SettingsUpdated += OnSettingsUpdated;
        _shortcutService.ShortcutsChanged += OnShortcutsChanged;
        // Every single Add or Remove on Shortcuts, such as from AddShortcutAsync or
        // RemoveShortcutAsync, rebuilds the groups and DockEntries. Bulk loads skip this through
        // _suspendShortcutLayout.
        Shortcuts.CollectionChanged += (_, _) => { if (!_suspendShortcutLayout) RebuildShortcutLayout(); };
        if (_folderService != null)
        {
            _folderService.FoldersChanged += OnFoldersChanged;
        }

        if (_trayService != null)
        {
            // Tray menu actions reuse the same commands as the UI. The task returned by
            // SummonDockAsync is discarded here.
            _trayService.ShowRequested += (s, e) => ShowDock();
            _trayService.HideRequested += (s, e) => HideToTray();
            _trayService.SummonRequested += (s, e) => SummonDockAsync();
            _trayService.ExitRequested += (s, e) => ExitApplication();
        }
    }

    /// <summary>
    /// The service may raise this event off the UI thread, and LoadShortcutsAsync mutates bound
    /// ObservableCollections, so the reload is marshalled to the dispatcher. With no Application,
    /// or when already on the UI thread, it runs directly. The reload is fire-and-forget in both
    /// cases.
    /// </summary>
    private void OnShortcutsChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(async () => await LoadShortcutsAsync());
            return;
        }
        _ = LoadShortcutsAsync();
    }

    /// <summary>
    /// Same dispatcher marshalling as OnShortcutsChanged, here for the favorite-folder reload.
    /// </summary>
    private void OnFoldersChanged(object? sender, EventArgs e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.InvokeAsync(async () => await LoadFavoriteFoldersAsync());
            return;
        }
        _ = LoadFavoriteFoldersAsync();
    }

    /// <summary>
    /// Uses the blocking Invoke rather than InvokeAsync, so the configuration is applied before
    /// control returns to the thread that raised the event.
    /// </summary>
    private void OnSettingsUpdated(object? sender, SettingsUpdatedEvent e)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.Invoke(() => ApplyConfiguration(e.Configuration));
            return;
        }
        ApplyConfiguration(e.Configuration);
    }

    [RelayCommand]
    public void OpenSettings()
    {
        RequestOpenSettings?.Invoke();
    }

    /// <summary>
    /// Order matters here. The configuration is applied first so the hotkey, geometry and
    /// appearance exist before content loads; then shortcuts and folders load, then the tray
    /// appears and the IPC server starts. The IPC callback lets a second instance's signal bring
    /// this dock back. An exception at any step, cancellation included, skips the remaining steps
    /// and becomes a status message.
    /// </summary>
    public async Task InitializeAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            IsLoading = true;
            var config = await _settingsService.LoadConfigurationAsync(cancellationToken);
            ApplyConfiguration(config);
            await LoadShortcutsAsync(cancellationToken);
            await LoadFavoriteFoldersAsync(cancellationToken);
            
            _trayService?.Initialize();
            _trayService?.Show();

            _singleInstanceService?.StartIpcServer(() => ShowDock());
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao carregar configurações: {ex.Message}";
        }
        finally
        {
            IsLoading = false;
        }
    }

    /// <summary>
    /// Called at startup and on every settings update. It applies the hotkey, then the general
    /// flags, then placement, then appearance. It snapshots the edge and collapse values first so
    /// it can tell whether the view has to be moved.
    /// </summary>
    public void ApplyConfiguration(DockConfiguration config)
    {
        ApplyHotkey(config.Hotkey);

        IsLocked = config.General.IsLocked;
        
        CloseToTray = config.General.CloseToTray;
        MinimizeToTray = config.General.MinimizeToTray;

        // Update tooltip based on behavior
        CloseButtonToolTip = CloseToTray ? "Ocultar para a bandeja" : "Fechar o QuickDock";

        // Taken before the overwrite below, so the comparison at the end of the placement block
        // sees the previous values.
        var oldEdgeDockPosition = EdgeDockPosition;
        var oldIsCollapsed = IsCollapsed;
        
        CollapseToEdge = config.General.CollapseToEdge;
        EdgeDockPosition = config.General.EdgeDockPosition;
        IsCollapsed = config.General.IsCollapsed;
        AutoExpandOnHover = config.General.AutoExpandOnHover;

        // Expanded* are written directly so they are correct even while collapsed. When expanded,
        // the live-bound assignments below trigger On*Changed, which write the same values again.
        ExpandedLeft = config.Placement.Left;
        ExpandedTop = config.Placement.Top;
        ExpandedWidth = config.Placement.Width;
        ExpandedHeight = config.Placement.Height;
        Orientation = config.Placement.Orientation;

        // While collapsed, the live bounds are left as they are and only the remembered expanded
        // geometry is updated.
        if (!IsCollapsed)
        {
            Left = ExpandedLeft;
            Top = ExpandedTop;
            Width = ExpandedWidth;
            Height = ExpandedHeight;
            // Set here as well, because if Height already held this value its setter raised no
            // change and OnHeightChanged did not run.
            IsMultiRow = Height > 62;
        }

        // Example: a settings save that flips IsCollapsed from false to true asks the view to
        // reposition, while an appearance-only save does not.
        if (oldEdgeDockPosition != EdgeDockPosition || oldIsCollapsed != IsCollapsed)
        {
            RequestRepositionToEdge?.Invoke();
        }

        Theme = config.Appearance.Theme;
        BackgroundStyle = config.Appearance.BackgroundStyle;
        Opacity = config.Appearance.Opacity;
        IconSize = config.Appearance.IconSize;
        IconSpacing = config.Appearance.IconSpacing;
        CornerRadius = config.Appearance.CornerRadius;
        AccentColorHex = config.Appearance.AccentColorHex;
    }

    // ==================== Collapse/Expand ====================

    [RelayCommand]
    public async Task ToggleCollapseAsync()
    {
        // Chooses between expanding and collapsing from the in-memory flag, not from the stored
        // configuration.
        if (IsCollapsed)
        {
            await ExpandDockAsync();
        }
        else
        {
            await CollapseDockAsync();
        }
    }

    [RelayCommand]
    public async Task ExpandDockAsync()
    {
        // The state and the view event happen synchronously before the first await. Expanding
        // persists the Expanded* geometry along with the flag.
        IsCollapsed = false;
        RequestCollapseStateChanged?.Invoke(false);
        await SaveCollapseStateAsync(false, true);
    }

    [RelayCommand]
    public async Task CollapseDockAsync()
    {
        // Collapsing passes false for placement, so the collapsed window's geometry never
        // overwrites the stored expanded placement.
        IsCollapsed = true;
        RequestCollapseStateChanged?.Invoke(true);
        await SaveCollapseStateAsync(true, false);
    }

    /// <summary>
    /// Builds an updated configuration record from the current one, changing only IsCollapsed and
    /// optionally Placement. Any failure becomes a status message instead of propagating to the
    /// command.
    /// </summary>
    private async Task SaveCollapseStateAsync(bool collapsed, bool persistExpandedPlacement)
    {
        try
        {
            var current = _settingsService.CurrentConfiguration;
            var updated = current with
            {
                General = current.General with
                {
                    IsCollapsed = collapsed
                },
                Placement = persistExpandedPlacement ? BuildExpandedPlacement(current.Placement) : current.Placement
            };

            await _settingsService.SaveConfigurationAsync(updated);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao salvar o estado do dock: {ex.Message}";
        }
    }

    /// <summary>
    /// Copies every other Placement field unchanged and takes position, size and orientation from
    /// the Expanded* properties, not from the live bounds.
    /// </summary>
    private WindowPlacement BuildExpandedPlacement(WindowPlacement current)
    {
        return current with
        {
            Left = ExpandedLeft,
            Top = ExpandedTop,
            Width = ExpandedWidth,
            Height = ExpandedHeight,
            Orientation = Orientation
        };
    }

    public async Task LoadShortcutsAsync(CancellationToken cancellationToken = default)
    {
        // Awaited outside the try block: if cancellation throws while waiting, the slot was never
        // taken, so the finally block's Release must not run.
        await _shortcutLoadLock.WaitAsync(cancellationToken);
        try
        {
            // A null result from the service counts as empty, so the dock is cleared instead of
            // the load throwing.
            var items = await _shortcutService.GetShortcutsAsync(cancellationToken)
                        ?? Array.Empty<ShortcutItem>();
            var groups = await _shortcutService.GetGroupsAsync(cancellationToken)
                         ?? Array.Empty<ShortcutGroup>();

            ApplyShortcutLayout(items, groups);
        }
        catch (OperationCanceledException)
        {
            // Cancellation is rethrown so callers can tell it apart; every other error becomes a
            // status message.
            throw;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao carregar atalhos: {ex.Message}";
        }
        finally
        {
            _shortcutLoadLock.Release();
        }
    }

    public async Task LoadFavoriteFoldersAsync(CancellationToken cancellationToken = default)
    {
        // Delegates to the base class's ReloadFoldersAsync with the same token.
        await ReloadFoldersAsync(cancellationToken);
    }

    /// <summary>
    /// Mensagens das rotinas de organizacao viram StatusMessage para aparecer
    /// como toast embaixo da Dock, nos moldes do feedback das operacoes de atalho.
    /// </summary>
    protected override void ReportStatus(string message)
    {
        StatusMessage = message;
    }

    /// <summary>
    /// True while ApplyShortcutLayout refills the collections. It makes the
    /// Shortcuts.CollectionChanged handler skip rebuilds, so loading 20 shortcuts rebuilds once
    /// instead of 21 times (one Reset and 20 Adds).
    /// </summary>
    private bool _suspendShortcutLayout;

    /// <summary>
    /// Recarrega a colecao plana de atalhos e os grupos, suspendendo a
    /// reorganizacao durante a carga e reconstruindo o layout uma unica vez.
    /// </summary>
    private void ApplyShortcutLayout(
        IReadOnlyList<ShortcutItem> items,
        IReadOnlyList<ShortcutGroup> groups)
    {
        // Clear and Add on Shortcuts raise CollectionChanged, which is what this flag suppresses.
        _suspendShortcutLayout = true;
        try
        {
            Shortcuts.Clear();
            foreach (var item in items)
            {
                Shortcuts.Add(new ShortcutItemViewModel(item, _launcher, _iconExtractor));
            }

            ShortcutGroups.Clear();
            foreach (var group in groups)
            {
                ShortcutGroups.Add(new ShortcutGroupViewModel(group));
            }
        }
        finally
        {
            // Reset in finally, so an exception from an item view model constructor does not leave
            // layout rebuilding switched off for good.
            _suspendShortcutLayout = false;
        }

        // A single rebuild after both collections are replaced, because group membership needs the
        // final set of shortcuts and groups.
        RebuildShortcutLayout();
    }

    /// <summary>
    /// Distribui as pills nos grupos e reconstroi a ordem de varredura
    /// para a toolbar.
    /// </summary>
    private void RebuildShortcutLayout()
    {
        // GroupBy plus First tolerates duplicate ids, where ToDictionary on its own would throw.
        // The first group with a given id receives the pills, and later duplicates stay empty.
        var groupsById = ShortcutGroups
            .GroupBy(g => g.Id)
            .ToDictionary(g => g.Key, g => g.First());

        foreach (var groupVm in ShortcutGroups)
        {
            // Pills are redistributed from scratch on each rebuild, so old membership has to be
            // dropped first.
            groupVm.Items.Clear();
        }

        UngroupedShortcuts.Clear();

        foreach (var pill in Shortcuts)
        {
            // A pill whose GroupId matches no loaded group, for example one whose group was
            // deleted, falls through to the ungrouped list.
            if (pill.GroupId is { } gid && groupsById.TryGetValue(gid, out var groupVm))
            {
                groupVm.Items.Add(pill);
                continue;
            }

            UngroupedShortcuts.Add(pill);
        }

        DockEntries.Clear();
        // Loose pills and groups are merged by Order. The ThenBy key is false for groups, so on
        // equal Order a group comes before a pill: a group and a pill both at Order 2 yield the
        // group first. The sort is stable, so entries of the same kind keep their collection
        // order.
        foreach (var entry in UngroupedShortcuts
                     .Cast<IDockEntry>()
                     .Concat(ShortcutGroups)
                     .OrderBy(e => e.Order)
                     .ThenBy(e => e is not ShortcutGroupViewModel))
        {
            DockEntries.Add(entry);
        }

        // HasEntries is computed and DockEntries raises no property change, so it has to be
        // notified by hand.
        OnPropertyChanged(nameof(HasEntries));
    }

    // ==================== Dock visibility / tray ====================

    [RelayCommand]
    public void CloseOrMinimize()
    {
        // When CloseToTray is false the close button quits the whole application instead of
        // hiding.
        if (CloseToTray)
        {
            IsDockVisible = false;
            // Ensure tray is showing so user can bring it back
            _trayService?.Show();
            RequestHideToTray?.Invoke();
        }
        else
        {
            ExitApplication();
        }
    }

    [RelayCommand]
    public void HideToTray()
    {
        // Hides unconditionally, whatever CloseToTray says. The tray icon is shown so there is
        // still a way back.
        IsDockVisible = false;
        _trayService?.Show();
        RequestHideToTray?.Invoke();
    }

    /// <summary>
    /// Torna o dock visivel e pede para a View restaura-lo a partir do tray.
    /// </summary>
    [RelayCommand]
    public void ShowDock()
    {
        // Sets the visible flag first, then raises the event the view uses to restore the window.
        IsDockVisible = true;
        RequestShowFromTray?.Invoke();
    }

    [RelayCommand]
    public async Task SummonDockAsync()
    {
        // ExpandDockAsync sets IsCollapsed and raises its view event synchronously before it
        // awaits the save. The dock is therefore expanded before ShowDock runs, and only the
        // persistence is awaited afterwards.
        var expandTask = ExpandDockAsync();
        ShowDock();
        await expandTask;
    }

    [RelayCommand]
    public void ToggleVisibility()
    {
        // Unlike ToggleDockFromHotkey, hiding goes through CloseOrMinimize, so with CloseToTray
        // off this toggle exits the application.
        if (IsDockVisible)
        {
            CloseOrMinimize();
        }
        else
        {
            ShowDock();
        }
    }

    /// <summary>
    /// Skipped when no hotkey service exists; a null setting is treated as a default
    /// HotkeySettings. Example: enabled with modifiers Ctrl and Alt and a Key that prints as D
    /// gives "on|Ctrl+Alt|D". Any disabled setting gives "off", whatever its keys.
    /// </summary>
    private void ApplyHotkey(HotkeySettings? hotkey)
    {
        if (_hotkeyService is null) return;

        hotkey ??= new HotkeySettings();

        // Nao re-registra a cada save de configuracao (cada reordenacao de pill
        // dispara SaveConfiguration): so quando o gatilho realmente mudou.
        var signature = hotkey.IsEnabled
            ? $"on|{string.Join("+", hotkey.Modifiers ?? new List<string>())}|{hotkey.Key}"
            : "off";
        if (signature == _appliedHotkeySignature) return;
        // Recorded before registering, so a failed registration is not retried until the hotkey
        // settings change.
        _appliedHotkeySignature = signature;

        if (!hotkey.IsEnabled)
        {
            _hotkeyService.Unregister();
            return;
        }

        try
        {
            // A false result shows the service's LastError, or the fallback text when LastError is
            // null.
            if (!_hotkeyService.Register(hotkey, ToggleDockFromHotkey))
            {
                StatusMessage = _hotkeyService.LastError
                    ?? "Nao foi possivel registrar a tecla de atalho global.";
            }
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao registrar a tecla de atalho global: {ex.Message}";
        }
    }

    /// <summary>
    /// Callback given to the hotkey service. Unlike ToggleVisibility it always hides to the tray
    /// and never exits.
    /// </summary>
    public void ToggleDockFromHotkey()
    {
        if (IsDockVisible)
        {
            HideToTray();
        }
        else
        {
            ShowDock();
        }
    }

    [RelayCommand]
    public void ExitApplication()
    {
        // The hotkey and tray are released first. RequestShutdown then leaves the actual
        // application close to the view.
        _hotkeyService?.Unregister();
        _trayService?.Hide();
        _trayService?.Dispose();
        RequestShutdown?.Invoke();
    }


    /// <summary>
    /// Gives the base class's item operations the same optional dialog service.
    /// </summary>
    protected override IDialogService? ItemDialogService => _dialogService;

    // ==================== Folder Commands ====================

    [RelayCommand]
    public async Task AddFavoriteFolderAsync()
    {
        try
        {
            var dialog = new OpenFolderDialog
            {
                Title = "Selecionar Pasta para Adicionar aos Favoritos",
                Multiselect = false
            };

            // ShowDialog returns bool?, so only an explicit true with a non-blank folder adds
            // anything; cancel and close do nothing.
            if (dialog.ShowDialog() == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
            {
                await AddFolderAsync(dialog.FolderName);
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only when a dialog service exists; otherwise they are silently
            // dropped.
            _dialogService?.ShowError("Erro ao selecionar pasta", $"Não foi possível selecionar a pasta.\n\n{ex.Message}");
        }
    }

    [RelayCommand]
    public async Task AddFolderAsync(string? folderPath)
    {
        // Nonexistent paths and a missing folder service end the call silently, with no message.
        if (string.IsNullOrWhiteSpace(folderPath) || !Directory.Exists(folderPath)) return;
        if (_folderService is null) return;

        try
        {
            // Normaliza antes de comparar para o mesmo diretorio nao entrar
            // duas vezes como favorito, inclusive quando so a caixa difere
            // (C:\Apps x c:\Apps).
            var normTarget = Path.GetFullPath(folderPath)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Example: a stored C:\Apps\ and a new c:\apps both normalize to the same text
            // ignoring case, so the second is skipped. When a stored path cannot be normalized,
            // its raw text with trailing slashes trimmed is compared instead.
            var existing = FavoriteFolders.Any(f =>
            {
                try
                {
                    return string.Equals(
                        Path.GetFullPath(f.Path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar),
                        normTarget,
                        StringComparison.OrdinalIgnoreCase);
                }
                catch { return string.Equals(f.Path.TrimEnd('\\', '/'), normTarget, StringComparison.OrdinalIgnoreCase); }
            });
            if (existing) return;

            // Use the last segment of the normalized path (trailing separators
            // already trimmed). Fall back to the original string only when the
            // path has no meaningful segment.
            var directoryName = Path.GetFileName(normTarget);
            if (string.IsNullOrWhiteSpace(directoryName))
                directoryName = folderPath;

            // The stored Path is the string as given, not the normalized one. Order appends after
            // the current folders, and only the first favorite becomes the default.
            var folder = new FavoriteFolderItem
            {
                Name = directoryName,
                Path = folderPath,
                Order = FavoriteFolders.Count,
                IsDefault = FavoriteFolders.Count == 0
            };

            await _folderService.AddFavoriteFolderAsync(folder);
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError("Erro ao adicionar pasta", $"Não foi possível adicionar a pasta aos favoritos.\n\n{ex.Message}");
        }
    }

    /// <summary>
    /// The local entry is removed only after the service reports success. Exceptions propagate to
    /// the caller; ConfirmRemoveFavoriteFolderAsync catches them.
    /// </summary>
    [RelayCommand]
    public async Task RemoveFavoriteFolderAsync(Guid id)
    {
        if (_folderService == null) return;
        var result = await _folderService.RemoveFavoriteFolderAsync(id);
        if (result)
        {
            var vm = FavoriteFolders.FirstOrDefault(f => f.Id == id);
            if (vm != null) FavoriteFolders.Remove(vm);
        }
    }

    [RelayCommand]
    public async Task ConfirmRemoveFavoriteFolderAsync(FavoriteFolderItemViewModel? folder)
    {
        if (folder is null) return;
        // With no dialog service the confirmation defaults to true, so removal proceeds without
        // asking.
        var confirmed = _dialogService?.Confirm(
            "Remover dos favoritos",
            $"Remover \"{folder.Name}\" das pastas favoritas?\n\nA pasta e os arquivos dela não serão apagados nem alterados.",
            "Remover",
            "Cancelar",
            DialogSeverity.Warning) ?? true;
        if (!confirmed) return;
        try
        {
            await RemoveFavoriteFolderAsync(folder.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao remover pasta dos favoritos: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task SetDefaultFolderAsync(Guid id)
    {
        if (_folderService == null) return;
        // After the service call, the local flags are updated so that only the folder with this id
        // is marked default. An unknown id leaves none marked.
        await _folderService.SetDefaultFolderAsync(id);
        foreach (var f in FavoriteFolders) f.IsDefault = f.Id == id;
    }

    [RelayCommand]
    public async Task RenameFavoriteFolderAsync(FavoriteFolderItemViewModel? item)
    {
        if (item is null) return;
        // Edit mode closes whether or not the rename succeeded. Success clears the status; failure
        // shows the item's error or a fallback.
        var success = await item.RenameAsync(item.EditName);
        item.IsEditing = false;
        StatusMessage = success ? null : (item.RenameError ?? "Não foi possível renomear a pasta.");
    }

    [RelayCommand]
    public async Task ResetFavoriteFolderNameAsync(FavoriteFolderItemViewModel? item)
    {
        if (item is null) return;
        // Resets the edit text to the name derived from the path and reuses the normal rename
        // path, including its status handling.
        item.EditName = FavoriteFolderItemViewModel.DeriveDefaultName(item.Path);
        await RenameFavoriteFolderAsync(item);
    }

    [RelayCommand]
    public void OpenFolder(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            if (Directory.Exists(path))
            {
                // UseShellExecute hands the directory path to the shell, which opens it in the
                // default folder handler.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = path,
                    UseShellExecute = true
                });
            }
            else
            {
                _dialogService?.ShowError("Pasta não encontrada", $"A pasta não existe mais no disco:\n{path}");
            }
        }
        catch (Exception ex)
        {
            _dialogService?.ShowError("Erro ao abrir pasta", $"Não foi possível abrir a pasta.\n\n{ex.Message}");
        }
    }

    [RelayCommand]
    public void OpenDefaultOrFirstFolder()
    {
        // Prefers the default folder, then the first folder. With none at all it starts the
        // add-folder dialog without awaiting it; that method handles its own errors.
        var defaultFolder = FavoriteFolders.FirstOrDefault(f => f.IsDefault)
                          ?? FavoriteFolders.FirstOrDefault();

        if (defaultFolder != null) defaultFolder.Open();
        else _ = AddFavoriteFolderAsync();
    }

    [RelayCommand]
    public async Task ToggleLockAsync()
    {
        // Flips the flag in memory before saving. There is no catch, so a save failure propagates
        // to the command.
        IsLocked = !IsLocked;
        var current = _settingsService.CurrentConfiguration;
        var updated = current with
        {
            General = current.General with { IsLocked = IsLocked }
        };
        await _settingsService.SaveConfigurationAsync(updated);
    }

    [RelayCommand]
    public async Task SavePlacementAsync()
    {
        // Incluir Orientation na persistencia (consistencia com a posicao do drag)
        try
        {
            var current = _settingsService.CurrentConfiguration;
            // Uses the Expanded* values, so saving while collapsed writes the last expanded
            // geometry rather than the collapsed bounds.
            var updated = current with { Placement = BuildExpandedPlacement(current.Placement) };
            await _settingsService.SaveConfigurationAsync(updated);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao salvar a posição da janela: {ex.Message}";
        }
    }

    [RelayCommand]
    public void LaunchShortcut(ShortcutItemViewModel? item)
    {
        if (item is null) return;
        item.Launch();
    }

    [RelayCommand]
    public void LaunchAsAdmin(ShortcutItemViewModel? item)
    {
        // A null item, which commands can pass, is ignored.
        if (item is null) return;
        item.LaunchAsAdmin();
    }

    [RelayCommand]
    public async Task AddShortcutAsync(ShortcutItem item)
    {
        // Throws for null because the command parameter is not guarded.
        ArgumentNullException.ThrowIfNull(item);

        try
        {
            // The service's returned item is wrapped, not the argument. Adding to Shortcuts
            // triggers a layout rebuild through CollectionChanged.
            var added = await _shortcutService.AddShortcutAsync(item);
            var vm = new ShortcutItemViewModel(added, _launcher, _iconExtractor);
            Shortcuts.Add(vm);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao adicionar atalho: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task AddShortcutFromPathAsync(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return;
        try
        {
            await AddShortcutFromPathCoreAsync(path);
        }
        catch (Exception ex)
        {
            // The error names only the file or folder part of the path.
            StatusMessage = $"Erro ao adicionar '{Path.GetFileName(path)}': {ex.Message}";
        }
    }

    private async Task AddShortcutFromPathCoreAsync(string path)
    {
        // Folders become favorite folders, not shortcuts.
        if (Directory.Exists(path))
        {
            await AddFolderAsync(path);
            return;
        }

        // A path that is neither an existing file nor a directory adds nothing.
        if (File.Exists(path))
        {
            // .lnk/.url sao referencias — resolve o alvo real (Discord.lnk,
            // Steam.url, atalho de pasta no Menu Iniciar) em vez de tratar
            // o proprio arquivo de atalho como alvo.
            if (_shortcutResolver is not null &&
                (path.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase) ||
                 path.EndsWith(".url", StringComparison.OrdinalIgnoreCase)))
            {
                // If the resolver returns null or an empty target, the code falls through and the
                // link file itself becomes the target below.
                var resolved = _shortcutResolver.Resolve(path);
                if (resolved is not null && !string.IsNullOrWhiteSpace(resolved.TargetPath))
                {
                    // A directory target becomes a favorite folder only if it exists; otherwise it
                    // is added as a normal shortcut.
                    if (resolved.IsDirectory && Directory.Exists(resolved.TargetPath))
                    {
                        await AddFolderAsync(resolved.TargetPath);
                        return;
                    }

                    // The title comes from the link file's name, not its target: App.lnk gives
                    // "App" whatever executable it points to.
                    var shortcutName = Path.GetFileNameWithoutExtension(path);
                    var resolvedItem = new ShortcutItem
                    {
                        Title = shortcutName,
                        TargetPath = resolved.TargetPath,
                        Arguments = resolved.Arguments ?? string.Empty,
                        WorkingDirectory = string.IsNullOrWhiteSpace(resolved.WorkingDirectory)
                            ? (Path.GetDirectoryName(resolved.TargetPath) ?? string.Empty)
                            : resolved.WorkingDirectory,
                        IconPath = resolved.IconPath,
                        CustomIconIndex = resolved.IconIndex,
                        Order = Shortcuts.Count
                    };
                    await AddShortcutAsync(resolvedItem);
                    return;
                }
            }

            var name = Path.GetFileNameWithoutExtension(path);
            var item = new ShortcutItem
            {
                Title = name,
                TargetPath = path,
                WorkingDirectory = Path.GetDirectoryName(path) ?? string.Empty,
                Order = Shortcuts.Count
            };
            await AddShortcutAsync(item);
        }
    }

    [RelayCommand]
    public async Task RemoveShortcutAsync(Guid id)
    {
        // The local pill is removed only when the service reports the delete succeeded. The
        // removal then rebuilds the layout through CollectionChanged.
        var result = await _shortcutService.DeleteShortcutAsync(id);
        if (result)
        {
            var vm = Shortcuts.FirstOrDefault(s => s.Id == id);
            if (vm != null) Shortcuts.Remove(vm);
        }
    }

    /// <summary>
    /// Pede confirmacao do usuario antes de remover o atalho do dock.
    /// Se o usuario cancelar, nada e removido.
    /// </summary>
    [RelayCommand]
    public async Task ConfirmRemoveShortcutAsync(ShortcutItemViewModel? shortcut)
    {
        if (shortcut is null) return;

        // With no dialog service the confirmation defaults to true, so the shortcut is removed
        // without asking.
        var confirmed = _dialogService?.Confirm(
            "Remover atalho",
            $"Remover \"{shortcut.Title}\" do QuickDock?\n\nO programa ou arquivo original não será apagado nem alterado.",
            "Remover",
            "Cancelar",
            DialogSeverity.Warning) ?? true;
        if (!confirmed) return;

        try
        {
            await RemoveShortcutAsync(shortcut.Id);
        }
        catch (Exception ex)
        {
            StatusMessage = $"Erro ao remover atalho: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task DuplicateShortcutAsync(Guid id)
    {
        // Exceptions propagate to the command. Where the copy shows up in the layout depends on
        // the Order value the service gives it.
        var duplicated = await _shortcutService.DuplicateShortcutAsync(id);
        var vm = new ShortcutItemViewModel(duplicated, _launcher, _iconExtractor);
        Shortcuts.Add(vm);
    }

    [RelayCommand]
    public async Task ReorderShortcutsAsync(IEnumerable<Guid> orderedIds)
    {
        await _shortcutService.ReorderShortcutsAsync(orderedIds);
        // A full reload picks up the new Order values, which drive DockEntries sorting.
        await LoadShortcutsAsync();
    }

    // ==================== Group Commands ====================

    [RelayCommand]
    public async Task SetShortcutColorAsync(ColorRequest? request)
    {
        if (request is null) return;

        // Uses the shared helper: a false result shows the fixed message, and success clears the
        // status and reloads.
        await RunShortcutOperationAsync(
            () => _shortcutService.SetShortcutColorAsync(request.Id, request.ColorHex),
            "Não foi possível definir a cor do atalho.");
    }

    [RelayCommand]
    public async Task CreateShortcutGroupAsync(CreateGroupRequest? request)
    {
        if (request is null) return;

        // Validation comes from the base class and returns the cleaned name to use. On failure its
        // message is shown and nothing is saved.
        if (!TryValidateGroupName(request.Name, out var name, out var validationError))
        {
            StatusMessage = validationError;
            return;
        }

        try
        {
            // A null result means the service rejected the group; per the message, the name
            // already exists or the colour is invalid.
            var group = await _shortcutService.CreateGroupAsync(name, request.ColorHex);
            if (group is null)
            {
                StatusMessage = "Já existe um grupo com este nome ou a cor informada é inválida.";
                return;
            }

            string? message = null;
            // The pill is moved only when the request names one. If the move fails, the new group
            // is kept and a partial-success message is shown.
            if (request.ItemId is { } itemId
                && !await _shortcutService.AssignShortcutToGroupAsync(itemId, group.Id))
            {
                message = "Grupo criado, mas o atalho não pôde ser movido para ele.";
            }

            // A null message clears any earlier status before the reload shows the new group.
            StatusMessage = message;
            await LoadShortcutsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha ao criar o grupo: {ex.Message}";
        }
    }

    [RelayCommand]
    public async Task RenameShortcutGroupAsync(RenameRequest? request)
    {
        if (request is null) return;

        // Same validation as creation, so renames follow the same naming rules.
        if (!TryValidateGroupName(request.NewName, out var name, out var validationError))
        {
            StatusMessage = validationError;
            return;
        }

        await RunShortcutOperationAsync(
            () => _shortcutService.RenameGroupAsync(request.Id, name),
            "Não foi possível renomear o grupo. Verifique se o nome já existe.");
    }

    [RelayCommand]
    public async Task SetShortcutGroupColorAsync(ColorRequest? request)
    {
        if (request is null) return;

        await RunShortcutOperationAsync(
            () => _shortcutService.SetGroupColorAsync(request.Id, request.ColorHex),
            "Não foi possível definir a cor do grupo.");
    }

    [RelayCommand]
    public async Task DeleteShortcutGroupAsync(Guid groupId)
    {
        // A false result from the service is reported as the group not being found.
        await RunShortcutOperationAsync(
            () => _shortcutService.DeleteGroupAsync(groupId),
            "Grupo não encontrado.");
    }

    [RelayCommand]
    public async Task AssignShortcutToGroupAsync(AssignRequest? request)
    {
        if (request is null) return;

        await RunShortcutOperationAsync(
            () => _shortcutService.AssignShortcutToGroupAsync(request.ItemId, request.GroupId),
            "Não foi possível mover o atalho para o grupo.");
    }

    [RelayCommand]
    public async Task ToggleShortcutGroupExpandedAsync(Guid groupId)
    {
        // The target state comes from the view model. The stored group is then re-read and
        // updated, and the view model changes only after the save succeeds, without a full reload.
        var vm = ShortcutGroups.FirstOrDefault(g => g.Id == groupId);
        if (vm is null) return;

        var target = !vm.IsExpanded;

        try
        {
            var group = await _shortcutService.GetGroupByIdAsync(groupId);
            if (group is null)
            {
                StatusMessage = "Grupo não encontrado.";
                return;
            }

            await _shortcutService.UpdateGroupAsync(group with { IsExpanded = target });
            vm.IsExpanded = target;
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha ao alterar o grupo: {ex.Message}";
        }
    }

    /// <summary>
    /// Executa uma operacao de persistencia de grupo/cor: sucesso limpa a
    /// StatusMessage e recarrega os atalhos; falha ou excecao vira mensagem.
    /// </summary>
    private async Task RunShortcutOperationAsync(Func<Task<bool>> operation, string failureMessage)
    {
        try
        {
            // The operation returns whether the service accepted the change. LoadShortcutsAsync
            // turns its own errors into a status message, which replaces the null set just before.
            if (!await operation())
            {
                StatusMessage = failureMessage;
                return;
            }

            StatusMessage = null;
            await LoadShortcutsAsync();
        }
        catch (Exception ex)
        {
            StatusMessage = $"Falha: {ex.Message}";
        }
    }

}
