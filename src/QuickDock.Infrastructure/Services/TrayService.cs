/*
 * Owns the tray icon and its context menu and turns clicks into events for the rest of the app.
 * They are built lazily: Initialize creates the menu and a hidden icon once, and Show and
 * ShowNotification call it when needed. The three enabled menu items raise ShowRequested,
 * HideRequested and ExitRequested, and a double-click on the icon raises SummonRequested. Dispose
 * hides the icon, then frees the icon, any icon loaded from a file, and the menu.
 */
using System;
using System.IO;
using QuickDock.Core.Interfaces;
using System.Drawing;
using System.Windows.Forms;

namespace QuickDock.Infrastructure.Services;

public class TrayService : ITrayService, IDisposable
{
    private NotifyIcon? _notifyIcon;
    private ContextMenuStrip? _contextMenu;
    private bool _disposed = false;
    private readonly string? _customIconPath;

    /// <summary>
    /// False before Initialize and after Dispose.
    /// </summary>
    public bool IsVisible => _notifyIcon?.Visible ?? false;

    public event EventHandler? ShowRequested;
    public event EventHandler? HideRequested;
    public event EventHandler? SummonRequested;
    public event EventHandler? ExitRequested;

    public TrayService(string? customIconPath = null)
    {
        _customIconPath = customIconPath;
    }

    public void Initialize()
    {
        // Repeat calls do nothing once the icon exists.
        if (_notifyIcon is not null)
        {
            return;
        }

        var icon = ResolveApplicationIcon();

        _contextMenu = new ContextMenuStrip();
        // A disabled, bold header that shows the name and cannot be clicked.
        var titleItem = new ToolStripMenuItem("QuickDock")
        {
            Font = new Font(_contextMenu.Font, FontStyle.Bold),
            Enabled = false
        };
        _contextMenu.Items.Add(titleItem);
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(new ToolStripMenuItem("Mostrar Dock", null, (s, e) => ShowRequested?.Invoke(this, EventArgs.Empty)));
        _contextMenu.Items.Add(new ToolStripMenuItem("Ocultar Dock", null, (s, e) => HideRequested?.Invoke(this, EventArgs.Empty)));
        _contextMenu.Items.Add(new ToolStripSeparator());
        _contextMenu.Items.Add(new ToolStripMenuItem("Sair", null, (s, e) => ExitRequested?.Invoke(this, EventArgs.Empty)));

        // The icon starts hidden; Show or ShowNotification makes it visible.
        _notifyIcon = new NotifyIcon
        {
            Text = "QuickDock",
            Icon = icon,
            ContextMenuStrip = _contextMenu,
            Visible = false
        };

        // A double-click raises SummonRequested, a separate event from the menu's ShowRequested.
        _notifyIcon.DoubleClick += (s, e) => SummonRequested?.Invoke(this, EventArgs.Empty);
    }

    public void Show()
    {
        if (_notifyIcon is null)
        {
            Initialize();
        }

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = true;
        }
    }

    public void Hide()
    {
        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
        }
    }

    public void ShowNotification(string title, string message, int timeoutMs = 3000)
    {
        if (_notifyIcon is null)
        {
            Initialize();
        }

        if (_notifyIcon is not null)
        {
            // A balloon needs a visible icon, so the icon is shown here and stays visible
            // afterward.
            if (!_notifyIcon.Visible)
            {
                _notifyIcon.Visible = true;
            }

            _notifyIcon.ShowBalloonTip(timeoutMs, title, message, ToolTipIcon.Info);
        }
    }

    /// <summary>
    /// Tries in order the custom path, Assets\app.ico under the base directory, the icon tied to
    /// the running executable, and then the stock application icon. Any exception, such as an
    /// unreadable icon file, also falls back to the stock icon.
    /// </summary>
    private Icon ResolveApplicationIcon()
    {
        try
        {
            if (!string.IsNullOrWhiteSpace(_customIconPath) && File.Exists(_customIconPath))
            {
                return new Icon(_customIconPath);
            }

            var diskIconPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets", "app.ico");
            if (File.Exists(diskIconPath))
            {
                return new Icon(diskIconPath);
            }

            var executablePath = Environment.ProcessPath;
            if (!string.IsNullOrWhiteSpace(executablePath) && File.Exists(executablePath))
            {
                var associated = Icon.ExtractAssociatedIcon(executablePath);
                if (associated is not null)
                {
                    return associated;
                }
            }

            return SystemIcons.Application;
        }
        catch
        {
            return SystemIcons.Application;
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_notifyIcon is not null)
        {
            _notifyIcon.Visible = false;
            // The icon is captured before the NotifyIcon is disposed, so it can be freed
            // afterward.
            var icon = _notifyIcon.Icon;
            _notifyIcon.Dispose();
            _notifyIcon = null;

            // O ícone lido de arquivo tem handle próprio; o do sistema é compartilhado.
            if (icon != SystemIcons.Application)
            {
                icon?.Dispose();
            }
        }

        // The menu is disposed after the icon that refers to it, and both fields are cleared.
        _contextMenu?.Dispose();
        _contextMenu = null;
    }
}
