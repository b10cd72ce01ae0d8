/*
 * Writes text to a file so readers see either the old or the new content, never a partial file.
 * Each call writes the whole content to a sibling ".tmp" file and forces it to disk, then swaps it
 * in. It uses File.Replace when the destination exists, which also moves the previous file to
 * ".bak", and File.Move when it does not. If any step throws before the swap finishes, the
 * leftover temp file is deleted and the exception propagates. The async and sync methods follow
 * the same steps and use the same temp and backup names.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace QuickDock.Infrastructure.Persistence;

/// <summary>
/// Atomic file writer that keeps a backup of the replaced file.
/// Uses write-then-replace pattern with automatic cleanup.
/// </summary>
public static class AtomicFileWriter
{
    public static async Task WriteAtomicAsync(
        string destinationFilePath, 
        string content, 
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFilePath);
        ArgumentNullException.ThrowIfNull(content);

        var directory = Path.GetDirectoryName(destinationFilePath) 
            ?? throw new InvalidOperationException($"Nao foi possivel determinar o diretorio pai de '{destinationFilePath}'.");
        
        // CreateDirectory also creates any missing intermediate directories.
        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        // For "C:\data\settings.json" this gives "C:\data\settings.json.tmp" and
        // "C:\data\settings.json.bak", both in the destination's own directory.
        var tempPath = destinationFilePath + ".tmp";
        var backupPath = destinationFilePath + ".bak";
        
        bool isCompleted = false;

        try
        {
            // Write to temp file with write-through (forces flush to disk)
            await using (var stream = new FileStream(
                tempPath, 
                new FileStreamOptions 
                { 
                    Mode = FileMode.Create, 
                    Access = FileAccess.Write, 
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough 
                }))
            {
                await using (var writer = new StreamWriter(stream))
                {
                    // The token is checked only while writing and flushing; once the temp file is
                    // complete, the swap below runs regardless.
                    await writer.WriteAsync(content.AsMemory(), ct).ConfigureAwait(false);
                    // The writer is flushed first so its buffered characters reach the stream;
                    // otherwise the disk flush below would miss them.
                    await writer.FlushAsync(ct).ConfigureAwait(false);
                    stream.Flush(flushToDisk: true);
                }
            }

            // Atomic replace with backup
            if (File.Exists(destinationFilePath))
            {
                // The previous destination becomes the backup and overwrites any older backup, so
                // only one prior version is kept.
                File.Replace(tempPath, destinationFilePath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, destinationFilePath);
            }
            
            // This is set only after the swap, so an exception or cancellation anywhere above
            // leaves it false and the finally block removes the temp file.
            isCompleted = true;
        }
        finally
        {
            // Cleanup temp file on failure
            if (!isCompleted && File.Exists(tempPath))
            {
                // Cleanup errors are swallowed so they cannot replace the exception already
                // propagating.
                try { File.Delete(tempPath); }
                catch { /* Ignore cleanup errors */ }
            }
        }
    }

    public static void WriteAtomic(string destinationFilePath, string content)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(destinationFilePath);
        ArgumentNullException.ThrowIfNull(content);

        var directory = Path.GetDirectoryName(destinationFilePath) 
            ?? throw new InvalidOperationException($"Nao foi possivel determinar o diretorio pai de '{destinationFilePath}'.");
        
        if (!Directory.Exists(directory))
            Directory.CreateDirectory(directory);

        var tempPath = destinationFilePath + ".tmp";
        var backupPath = destinationFilePath + ".bak";
        
        bool isCompleted = false;

        try
        {
            using (var stream = new FileStream(
                tempPath, 
                new FileStreamOptions 
                { 
                    Mode = FileMode.Create, 
                    Access = FileAccess.Write, 
                    Share = FileShare.None,
                    Options = FileOptions.WriteThrough 
                }))
            {
                using (var writer = new StreamWriter(stream))
                {
                    writer.Write(content);
                    writer.Flush();
                    stream.Flush(flushToDisk: true);
                }
            }

            if (File.Exists(destinationFilePath))
            {
                File.Replace(tempPath, destinationFilePath, backupPath, ignoreMetadataErrors: true);
            }
            else
            {
                File.Move(tempPath, destinationFilePath);
            }
            
            isCompleted = true;
        }
        finally
        {
            if (!isCompleted && File.Exists(tempPath))
            {
                try { File.Delete(tempPath); }
                catch { /* Ignore cleanup errors */ }
            }
        }
    }
}
