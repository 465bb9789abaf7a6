/*
 * Reads releases through ReleaseCatalog from a GitHubReleases handler that lists registered
 * releases, checking the previews filter, the newest-first order and the message given for a rate
 * limit.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jarvis.Launcher.Stubs;
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class CheckingTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test starts with an empty release list.
    /// </summary>
    private readonly GitHubReleases _service = new();

    private static (string, byte[]) Setup(string version) =>
        ("Jarvis-Assistant-" + version + "-Setup-win-x64.exe", new byte[] { 1, 2, 3 });

    [Fact]
    public async Task PreviewsSettingChangesTheListNewestFirst()
    {
        // Releases are registered out of order, so the expected lists also show the sort.
        _service.Add("v1.0.0", false, Setup("1.0.0"));
        _service.Add("v1.1.0", true, Setup("1.1.0"));
        _service.Add("v0.9.0", false, Setup("0.9.0"));
        using var catalog = new ReleaseCatalog(new HttpClient(_service));
        Assert.Equal(new[] { "1.0.0", "0.9.0" },
            (await catalog.ReadAsync(false, default)).Select(r => r.Version.ToString()));
        Assert.Equal(new[] { "1.1.0", "1.0.0", "0.9.0" },
            (await catalog.ReadAsync(true, default)).Select(r => r.Version.ToString()));
    }

    [Fact]
    public async Task RateLimitGivesTheLaunchersMessage()
    {
        _service.Add("v1.0.0", false, Setup("1.0.0"));
        _service.RateLimited = true;
        using var catalog = new ReleaseCatalog(new HttpClient(_service));
        // The handler answers 403, which ReadAsync must turn into an IOException carrying the
        // launcher's own message.
        var error = await Assert.ThrowsAsync<IOException>(() => catalog.ReadAsync(true, default));
        Assert.Equal("Сервис обновлений временно ограничил запросы. Повтори проверку позже.", error.Message);
    }
}
