/*
 * Starts a ShortcutItem through the Windows shell. Launch expands environment variables in the
 * target, arguments and working directory, picks the program and its arguments by item type,
 * chooses a working directory, and returns true only when Process.Start returns a process. No
 * exception from starting escapes, and LaunchAsync runs the same work on the thread pool.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;

namespace QuickDock.Infrastructure.Services;

public class SystemShortcutLauncher : IShortcutLauncher
{
    public bool Launch(ShortcutItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // A blank target returns false without throwing.
        if (string.IsNullOrWhiteSpace(item.TargetPath))
        {
            return false;
        }

        var expandedTarget = Environment.ExpandEnvironmentVariables(item.TargetPath.Trim());
        var expandedArgs = string.IsNullOrWhiteSpace(item.Arguments)
            ? string.Empty
            : Environment.ExpandEnvironmentVariables(item.Arguments.Trim());
        var expandedWorkingDirectory = string.IsNullOrWhiteSpace(item.WorkingDirectory)
            ? string.Empty
            : Environment.ExpandEnvironmentVariables(item.WorkingDirectory.Trim());

        // The shell is needed for the runas verb and for opening URLs and documents by file
        // association.
        var startInfo = new ProcessStartInfo
        {
            UseShellExecute = true,
        };

        if (item.RunAsAdmin)
        {
            // This verb asks the user for elevation; a declined prompt surfaces as the
            // Win32Exception caught below.
            startInfo.Verb = "runas";
        }

        switch (item.Type)
        {
            case ShortcutType.Url:
                startInfo.FileName = expandedTarget;
                break;
            case ShortcutType.Folder:
                // An existing folder opens in Explorer with the path quoted, so spaces survive;
                // any other value goes to the shell unchanged.
                if (Directory.Exists(expandedTarget))
                {
                    startInfo.FileName = "explorer.exe";
                    startInfo.Arguments = $"\"{expandedTarget}\"";
                }
                else
                {
                    startInfo.FileName = expandedTarget;
                }

                break;
            case ShortcutType.Command:
                startInfo.FileName = "cmd.exe";
                // The target is not quoted. With target "dir" and no arguments, the text is "/c
                // dir ", which Trim turns into "/c dir".
                startInfo.Arguments = $"/c {expandedTarget} {expandedArgs}".Trim();
                break;
            default:
                startInfo.FileName = expandedTarget;
                if (!string.IsNullOrEmpty(expandedArgs))
                {
                    startInfo.Arguments = expandedArgs;
                }

                break;
        }

        // The item's directory is used only if it exists; otherwise, when the target is an
        // existing file, its parent folder is used; otherwise none is set.
        if (!string.IsNullOrWhiteSpace(expandedWorkingDirectory) && Directory.Exists(expandedWorkingDirectory))
        {
            startInfo.WorkingDirectory = expandedWorkingDirectory;
        }
        else if (File.Exists(expandedTarget))
        {
            var fallbackDirectory = Path.GetDirectoryName(expandedTarget);
            if (!string.IsNullOrWhiteSpace(fallbackDirectory) && Directory.Exists(fallbackDirectory))
            {
                startInfo.WorkingDirectory = fallbackDirectory;
            }
        }

        try
        {
            // With the shell, Process.Start can return null when no new process is started, and
            // that counts as failure. Disposing only frees the handle; the started program keeps
            // running.
            using var process = Process.Start(startInfo);
            return process is not null;
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            return false;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The token only stops a run that has not started yet; it never interrupts Launch once it is
    /// running.
    /// </summary>
    public Task<bool> LaunchAsync(ShortcutItem item, CancellationToken cancellationToken = default)
        => Task.Run(() => Launch(item), cancellationToken);
}
