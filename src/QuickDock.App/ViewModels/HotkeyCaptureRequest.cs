/*
 * Carries a captured hotkey as modifier names plus a key name.
 */
namespace QuickDock.App.ViewModels;

public sealed record HotkeyCaptureRequest(
    IReadOnlyList<string> Modifiers,
    string Key);
