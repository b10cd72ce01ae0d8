/*
 * Builds a modal message box from a title, message, button labels and a severity, and reports the
 * choice through DialogResult: true for confirm, false for cancel. Severity picks both the icon
 * geometry and the theme brush. The danger button style is applied only when a cancel choice also
 * exists. When no cancel text is given, the cancel button is hidden and confirm takes its IsCancel
 * role, so Escape still has a button to act on.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using QuickDock.Core.Enums;

namespace QuickDock.App.Views;

public partial class MessageDialogWindow : Window
{
    // Path data for severity glyphs. Kept in code behind so the window's
    // behaviour and the Path Data are obvious at a glance.
    private const string InfoIcon =
        "M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm1 15h-2v-6h2v6zm0-8h-2V7h2v2z";
    private const string WarningIcon =
        "M1 21h22L12 2 1 21zm12-3h-2v-2h2v2zm0-4h-2v-4h2v4z";
    private const string ErrorIcon =
        "M12 2C6.47 2 2 6.47 2 12s4.47 10 10 10 10-4.47 10-10S17.53 2 12 2zm5 13.59L15.59 17 12 13.41 8.41 17 7 15.59 10.59 12 7 8.41 8.41 7 12 10.59 15.59 7 17 8.41 13.41 12 17 15.59z";

    public MessageDialogWindow(string title, string message,
        string confirmText, string? cancelText, DialogSeverity severity)
    {
        InitializeComponent();

        Title = title;
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirmText;
        // Screen readers announce the button's label as its accessible name.
        AutomationProperties.SetName(ConfirmButton, confirmText);

        // Both null and empty count as no cancel, so cancelText "" gives a single-button dialog.
        var hasCancel = !string.IsNullOrEmpty(cancelText);
        if (hasCancel)
        {
            CancelButton.Content = cancelText;
            AutomationProperties.SetName(CancelButton, cancelText!);
        }
        else
        {
            CancelButton.Visibility = Visibility.Collapsed;
            CancelButton.IsCancel = false;
            // Escape now goes to the only visible button.
            ConfirmButton.IsCancel = true;
        }

        // Severity drives both the icon glyph and the accent color.
        var brushKey = severity switch
        {
            DialogSeverity.Warning => "QD.Brush.Warning",
            DialogSeverity.Danger => "QD.Brush.Error",
            _ => "QD.Brush.Accent"
        };
        // FindResource throws if the key is not found in the reachable resources. Any severity
        // other than Warning or Danger falls through to the accent brush and the info glyph.
        SeverityIcon.Fill = (Brush)FindResource(brushKey);
        SeverityIcon.Data = Geometry.Parse(severity switch
        {
            DialogSeverity.Warning => WarningIcon,
            DialogSeverity.Danger => ErrorIcon,
            _ => InfoIcon
        });

        // A Danger dialog with only one acknowledgement button keeps the default confirm style,
        // because it offers no choice to warn against.
        if (severity == DialogSeverity.Danger && hasCancel)
        {
            ConfirmButton.Style = (Style)FindResource("MessageDialog.DangerButton");
        }

        // Focus is set once the window has loaded, so the first key press goes to confirm.
        Loaded += (_, _) => ConfirmButton.Focus();
    }

    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;

    private void OnHeaderMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState != MouseButtonState.Pressed) return;
        // DragMove throws InvalidOperationException when the primary button is not down, and that
        // exception is swallowed here.
        try { DragMove(); } catch (InvalidOperationException) { }
    }
}
