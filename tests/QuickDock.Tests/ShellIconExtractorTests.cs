using System.Security.Cryptography;
using System.Text;
using QuickDock.Infrastructure.Services;

namespace QuickDock.Tests;

public class ShellIconExtractorTests
{
    [Fact]
    public async Task InvalidatingATargetDropsItsIconFileFromDisk()
    {
        using var data = new TempFolder();
        var target = data.File("app.exe");
        File.WriteAllText(target, string.Empty);
        var cache = Directory.CreateDirectory(data.File("Icons")).FullName;

        // Ícone já extraído numa execução anterior, no nome que o cache dá a (alvo, 32 px).
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{target}_32"))).ToLowerInvariant()[..16];
        var cached = Path.Combine(cache, $"{hash}_32.png");
        File.WriteAllBytes(cached, new byte[] { 1 });
        var extractor = new ShellIconExtractor(cache);
        // The target is an empty file, so getting this path back shows the cached file was reused,
        // not extracted.
        Assert.Equal(cached, await extractor.ExtractIconPathAsync(target));

        // O alvo entre aspas resolve para a mesma chave.
        extractor.InvalidateCache($"\"{target}\"");
        Assert.False(File.Exists(cached));
    }
}
