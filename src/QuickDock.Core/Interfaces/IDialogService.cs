/*
 * Declares dialog calls. Confirm returns a bool and defaults to Spanish button labels and Warning
 * severity; ShowError and ShowInfo return nothing.
 */
using QuickDock.Core.Enums;

namespace QuickDock.Core.Interfaces;

public interface IDialogService
{
    bool Confirm(string title, string message, string confirmText = "Confirmar", string cancelText = "Cancelar", DialogSeverity severity = DialogSeverity.Warning);
    void ShowError(string title, string message);
    void ShowInfo(string title, string message);
}
