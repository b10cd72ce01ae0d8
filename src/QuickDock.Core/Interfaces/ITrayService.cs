/*
 * Declares tray lifecycle and visibility, notifications with a 3000 ms default timeout, and four
 * request events; disposable.
 */
using System;

namespace QuickDock.Core.Interfaces;

public interface ITrayService : IDisposable
{
    void Initialize();
    void Show();
    void Hide();
    bool IsVisible { get; }
    void ShowNotification(string title, string message, int timeoutMs = 3000);
    event EventHandler ShowRequested;
    event EventHandler HideRequested;
    event EventHandler ExitRequested;
    event EventHandler SummonRequested;
}
