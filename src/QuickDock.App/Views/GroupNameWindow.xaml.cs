/*
 * Shows a modal name prompt that passes the trimmed text to an async submit delegate supplied by
 * the caller. The dialog closes only when that delegate returns null. A non-null string, or a
 * thrown exception's message, is shown as an error and the dialog stays open for another try.
 * Prompt builds the window, sets its owner and blocks until it closes. StatusAsError turns a blank
 * status into null so that a status string can act as the submit result.
 */
using System.Windows;
using System.Windows.Input;

namespace QuickDock.App.Views;

public partial class GroupNameWindow : Window
{
    private readonly Func<string, Task<string?>> _submit;
    /// <summary>
    /// Blocks re-entry while a submit is awaited, so repeated clicks cannot start overlapping
    /// submits; it is cleared in finally so a retry is possible after an error.
    /// </summary>
    private bool _busy;

    private GroupNameWindow(string title, string actionText, string initialName, Func<string, Task<string?>> submit)
    {
        InitializeComponent();
        _submit = submit ?? throw new ArgumentNullException(nameof(submit));
        TitleText.Text = title;
        ActionButton.Content = actionText;
        NameTextBox.Text = initialName ?? string.Empty;
        Loaded += (_, _) =>
        {
            NameTextBox.Focus();
            NameTextBox.SelectAll();
        };
    }

    public static void Prompt(Window owner, string title, string actionText, string initialName, Func<string, Task<string?>> submit)
    {
        var window = new GroupNameWindow(title, actionText, initialName, submit) { Owner = owner };
        window.ShowDialog();
    }

    /// <summary>
    /// For example, "" or "  " gives null, which means success, while "Name taken" is returned as
    /// the error text.
    /// </summary>
    public static string? StatusAsError(string status)
        => string.IsNullOrWhiteSpace(status) ? null : status;

    private async void OnSaveClick(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        _busy = true;
        ActionButton.IsEnabled = false;
        try
        {
            // A null result means success, and setting DialogResult closes the modal window so
            // ShowDialog in Prompt returns.
            var error = await _submit(NameTextBox.Text.Trim());
            if (error is null)
                DialogResult = true;
            else
                ShowError(error);
        }
        catch (Exception ex)
        {
            // An exception from the delegate is shown like a returned error, and the dialog stays
            // open.
            ShowError(ex.Message);
        }
        finally
        {
            _busy = false;
            ActionButton.IsEnabled = true;
        }
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Clicks that start on a header button are ignored so the button still works instead of
        // starting a window drag.
        if (e.ButtonState != MouseButtonState.Pressed || e.OriginalSource is System.Windows.Controls.Button)
            return;
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
