using System.Windows;
using QuickDock.App.Views;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;

namespace QuickDock.App.Services;

/// <summary>
/// Exibe o modal (<see cref="MessageDialogWindow"/>) com o tema da aplicação.
/// Usa <c>ShowDialog</c>, portanto tolera ser chamado de dentro de um handler e bloqueia
/// apenas a thread da UI até confirmação — aceitável para caixas de confirmar/informar.
/// </summary>
public sealed class WpfDialogService : IDialogService
{
    public bool Confirm(string title, string message,
        string confirmText = "Confirmar", string cancelText = "Cancelar",
        DialogSeverity severity = DialogSeverity.Warning)
        => Show(title, message, confirmText, cancelText, severity);

    public void ShowError(string title, string message)
        => Show(title, message, "OK", null, DialogSeverity.Danger);

    public void ShowInfo(string title, string message)
        => Show(title, message, "OK", null, DialogSeverity.Info);

    private static bool Show(string title, string message,
        string confirmText, string? cancelText, DialogSeverity severity)
    {
        var app = Application.Current;
        // Without a running WPF application no dialog is shown, and Confirm returns false as if
        // the user had cancelled.
        if (app is null)
            return false;

        // Callers off the UI thread are marshalled synchronously with Invoke, so they get the real
        // answer back but block until the dialog closes.
        if (!app.Dispatcher.CheckAccess())
            return app.Dispatcher.Invoke(() => Show(title, message, confirmText, cancelText, severity));

        // Ancora na janela ATIVA (ou na principal), desde que esteja visível;
        // caso contrário o modal abre centralizado na tela.
        var owner = app.Windows.OfType<Window>().FirstOrDefault(w => w.IsActive) ?? app.MainWindow;
        if (owner is not null && !owner.IsVisible)
            owner = null;

        var dialog = new MessageDialogWindow(title, message, confirmText, cancelText, severity);
        if (owner is not null)
        {
            dialog.Owner = owner;
            dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        else
        {
            dialog.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
        // ShowDialog returns null or false when the window is closed without confirming, so only
        // an explicit true counts as confirmation.
        return dialog.ShowDialog() == true;
    }
}
