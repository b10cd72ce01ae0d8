/*
 * Edits a favorite folder's name in a dialog bound to its view model, and runs the rename, plus an
 * optional reset, through async commands passed in by the caller. Save writes the trimmed text
 * into EditName before running the rename command. After either command, the window closes only if
 * the item's RenameError is still null. A thrown exception is also written to RenameError, so
 * every failure is reported in one place and the dialog stays open. The reset button is hidden
 * when no reset command is given.
 */
using System.Windows;
using System.Windows.Input;
using QuickDock.App.ViewModels;
using CommunityToolkit.Mvvm.Input;

namespace QuickDock.App.Views;

public partial class RenameFolderWindow : Window
{
    private readonly FavoriteFolderItemViewModel _item;
    private readonly IAsyncRelayCommand<FavoriteFolderItemViewModel> _renameCommand;
    private readonly IAsyncRelayCommand<FavoriteFolderItemViewModel>? _resetCommand;

    public RenameFolderWindow(FavoriteFolderItemViewModel item,
        IAsyncRelayCommand<FavoriteFolderItemViewModel> renameCommand,
        IAsyncRelayCommand<FavoriteFolderItemViewModel>? resetCommand = null)
    {
        InitializeComponent();
        _item = item ?? throw new ArgumentNullException(nameof(item));
        _renameCommand = renameCommand ?? throw new ArgumentNullException(nameof(renameCommand));
        _resetCommand = resetCommand;
        // Bindings in the window resolve against the item.
        DataContext = _item;
        ResetButton.Visibility = _resetCommand is null ? Visibility.Collapsed : Visibility.Visible;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        NameTextBox.Focus();
        NameTextBox.SelectAll();
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is System.Windows.Controls.Button)
            return;

        try { DragMove(); } catch (InvalidOperationException) { }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The new name is placed on the item before the command runs, because the item is the
            // only argument the command receives.
            _item.EditName = NameTextBox.Text.Trim();
            await _renameCommand.ExecuteAsync(_item);
            CloseIfSucceeded();
        }
        catch (Exception ex)
        {
            // The exception message replaces any earlier error and keeps the window open.
            _item.RenameError = ex.Message;
        }
    }

    private async void OnResetClick(object sender, RoutedEventArgs e)
    {
        // This guards against a click when no reset command was supplied, even though the button
        // is then collapsed.
        if (_resetCommand is null) return;
        try
        {
            await _resetCommand.ExecuteAsync(_item);
            CloseIfSucceeded();
        }
        catch (Exception ex)
        {
            _item.RenameError = ex.Message;
        }
    }

    private void CloseIfSucceeded()
    {
        // The IsVisible check skips setting DialogResult if the window closed while the command
        // was awaited, since setting DialogResult on a closed window throws.
        if (_item.RenameError is null && IsVisible)
            DialogResult = true;
    }
}
