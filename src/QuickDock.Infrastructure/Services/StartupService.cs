using Microsoft.Win32;
using QuickDock.Core.Interfaces;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Iniciar com o Windows: o valor "QuickDock" na chave Run do usuário atual aponta para o
/// executável, com " --minimized" quando o dock deve começar oculto na bandeja.
/// </summary>
public sealed class StartupService : IStartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "QuickDock";
    public const string MinimizedArgument = "--minimized";

    public bool IsStartupEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: false);
        return key?.GetValue(ValueName) is string command && !string.IsNullOrWhiteSpace(command);
    }

    public void SetStartup(bool enable, bool startMinimized = false)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey, writable: true);
        if (!enable)
        {
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            return;
        }

        var command = $"\"{Environment.ProcessPath}\"" + (startMinimized ? " " + MinimizedArgument : string.Empty);
        key.SetValue(ValueName, command);
    }
}
