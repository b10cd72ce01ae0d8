/*
 * Declares hotkey registration with a callback, with or without a window handle, plus registration
 * state, last error text and a HotkeyPressed event; disposable.
 */
using System;
using QuickDock.Core.Models;

namespace QuickDock.Core.Interfaces;

public interface IHotkeyService : IDisposable
{
    bool IsRegistered { get; }
    string? LastError { get; }
    bool Register(HotkeySettings settings, Action onHotkeyPressed);
    bool Register(nint windowHandle, HotkeySettings settings, Action onHotkeyPressed);
    bool Unregister();
    event EventHandler? HotkeyPressed;
}
