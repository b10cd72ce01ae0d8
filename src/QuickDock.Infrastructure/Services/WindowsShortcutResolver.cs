/*
 * Turns a user-supplied path into a ResolvedShortcut holding a target, arguments, working folder,
 * icon path and index, description and a directory flag. Resolve first trims the path and returns
 * existing folders as they are. It then hands .lnk files to a shell-link COM object, read through
 * IPersistFile and IShellLinkW, with WScript.Shell as the second attempt, and reads the URL= line
 * of .url files. Anything else has its environment variables expanded and is treated as a file
 * whose folder becomes the working directory. Errors inside the shortcut readers are swallowed,
 * and the code falls through to the next approach.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using QuickDock.Core.Interfaces;

namespace QuickDock.Infrastructure.Services;

public class WindowsShortcutResolver : IShortcutResolver
{
    public ResolvedShortcut Resolve(string path)
    {
        // Null, empty or blank input gives an empty target with no working folder and the
        // directory flag false, instead of throwing.
        if (string.IsNullOrWhiteSpace(path)) return new ResolvedShortcut(string.Empty, null, null, null, 0, null, false);
        // Only leading and trailing double quotes and spaces are removed, so a pasted "C:\Tools"
        // becomes C:\Tools and inner quotes stay.
        var p = path.Trim('"', ' ');

        // An existing folder is its own working directory. This check uses the unexpanded path, so
        // folders written with %VAR% are only caught after expansion below.
        if (Directory.Exists(p)) return new ResolvedShortcut(p, null, p, null, 0, null, true);

        // The extension checks ignore case, so .LNK and .Url match too.
        if (p.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            // TryResolveLnk ends with its own fallback result, so a .lnk path is answered here and
            // never reaches the .url or expansion steps.
            var resolved = TryResolveLnk(p);
            if (resolved != null) return resolved;
        }
        if (p.EndsWith(".url", StringComparison.OrdinalIgnoreCase))
        {
            // A .url file without a usable URL= line gives null and drops to the generic handling
            // below.
            var resolved = TryResolveUrl(p);
            if (resolved != null) return resolved;
        }

        var expanded = Environment.ExpandEnvironmentVariables(p);
        if (Directory.Exists(expanded)) return new ResolvedShortcut(expanded, null, expanded, null, 0, null, true);

        // GetDirectoryName returns null for a root such as C:\, and that becomes an empty working
        // folder.
        var dir = Path.GetDirectoryName(expanded) ?? string.Empty;
        return new ResolvedShortcut(expanded, null, dir, null, 0, null, false);
    }

    /// <summary>
    /// Class id given to Type.GetTypeFromCLSID to create the COM object that is then used through
    /// IPersistFile and IShellLinkW.
    /// </summary>
    private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");

    /// <summary>
    /// Tries the native interfaces first and WScript.Shell second, each inside an empty catch. If
    /// neither yields a non-blank target, the shortcut file itself is returned with its own folder,
    /// so the result is never null.
    /// </summary>
    private static ResolvedShortcut? TryResolveLnk(string lnkPath)
    {
        try
        {
            var shellLinkType = Type.GetTypeFromCLSID(ClsidShellLink);
            if (shellLinkType != null)
            {
                var link = Activator.CreateInstance(shellLinkType);
                if (link is IPersistFile persistFile)
                {
                    // The file must be loaded before any IShellLinkW getter is called, or the
                    // getters have nothing to read.
                    persistFile.Load(lnkPath, 0);

                    if (link is IShellLinkW shellLinkW)
                    {
                        // Each getter fills a preallocated StringBuilder whose capacity is passed
                        // as the character limit: 1024, or 2048 for arguments. The raw-path flag
                        // can leave %VAR% tokens in the target, which is why it is expanded below.
                        var sb = new StringBuilder(1024); shellLinkW.GetPath(sb, sb.Capacity, IntPtr.Zero, SlgpRawPath | SlgpUncPriority);
                        var args = new StringBuilder(2048); shellLinkW.GetArguments(args, args.Capacity);
                        var startIn = new StringBuilder(1024); shellLinkW.GetWorkingDirectory(startIn, startIn.Capacity);
                        var desc = new StringBuilder(1024); shellLinkW.GetDescription(desc, desc.Capacity);
                        var iconPath = new StringBuilder(1024); shellLinkW.GetIconLocation(iconPath, iconPath.Capacity, out int iconIdx);

                        string target = sb.ToString().Trim();
                        string argsStr = args.ToString().Trim();
                        string startInStr = startIn.ToString().Trim();
                        string descStr = desc.ToString().Trim();
                        string iconStr = iconPath.ToString().Trim();

                        if (!string.IsNullOrEmpty(target))
                        {
                            string expandedTarget = Environment.ExpandEnvironmentVariables(target);
                            bool isDir = Directory.Exists(expandedTarget);

                            // With no Start in folder, a shortcut to an existing file uses that
                            // file's folder, e.g. C:\Apps\tool.exe gives C:\Apps. Folders and
                            // missing targets keep no working directory.
                            if (string.IsNullOrEmpty(startInStr) && !isDir && File.Exists(expandedTarget))
                            {
                                startInStr = Path.GetDirectoryName(expandedTarget) ?? string.Empty;
                            }

                            // Blank strings become null so callers can test for absence. The icon
                            // index is passed through even when the icon path is empty.
                            return new ResolvedShortcut(
                                expandedTarget,
                                string.IsNullOrEmpty(argsStr) ? null : argsStr,
                                string.IsNullOrEmpty(startInStr) ? null : startInStr,
                                string.IsNullOrEmpty(iconStr) ? null : iconStr,
                                iconIdx,
                                string.IsNullOrEmpty(descStr) ? null : descStr,
                                isDir
                            );
                        }
                    }
                }
            }
        }
        catch { }

        // Fallback to dynamic WScript.Shell if native interop yields no target or throws exception
        try
        {
            // The object is late-bound through dynamic, so no interop types are declared.
            // GetTypeFromProgID returns null when the ProgID is not registered.
            Type? wshType = Type.GetTypeFromProgID("WScript.Shell");
            if (wshType != null)
            {
                dynamic? wsh = Activator.CreateInstance(wshType);
                if (wsh != null)
                {
                    try
                    {
                        // Save is never called on the returned object, so the .lnk file is only
                        // read.
                        dynamic lnk = wsh.CreateShortcut(lnkPath);
                        try
                        {
                            string target = lnk.TargetPath;
                            string args = lnk.Arguments;
                            string startIn = lnk.WorkingDirectory;
                            string icon = lnk.IconLocation;
                            string desc = lnk.Description;

                            // Here the target is trimmed only after the blank check, and the other
                            // fields are used untrimmed.
                            if (!string.IsNullOrWhiteSpace(target))
                            {
                                var expandedTarget = Environment.ExpandEnvironmentVariables(target.Trim());
                                var isDir = Directory.Exists(expandedTarget);
                                
                                if (string.IsNullOrEmpty(startIn) && !isDir && File.Exists(expandedTarget))
                                {
                                    startIn = Path.GetDirectoryName(expandedTarget) ?? string.Empty;
                                }
                                
                                string? iconPath = null;
                                int iconIdx = 0;
                                // IconLocation arrives as path,index. For example,
                                // C:\App\app.exe,2 gives path C:\App\app.exe and index 2; a
                                // missing or non-numeric index leaves 0.
                                if (!string.IsNullOrWhiteSpace(icon))
                                {
                                    var parts = icon.Split(',');
                                    iconPath = parts[0].Trim();
                                    if (parts.Length > 1 && int.TryParse(parts[1].Trim(), out int idx))
                                    {
                                        iconIdx = idx;
                                    }
                                }
                                
                                return new ResolvedShortcut(
                                    expandedTarget, 
                                    string.IsNullOrEmpty(args) ? null : args, 
                                    string.IsNullOrEmpty(startIn) ? null : startIn, 
                                    iconPath,
                                    iconIdx,
                                    string.IsNullOrEmpty(desc) ? null : desc, 
                                    isDir
                                );
                            }
                        }
                        finally
                        {
                            // Both COM objects are released in finally blocks, inner first, so
                            // their references are dropped even when a property read throws; the
                            // outer catch then swallows that error.
                            Marshal.FinalReleaseComObject(lnk);
                        }
                    }
                    finally
                    {
                        Marshal.FinalReleaseComObject(wsh);
                    }
                }
            }
        }
        catch { }

        // Reached when both attempts fail or give a blank target. The .lnk path itself becomes a
        // non-directory target.
        return new ResolvedShortcut(lnkPath, null, Path.GetDirectoryName(lnkPath) ?? string.Empty, null, 0, null, false);
    }

    /// <summary>
    /// Returns the value of the first URL= line with a non-empty value, matching the key
    /// case-insensitively, as the target with no working folder. A missing file, a read error or no
    /// such line gives null.
    /// </summary>
    private static ResolvedShortcut? TryResolveUrl(string urlFilePath)
    {
        try
        {
            if (File.Exists(urlFilePath))
            {
                var lines = File.ReadAllLines(urlFilePath);
                foreach (var line in lines)
                {
                    if (line.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))
                    {
                        // Substring(4) drops exactly the four characters of URL=, and Trim removes
                        // whitespace around the value.
                        var url = line.Substring(4).Trim();
                        if (!string.IsNullOrEmpty(url))
                        {
                            return new ResolvedShortcut(url, null, null, null, 0, null, false);
                        }
                    }
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// ComImport interfaces map methods to native slots by declaration order, so every method, used
    /// or not, must keep its place even though only Load is called.
    /// </summary>
    [ComImport]
    [Guid("0000010b-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPersistFile
    {
        void GetClassID(out Guid pClassID);
        void IsDirty();
        void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
        void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
        void SaveCompleted([MarshalAs(UnmanagedType.LPWStr)] string pszFileName);
        void GetCurFile([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder ppszFileName);
    }

    /// <summary>
    /// The same ordering rule applies here: removing or reordering any member would shift later
    /// slots and make the getters above call the wrong native method.
    /// </summary>
    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cchMaxPath, IntPtr pfd, uint fFlags);
        void GetIDList(out IntPtr ppidl);
        void SetIDList(IntPtr pidl);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cchMaxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cchMaxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cchMaxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
        void GetHotkey(out short pwHotkey);
        void SetHotkey(short wHotkey);
        void GetShowCmd(out int piShowCmd);
        void SetShowCmd(int iShowCmd);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cchIconPath, out int piIcon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
        void Resolve(IntPtr hwnd, uint fFlags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
    }

    /// <summary>
    /// Combined with SlgpUncPriority into 0x0006 for the GetPath call.
    /// </summary>
    private const uint SlgpRawPath = 0x0004;
    private const uint SlgpUncPriority = 0x0002;
}
