/*
 * Each instance creates its own temporary directory under a fixed prefix, and `File` joins a name
 * onto it. `Dispose` deletes the whole tree and ignores IOException, so a file still in use does
 * not fail the test.
 */
namespace QuickDock.Tests;

/// <summary>Pasta temporária apagada ao fim do teste.</summary>
public sealed class TempFolder : IDisposable
{
    public string Path { get; } = Directory.CreateTempSubdirectory("quickdock-tests-").FullName;

    /// <summary>
    /// The `Path` property hides the class of the same name, so the class is written out in full.
    /// </summary>
    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
