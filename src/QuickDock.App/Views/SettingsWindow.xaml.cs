using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using QuickDock.App.Menus;
using QuickDock.App.ViewModels;

namespace QuickDock.App.Views;

/// <summary>
/// Janela de configurações: geral, aparência, tecla de atalho, atalhos e pastas. A captura
/// da tecla de atalho e os menus de cor/grupo dependem da janela e ficam aqui.
/// </summary>
public partial class SettingsWindow : Window
{
    private readonly SettingsViewModel _vm;

    public SettingsWindow(SettingsViewModel viewModel)
    {
        InitializeComponent();
        // A null view model throws here, before any binding sees it.
        _vm = viewModel ?? throw new ArgumentNullException(nameof(viewModel));
        DataContext = viewModel;
        // The view model closes the window through this event.
        viewModel.RequestClose += Close;
    }

    /// <summary>
    /// This is an async void handler: exceptions from InitializeAsync are rethrown on the
    /// dispatcher, not caught here.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) => await _vm.InitializeAsync();

    // ==================== Tecla de atalho ====================

    private void OnCaptureHotkeyClick(object sender, RoutedEventArgs e) => _vm.BeginHotkeyCapture();

    /// <summary>Durante a captura, os modificadores seguros e a tecla pressionada viram a nova combinação.</summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The preview handler sees every key pressed in the window; outside capture it leaves them
        // alone.
        if (!_vm.IsCapturingHotkey)
            return;

        // During capture every key is consumed, so Enter or Tab don't also act on the focused
        // control.
        e.Handled = true;
        // Com Alt pressionado o WPF entrega Key.System; a tecla real vem em SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        // Escape only cancels capture, so Escape itself can never be bound.
        if (key == Key.Escape)
        {
            _vm.EndHotkeyCapture();
            return;
        }

        // A press of a modifier alone is ignored; capture waits for a non-modifier key while the
        // modifiers are held.
        if (key is Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
            or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
            return;

        // Modifiers are read at the moment of the key press. Their names match
        // HotkeySettings.Modifiers; for example, Ctrl+Alt+Q gives ["Control", "Alt"] and "Q".
        var held = Keyboard.Modifiers;
        var modifiers = new List<string>();
        if (held.HasFlag(ModifierKeys.Control)) modifiers.Add("Control");
        if (held.HasFlag(ModifierKeys.Alt)) modifiers.Add("Alt");
        if (held.HasFlag(ModifierKeys.Shift)) modifiers.Add("Shift");
        if (held.HasFlag(ModifierKeys.Windows)) modifiers.Add("Win");

        // key.ToString() is the WPF Key name: "F12", "Space", or "D1" for the top-row 1.
        _vm.ApplyHotkeyCommand.Execute(new HotkeyCaptureRequest(modifiers, key.ToString()));
    }

    // ==================== Renomear pasta na lista ====================

    private void OnRenameBoxVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // The box takes focus with its text selected when it appears, so typing replaces the old
        // name.
        if (e.NewValue is true && sender is TextBox box)
        {
            box.Focus();
            box.SelectAll();
        }
    }

    /// <summary>
    /// Enter saves through the settings command, and Escape cancels on the folder item itself.
    /// </summary>
    private void OnRenameBoxKeyDown(object sender, KeyEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is not FavoriteFolderItemViewModel folder)
            return;

        if (e.Key == Key.Enter)
        {
            e.Handled = true;
            _vm.RenameFavoriteFolderCommand.Execute(folder);
        }
        else if (e.Key == Key.Escape)
        {
            e.Handled = true;
            folder.CancelRenameCommand.Execute(null);
        }
    }

    /// <summary>
    /// Losing focus also commits, so clicking elsewhere keeps the typed name.
    /// </summary>
    private void OnRenameBoxLostFocus(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.DataContext is FavoriteFolderItemViewModel folder)
            folder.CommitRenameCommand.Execute(null);
    }

    // ==================== Cor e grupo das pastas ====================

    private static void ShowMenu(object sender, IEnumerable<object> items)
        => GroupMenuBuilder.CreateContextMenu((UIElement)sender, PlacementMode.Bottom, items).IsOpen = true;

    /// <summary>Pede um nome de grupo; o erro do comando (StatusMessage) fica no próprio diálogo.</summary>
    private void PromptGroupName(string title, string actionText, string initialName, Func<string, Task> submit)
        => GroupNameWindow.Prompt(this, title, actionText, initialName, async name =>
        {
            await submit(name);
            // The status is read after the command finishes, so the dialog shows this attempt's
            // result.
            return GroupNameWindow.StatusAsError(_vm.StatusMessage);
        });

    private void OnFolderColorClick(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedFolder is { } folder)
            ShowMenu(sender, GroupMenuBuilder.CreateColorItems(folder.ColorHex, folder.Id, _vm.SetFolderColorCommand));
    }

    private void OnFolderGroupClick(object sender, RoutedEventArgs e)
    {
        if (_vm.SelectedFolder is not { } folder)
            return;

        // The menu works from a copy of the groups as they are now.
        var groups = _vm.FolderGroups.Select(g => new GroupMenuEntry(g.Id, g.Name, g.ColorHex)).ToList();
        // The "new group" entry passes folder.Id, so the group it creates receives this folder.
        ShowMenu(sender, GroupMenuBuilder.CreateMoveToGroupItems(folder.Id, folder.GroupId, groups, _vm.AssignFolderToGroupCommand,
            () => PromptGroupName("Novo grupo de pastas", "Criar", string.Empty,
                name => _vm.CreateFolderGroupCommand.ExecuteAsync(new CreateGroupRequest(name, null, folder.Id)))));
    }

    /// <summary>
    /// This creates a group with no folder attached.
    /// </summary>
    private void OnNewFolderGroupClick(object sender, RoutedEventArgs e)
        => PromptGroupName("Novo grupo de pastas", "Criar", string.Empty,
            name => _vm.CreateFolderGroupCommand.ExecuteAsync(new CreateGroupRequest(name)));

    private void OnRenameFolderGroupClick(object sender, RoutedEventArgs e)
    {
        // This acts on the group list's selection, not on SelectedFolder.
        if (FolderGroupList.SelectedItem is FolderGroupViewModel group)
            PromptGroupName("Renomear grupo", "Salvar", group.Name,
                name => _vm.RenameFolderGroupCommand.ExecuteAsync(new RenameRequest(group.Id, name)));
    }

    private void OnFolderGroupColorClick(object sender, RoutedEventArgs e)
    {
        if (FolderGroupList.SelectedItem is FolderGroupViewModel group)
            ShowMenu(sender, GroupMenuBuilder.CreateColorItems(group.ColorHex, group.Id, _vm.SetFolderGroupColorCommand));
    }
}
