using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.DependencyInjection;
using QuickDock.App.Behaviors;
using QuickDock.App.Menus;
using QuickDock.App.ViewModels;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Layout;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Services;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.App.Views;

/// <summary>
/// Janela principal: a barra do dock (atalhos, grupos, pastas e ferramentas) e a pílula
/// na borda da tela quando recolhida. Os comandos vivem no <see cref="DockViewModel"/>;
/// aqui ficam o que depende da janela: menus de contexto, arrastar, geometria e topo.
/// </summary>
public partial class DockWindow : Window
{
    private readonly DockViewModel _vm;
    private readonly IMonitorService _monitors;
    private readonly ISettingsService _settings;
    private readonly IServiceProvider _services;
    private readonly DispatcherTimer _autoHideTimer = new();
    private TopmostBehavior? _topmost;
    /// <summary>
    /// Lets OnClosing tell a real exit from a close request. Only the RequestShutdown path sets it.
    /// </summary>
    private bool _shuttingDown;
    private Point _dragStart;
    private ShortcutItemViewModel? _dragItem;

    public DockWindow(DockViewModel viewModel, IMonitorService monitors, ISettingsService settings, IServiceProvider services)
    {
        InitializeComponent();
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        _monitors = monitors ?? throw new ArgumentNullException(nameof(monitors));
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _services = services ?? throw new ArgumentNullException(nameof(services));
        DataContext = viewModel;

        ApplyAlwaysOnTop(settings.CurrentConfiguration.General.AlwaysOnTop);
        // SettingsUpdated may be raised off the UI thread, and Topmost must be set on the window's
        // dispatcher.
        settings.SettingsUpdated += (_, e) => Dispatcher.Invoke(() => ApplyAlwaysOnTop(e.Configuration.General.AlwaysOnTop));

        viewModel.RequestOpenSettings += OpenSettings;
        viewModel.RequestHideToTray += Hide;
        viewModel.RequestShowFromTray += () =>
        {
            Show();
            Activate();
        };
        viewModel.RequestShutdown += () =>
        {
            _shuttingDown = true;
            Application.Current.Shutdown();
        };
        viewModel.RequestCollapseStateChanged += ApplyCollapse;
        // Recomputes the geometry for the current state without changing it.
        viewModel.RequestRepositionToEdge += () => ApplyCollapse(_vm.IsCollapsed);

        _autoHideTimer.Tick += OnAutoHideTick;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        await _vm.InitializeAsync();
        // Collapse is applied only after InitializeAsync finishes, so the geometry uses the
        // view-model values available by then.
        if (_vm.IsCollapsed)
            ApplyCollapse(true);

        // Iniciado com o Windows em modo minimizado: o dock começa oculto na bandeja.
        if (Environment.GetCommandLineArgs().Contains(StartupService.MinimizedArgument))
            _vm.HideToTray();
    }

    private void ApplyAlwaysOnTop(bool alwaysOnTop)
    {
        Topmost = alwaysOnTop;
        if (alwaysOnTop)
        {
            // The behavior is created once and reused while AlwaysOnTop stays on. SetCollapsed
            // syncs it with the current state.
            _topmost ??= new TopmostBehavior(this);
            _topmost.SetCollapsed(_vm.IsCollapsed);
        }
        else
        {
            // Turning AlwaysOnTop off disposes the behavior; a later switch on creates a new one.
            _topmost?.Dispose();
            _topmost = null;
        }
    }

    private void OpenSettings()
    {
        var window = _services.GetRequiredService<SettingsWindow>();
        window.Show();
        window.Activate();
    }

    /// <summary>Leva a janela à pílula (recolhido) ou de volta à barra no monitor em que ela estava.</summary>
    private void ApplyCollapse(bool collapsed)
    {
        // Both the pill and the restore rectangles come from the saved expanded bounds, so
        // expanding returns to the bar's last placement.
        var plan = DockGeometryCalculator.Plan(
            _monitors.GetAllMonitors(),
            new MonitorBounds(_vm.ExpandedLeft, _vm.ExpandedTop, _vm.ExpandedWidth, _vm.ExpandedHeight),
            VisualTreeHelper.GetDpi(this).DpiScaleX,
            _vm.EdgeDockPosition);
        var target = collapsed ? plan.Pill : plan.Restore;

        _vm.Left = target.X;
        _vm.Top = target.Y;
        _vm.Width = target.Width;
        _vm.Height = target.Height;
        // Keeps the topmost behavior in step with the new state; it is skipped when AlwaysOnTop is
        // off.
        _topmost?.SetCollapsed(collapsed);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_shuttingDown)
            return;

        // The close button never exits here; CloseOrMinimize decides what happens instead.
        e.Cancel = true;
        _vm.CloseOrMinimize();
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized && _vm.MinimizeToTray)
        {
            // Restored to Normal before hiding, so showing from the tray does not bring back a
            // minimized window.
            WindowState = WindowState.Normal;
            _vm.HideToTray();
        }
    }

    private void OnBarMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Um clique dentro de um popup também sobe até a barra: só a própria barra move o dock.
        if (_vm.IsLocked || e.ButtonState != MouseButtonState.Pressed
            || e.OriginalSource is not Visual source || !Bar.IsAncestorOf(source))
            return;

        // DragMove needs the left button still pressed, which the ButtonState check guarantees.
        DragMove();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook needs the native handle, which exists only from OnSourceInitialized onward.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle).AddHook(OnWindowMessage);
    }

    /// <summary>Fim de um arrastar (DragMove) ou de um redimensionamento: grava posição e tamanho.</summary>
    private IntPtr OnWindowMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == NativeMethods.WM_EXITSIZEMOVE)
            _ = _vm.SavePlacementCommand.ExecuteAsync(null);
        // Never sets handled, so every message still gets default processing.
        return IntPtr.Zero;
    }

    // ==================== Pílula e ocultar automático ====================

    private async void OnPillClick(object sender, MouseButtonEventArgs e)
        => await _vm.ExpandDockCommand.ExecuteAsync(null);

    private async void OnPillMouseEnter(object sender, MouseEventArgs e)
    {
        if (_vm.AutoExpandOnHover)
            await _vm.ExpandDockCommand.ExecuteAsync(null);
    }

    // Na barra, não na janela: ao expandir, a janela sai de baixo do ponteiro que estava na pílula.
    private void OnBarMouseEnter(object sender, MouseEventArgs e) => _autoHideTimer.Stop();

    private void OnBarMouseLeave(object sender, MouseEventArgs e)
    {
        var general = _settings.CurrentConfiguration.General;
        if (!general.AutoHide || _vm.IsCollapsed)
            return;

        // The delay is read on each leave, so a changed setting applies from the next leave.
        _autoHideTimer.Interval = TimeSpan.FromMilliseconds(general.AutoHideDelayMs);
        _autoHideTimer.Start();
    }

    private async void OnAutoHideTick(object? sender, EventArgs e)
    {
        // Runs once per leave. The pointer check covers a return to the window before the delay
        // ran out.
        _autoHideTimer.Stop();
        if (!IsMouseOver && !_vm.IsCollapsed)
            await _vm.CollapseDockCommand.ExecuteAsync(null);
    }

    // ==================== Arrastar e soltar ====================

    private async void OnDrop(object sender, DragEventArgs e)
    {
        // Only file drops are handled; any other data is ignored.
        if (e.Data.GetData(DataFormats.FileDrop) is not string[] paths)
            return;

        // Paths are added one at a time in drop order, each awaited before the next.
        foreach (var path in paths)
            await _vm.AddShortcutFromPathCommand.ExecuteAsync(path);
    }

    private void OnShortcutPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(this);
        // Recorded on every press. A press on something that is not a shortcut leaves no drag
        // candidate.
        _dragItem = (sender as FrameworkElement)?.DataContext as ShortcutItemViewModel;
    }

    private void OnShortcutPreviewMouseMove(object sender, MouseEventArgs e)
    {
        if (_dragItem is null || e.LeftButton != MouseButtonState.Pressed)
            return;

        var delta = e.GetPosition(this) - _dragStart;
        if (Math.Abs(delta.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(delta.Y) < SystemParameters.MinimumVerticalDragDistance)
            return;

        var item = _dragItem;
        // Cleared before DoDragDrop, which blocks until the drop ends, so one press starts at most
        // one drag.
        _dragItem = null;
        DragDrop.DoDragDrop((DependencyObject)sender, new DataObject(typeof(ShortcutItemViewModel), item), DragDropEffects.Move);
    }

    /// <summary>Um atalho solto sobre outro passa a ocupar a posição dele.</summary>
    private async void OnShortcutDrop(object sender, DragEventArgs e)
    {
        if (e.Data.GetData(typeof(ShortcutItemViewModel)) is not ShortcutItemViewModel dragged
            || (sender as FrameworkElement)?.DataContext is not ShortcutItemViewModel target
            || dragged.Id == target.Id)
            return;

        // Marked handled so the drop does not bubble on to the window-level handler.
        e.Handled = true;
        var order = _vm.Shortcuts.Select(s => s.Id).ToList();
        order.Remove(dragged.Id);
        // Example: [A,B,C,D], drop A on C: remove gives [B,C,D], C is at 1, A was before C so +1,
        // giving [B,C,A,D]. Drop D on B: [A,B,C], B at 1, +0, giving [A,D,B,C].
        order.Insert(order.IndexOf(target.Id) + (_vm.Shortcuts.IndexOf(dragged) < _vm.Shortcuts.IndexOf(target) ? 1 : 0), dragged.Id);
        await _vm.ReorderShortcutsCommand.ExecuteAsync(order);
    }

    // ==================== Menus de contexto ====================

    private static void ShowMenu(object sender, MouseButtonEventArgs e, IEnumerable<object> items)
    {
        // Handled so the right click does not also open a menu in an enclosing element.
        e.Handled = true;
        GroupMenuBuilder.CreateContextMenu((UIElement)sender, PlacementMode.MousePoint, items).IsOpen = true;
    }

    /// <summary>Pede um nome de grupo; o erro do comando (StatusMessage) fica no próprio diálogo.</summary>
    private void PromptGroupName(string title, string actionText, string initialName, Func<string, Task> submit)
        => GroupNameWindow.Prompt(this, title, actionText, initialName, async name =>
        {
            await submit(name);
            // The command's StatusMessage decides what the dialog shows; a null message counts as
            // empty.
            return GroupNameWindow.StatusAsError(_vm.StatusMessage ?? string.Empty);
        });

    private void OnShortcutRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShortcutItemViewModel item)
            return;

        var groups = _vm.ShortcutGroups.Select(g => new GroupMenuEntry(g.Id, g.Name, g.ColorHex!)).ToList();
        ShowMenu(sender, e, new object[]
        {
            new MenuItem { Header = "Executar como administrador", Command = _vm.LaunchAsAdminCommand, CommandParameter = item },
            new MenuItem { Header = "Duplicar", Command = _vm.DuplicateShortcutCommand, CommandParameter = item.Id },
            GroupMenuBuilder.CreateColorSubmenu("Cor", item.ColorHex, item.Id, _vm.SetShortcutColorCommand),
            GroupMenuBuilder.CreateMoveToGroupSubmenu("Mover para o grupo", item.Id, item.GroupId, groups,
                _vm.AssignShortcutToGroupCommand,
                () => PromptGroupName("Novo grupo de atalhos", "Criar", string.Empty,
                    name => _vm.CreateShortcutGroupCommand.ExecuteAsync(new CreateGroupRequest(name, null, item.Id)))),
            new Separator(),
            new MenuItem { Header = "Remover do dock", Command = _vm.ConfirmRemoveShortcutCommand, CommandParameter = item },
        });
    }

    private void OnShortcutGroupRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not ShortcutGroupViewModel group)
            return;

        ShowMenu(sender, e, GroupMenuBuilder.CreateGroupActionItems(group.ColorHex, group.Id, _vm.SetShortcutGroupColorCommand,
            () => PromptGroupName("Renomear grupo", "Salvar", group.Name,
                name => _vm.RenameShortcutGroupCommand.ExecuteAsync(new RenameRequest(group.Id, name))),
            () => _vm.DeleteShortcutGroupCommand.Execute(group.Id)));
    }

    private void OnFolderRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FavoriteFolderItemViewModel folder)
            return;

        var rename = new MenuItem { Header = "Renomear..." };
        rename.Click += (_, _) =>
        {
            folder.BeginRename();
            // ShowDialog blocks until the rename window closes. Editing mode is then cleared
            // whatever the outcome.
            new RenameFolderWindow(folder, _vm.RenameFavoriteFolderCommand, _vm.ResetFavoriteFolderNameCommand) { Owner = this }.ShowDialog();
            folder.IsEditing = false;
        };

        var groups = _vm.FolderGroups.Select(g => new GroupMenuEntry(g.Id, g.Name, g.ColorHex)).ToList();
        ShowMenu(sender, e, new object[]
        {
            new MenuItem { Header = "Copiar caminho", Command = folder.CopyPathCommand },
            rename,
            new MenuItem { Header = "Definir como padrão", Command = _vm.SetDefaultFolderCommand, CommandParameter = folder.Id },
            GroupMenuBuilder.CreateColorSubmenu("Cor", folder.ColorHex, folder.Id, _vm.SetFolderColorCommand),
            GroupMenuBuilder.CreateMoveToGroupSubmenu("Mover para o grupo", folder.Id, folder.GroupId, groups,
                _vm.AssignFolderToGroupCommand,
                () => PromptGroupName("Novo grupo de pastas", "Criar", string.Empty,
                    name => _vm.CreateFolderGroupCommand.ExecuteAsync(new CreateGroupRequest(name, null, folder.Id)))),
            new Separator(),
            new MenuItem { Header = "Remover dos favoritos", Command = _vm.ConfirmRemoveFavoriteFolderCommand, CommandParameter = folder },
        });
    }

    private void OnFolderGroupRightClick(object sender, MouseButtonEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FolderGroupViewModel group)
            return;

        ShowMenu(sender, e, GroupMenuBuilder.CreateGroupActionItems(group.ColorHex, group.Id, _vm.SetFolderGroupColorCommand,
            () => PromptGroupName("Renomear grupo", "Salvar", group.Name,
                name => _vm.RenameFolderGroupCommand.ExecuteAsync(new RenameRequest(group.Id, name))),
            () => _vm.DeleteFolderGroupCommand.Execute(group.Id)));
    }
}
