/*
 * Three severity levels a dialog can carry, from informational up to dangerous.
 */
namespace QuickDock.Core.Enums;

public enum DialogSeverity
{
    Info,
    Warning,
    Danger
}
