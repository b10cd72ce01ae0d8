/*
 * Turns a path, bare executable name, folder or URL into a PNG icon of a chosen size and returns
 * the PNG's path. ExtractIconPathAsync checks an in-memory map, then a disk file named from a hash
 * of the resolved path and size. Only after both miss does it call ExtractIconBytesAsync, which
 * gets a native icon handle from ExtractHIcon and encodes it as PNG. ResolvePath runs before any
 * key is built, so extraction, caching and invalidation share one resolved path. InvalidateCache
 * and ClearCache remove memory entries and PNG files; failures yield null and write nothing.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;
using QuickDock.Core.Enums;
using QuickDock.Core.Interfaces;
using QuickDock.Core.Models;
using QuickDock.Infrastructure.Win32;

namespace QuickDock.Infrastructure.Services;

/// <summary>
/// Extrai ícones de aplicativos e pastas via Shell32 (PrivateExtractIconsW, SHGetFileInfoW)
/// e os armazena em cache local.
/// </summary>
public class ShellIconExtractor : IIconExtractionService
{
    /// <summary>
    /// Folder for the PNG files; created in the constructor, so later writes assume it exists.
    /// </summary>
    private readonly string _cacheDirectory;
    /// <summary>
    /// Maps "resolvedPath_pixelSize" to a PNG path, ignoring case so differently cased spellings of
    /// one path share an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _pathCache = new(StringComparer.OrdinalIgnoreCase);

    public ShellIconExtractor(string? cacheDirectory = null)
    {
        // Defaults to QuickDock\Icons under the local application data folder.
        _cacheDirectory = cacheDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "QuickDock", "Icons");
        if (!Directory.Exists(_cacheDirectory))
        {
            Directory.CreateDirectory(_cacheDirectory);
        }
    }

    /// <inheritdoc />
    public async Task<string?> ExtractIconPathAsync(string targetPath, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
            return null;

        // Resolving first lets a bare name such as "notepad" and its resolved full path produce
        // the same key when the lookup finds the file.
        var expandedPath = ResolvePath(targetPath);
        var pixelSize = GetPixelSize(size);
        
        // e.g. "C:\Windows\notepad.exe_32" for Medium.
        var cacheKey = $"{expandedPath}_{pixelSize}";
        // A memory hit counts only while its file exists; a deleted file falls through to the disk
        // check and re-extraction.
        if (_pathCache.TryGetValue(cacheKey, out var cachedPath) && File.Exists(cachedPath))
        {
            return cachedPath;
        }
        
        // The file name is the first 16 hex characters of the key's SHA-256 plus the size, stable
        // across runs, so a later run finds the file again.
        var hash = ComputeHash(cacheKey);
        var diskCachePath = Path.Combine(_cacheDirectory, $"{hash}_{pixelSize}.png");
        
        if (File.Exists(diskCachePath))
        {
            // A file from an earlier run is adopted into the map without extracting again.
            _pathCache[cacheKey] = diskCachePath;
            return diskCachePath;
        }
        
        // A failure writes nothing, so the next call retries extraction.
        var bytes = await ExtractIconBytesAsync(expandedPath, size, cancellationToken);
        if (bytes == null || bytes.Length == 0)
            return null;
            
        // Any existing file at this path is overwritten.
        await File.WriteAllBytesAsync(diskCachePath, bytes, cancellationToken);
        _pathCache[cacheKey] = diskCachePath;
        
        return diskCachePath;
    }

    /// <inheritdoc />
    public Task<byte[]?> ExtractIconBytesAsync(string targetPath, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default)
    {
        // All work runs synchronously; results are wrapped in completed tasks.
        if (string.IsNullOrWhiteSpace(targetPath))
            return Task.FromResult<byte[]?>(null);

        var expandedPath = ResolvePath(targetPath);
        var pixelSize = GetPixelSize(size);

        try
        {
            // Zero means every fallback in ExtractHIcon failed.
            var hIcon = ExtractHIcon(expandedPath, pixelSize);
            if (hIcon == IntPtr.Zero)
                return Task.FromResult<byte[]?>(null);

            try
            {
                // Turns the native handle into a WPF BitmapSource; null ends with no bytes.
                var bitmapSource = IconHelper.ToBitmapSourceAndDestroy(hIcon);
                if (bitmapSource is null)
                    return Task.FromResult<byte[]?>(null);

                // Encodes the single frame as PNG in memory; these bytes are what
                // ExtractIconPathAsync writes to disk.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmapSource));
                
                using var stream = new MemoryStream();
                encoder.Save(stream);
                return Task.FromResult<byte[]?>(stream.ToArray());
            }
            catch 
            { 
                // Encoding errors yield null instead of propagating.
                return Task.FromResult<byte[]?>(null);
            }
        }
        catch 
        { 
            // Errors while obtaining the handle also yield null.
            return Task.FromResult<byte[]?>(null);
        }
    }

    /// <inheritdoc />
    public async Task<string?> GetOrCreateCachedIconAsync(ShortcutItem item, IconSizeOption size = IconSizeOption.Medium, CancellationToken cancellationToken = default)
    {
        // Se o atalho possuir um ícone personalizado configurado, utiliza-o com prioridade no cache
        if (!string.IsNullOrWhiteSpace(item.CustomIconPath) && File.Exists(Environment.ExpandEnvironmentVariables(item.CustomIconPath)))
        {
            // The custom icon wins only when its environment-expanded path exists; the raw value
            // is passed because ResolvePath expands it again, giving it its own cache key.
            return await ExtractIconPathAsync(item.CustomIconPath, size, cancellationToken);
        }

        // Otherwise the shortcut's target supplies the icon.
        return await ExtractIconPathAsync(item.TargetPath, size, cancellationToken);
    }

    /// <inheritdoc />
    public void InvalidateCache(string targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
            return;

        var expandedPath = ResolvePath(targetPath);
        // Keys start with the resolved path followed by "_" and a size, so a prefix match collects
        // entries of every size.
        var keysToRemove = _pathCache.Keys
            .Where(k => k.StartsWith(expandedPath, StringComparison.OrdinalIgnoreCase))
            .ToList();

        foreach (var key in keysToRemove)
        {
            _pathCache.TryRemove(key, out _);
        }

        // O arquivo em disco de cada tamanho também sai; senão seria devolvido de novo.
        foreach (var size in Enum.GetValues<IconSizeOption>())
        {
            var pixelSize = GetPixelSize(size);
            // Rebuilds each size's file name exactly as ExtractIconPathAsync does; delete errors
            // are ignored.
            var diskCachePath = Path.Combine(_cacheDirectory, $"{ComputeHash($"{expandedPath}_{pixelSize}")}_{pixelSize}.png");
            try { File.Delete(diskCachePath); } catch { }
        }
    }

    /// <inheritdoc />
    public void ClearCache()
    {
        // Memory first, then every .png in the folder; files that cannot be deleted are skipped
        // and folder errors are swallowed.
        _pathCache.Clear();
        try
        {
            if (Directory.Exists(_cacheDirectory))
            {
                foreach (var file in Directory.GetFiles(_cacheDirectory, "*.png"))
                {
                    try { File.Delete(file); } catch { }
                }
            }
        }
        catch { }
    }

    /// <summary>
    /// Encontra o caminho absoluto de um executável ou diretório, procurando na pasta do Windows,
    /// em System32 e nas pastas do PATH. Retorna o caminho expandido quando nada é encontrado.
    /// </summary>
    public static string ResolvePath(string? targetPath)
    {
        if (string.IsNullOrWhiteSpace(targetPath))
            return string.Empty;

        // Trims spaces, then surrounding quotes, then expands %VARIABLES%, so a quoted
        // "%WINDIR%\notepad.exe" resolves under the Windows folder.
        var expandedPath = Environment.ExpandEnvironmentVariables(targetPath.Trim().Trim('"'));

        // Se o arquivo ou pasta existe diretamente, retorna
        if (File.Exists(expandedPath) || Directory.Exists(expandedPath))
            return expandedPath;

        // Resolve nomes simples como "powershell.exe", "notepad.exe", "explorer.exe", "cmd.exe"
        var fileName = Path.GetFileName(expandedPath);
        // A path ending in a separator has no file name to search for.
        if (string.IsNullOrEmpty(fileName))
            return expandedPath;

        // Adiciona .exe se necessário
        if (!fileName.Contains('.'))
            fileName += ".exe";

        // 1. Diretório do Windows (C:\Windows)
        var systemDir = Environment.GetFolderPath(Environment.SpecialFolder.System); // C:\Windows\System32
        // From here only the file name is searched, with ".exe" appended when it has no dot, e.g.
        // "cmd" becomes "cmd.exe"; the Windows folder is tried before System32.
        var windowsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), fileName);
        if (File.Exists(windowsDir))
            return windowsDir;

        // 2. System32
        var sys32Path = Path.Combine(systemDir, fileName);
        if (File.Exists(sys32Path))
            return sys32Path;

        // 3. Caso específico PowerShell
        if (fileName.Equals("powershell.exe", StringComparison.OrdinalIgnoreCase))
        {
            // powershell.exe sits in a subfolder of System32, so the plain System32 check misses
            // it.
            var psPath = Path.Combine(systemDir, "WindowsPowerShell\\v1.0\\powershell.exe");
            if (File.Exists(psPath))
                return psPath;
        }

        // 4. Busca nas variáveis de ambiente PATH
        var envPath = Environment.GetEnvironmentVariable("PATH");
        if (!string.IsNullOrEmpty(envPath))
        {
            // Entries are split, trimmed, unquoted and expanded; the first folder containing the
            // file wins, and an entry that throws is skipped.
            var paths = envPath.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            foreach (var p in paths)
            {
                try
                {
                    var cleanP = Environment.ExpandEnvironmentVariables(p.Trim('"'));
                    if (Directory.Exists(cleanP))
                    {
                        var testPath = Path.Combine(cleanP, fileName);
                        if (File.Exists(testPath))
                            return testPath;
                    }
                }
                catch { }
            }
        }

        // Nothing found: the expanded input is returned, so ExtractHIcon can still try its
        // extension and generic fallbacks.
        return expandedPath;
    }

    private static IntPtr ExtractHIcon(string path, int pixelSize)
    {
        uint flags = NativeMethods.SHGFI_ICON;
        // Small (24 px) asks the shell for its small icon; other sizes get the shell's large icon.
        if (pixelSize <= 24)
            flags |= NativeMethods.SHGFI_SMALLICON;

        // 1. Se é arquivo executável, dll ou ícone, tenta extrair com alta qualidade e redimensionamento nativo do Windows
        if (File.Exists(path))
        {
            // Only these extensions go through PrivateExtractIconsW, which renders icon index 0 at
            // exactly pixelSize, e.g. 48 x 48 for Large.
            if (path.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ||
                path.EndsWith(".ico", StringComparison.OrdinalIgnoreCase))
            {
                var hIcons = new IntPtr[1];
                var iconIds = new uint[1];
                // Requests one icon; a positive count with a non-zero handle is a success.
                var count = NativeMethods.PrivateExtractIconsW(path, 0, pixelSize, pixelSize, hIcons, iconIds, 1, 0);
                if (count > 0 && hIcons[0] != IntPtr.Zero)
                    return hIcons[0];
            }
        }

        // 2. Fallback Shell32 genérico para arquivos (SHGetFileInfoW)
        var shinfo = new NativeMethods.SHFILEINFOW();
        var shInfoSize = (uint)Marshal.SizeOf(shinfo);
        // Without SHGFI_USEFILEATTRIBUTES the shell looks at the real path.
        var result = NativeMethods.SHGetFileInfoW(path, 0, ref shinfo, shInfoSize, flags);
        if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
            return shinfo.hIcon;

        // 3. Fallback para diretórios e pastas (SHGetFileInfoW com FILE_ATTRIBUTE_DIRECTORY)
        if (Directory.Exists(path))
        {
            shinfo = new NativeMethods.SHFILEINFOW();
            // With SHGFI_USEFILEATTRIBUTES and the directory attribute the shell supplies the
            // generic folder icon without reading the folder.
            result = NativeMethods.SHGetFileInfoW(path, NativeMethods.FILE_ATTRIBUTE_DIRECTORY, ref shinfo, shInfoSize, flags | NativeMethods.SHGFI_USEFILEATTRIBUTES);
            if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
                return shinfo.hIcon;
        }

        // 4. Fallback para URLS
        if (path.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            shinfo = new NativeMethods.SHFILEINFOW();
            // URLs take the icon associated with ".html".
            result = NativeMethods.SHGetFileInfoW(".html", NativeMethods.FILE_ATTRIBUTE_NORMAL, ref shinfo, shInfoSize, flags | NativeMethods.SHGFI_USEFILEATTRIBUTES);
            if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
                return shinfo.hIcon;
        }

        // 5. Fallback para extensões conhecidas
        var ext = Path.GetExtension(path);
        if (!string.IsNullOrWhiteSpace(ext))
        {
            shinfo = new NativeMethods.SHFILEINFOW();
            // Only the extension is passed, so a missing file still gets its type's associated
            // icon.
            result = NativeMethods.SHGetFileInfoW(ext, NativeMethods.FILE_ATTRIBUTE_NORMAL, ref shinfo, shInfoSize, flags | NativeMethods.SHGFI_USEFILEATTRIBUTES);
            if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
                return shinfo.hIcon;
        }

        // 6. Fallback genérico de emergência para arquivos desconhecidos
        shinfo = new NativeMethods.SHFILEINFOW();
        // Last resort: the generic executable icon.
        result = NativeMethods.SHGetFileInfoW(".exe", NativeMethods.FILE_ATTRIBUTE_NORMAL, ref shinfo, shInfoSize, flags | NativeMethods.SHGFI_USEFILEATTRIBUTES);
        if (result != IntPtr.Zero && shinfo.hIcon != IntPtr.Zero)
            return shinfo.hIcon;

        // Zero makes every caller return null.
        return IntPtr.Zero;
    }

    /// <summary>
    /// Unknown enum values fall back to 32 px, the Medium size.
    /// </summary>
    private static int GetPixelSize(IconSizeOption size) => size switch
    {
        IconSizeOption.Small => 24,
        IconSizeOption.Medium => 32,
        IconSizeOption.Large => 48,
        IconSizeOption.ExtraLarge => 64,
        _ => 32
    };
    
    private static string ComputeHash(string input)
    {
        // SHA-256 of the UTF-8 key as lower-case hex, cut to 16 characters (64 bits).
        return Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant().Substring(0, 16);
    }
}
