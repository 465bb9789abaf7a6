/*
 * Downloads a registered 300000-byte setup with PayloadDownloader into a test folder and checks
 * the result file, the requests the GitHubReleases handler recorded and the progress reports. The
 * tests cover a fresh download, a resume from a partial file, reuse of a complete file, and a
 * digest mismatch.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jarvis.Launcher.Stubs;
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class DownloadingTests : TestFolder
{
    private const string Url = "https://github.com/RalbeBex/Jarvis-Assistant/releases/download/v1.2.3/Jarvis-Assistant-1.2.3-Setup-win-x64.exe";
    private readonly GitHubReleases _service = new();
    /// <summary>
    /// The byte pattern depends on each byte's position, so a resume at a wrong offset would change
    /// the file.
    /// </summary>
    private readonly byte[] _bytes = Enumerable.Range(0, 300000).Select(i => (byte)(i * 7 + i / 256)).ToArray();
    private readonly Reports<TransferProgress> _progress = new();

    private string Folder => Path.Combine(Root, "downloads");
    private string Final => Path.Combine(Folder, "Jarvis-Assistant-1.2.3-Setup-win-x64.exe");

    private async Task<ReleaseAsset> AssetAsync()
    {
        _service.Add("v1.2.3", false, ("Jarvis-Assistant-1.2.3-Setup-win-x64.exe", _bytes));
        return (await OnlyReleaseAsync(_service)).Setup!;
    }

    private async Task<string> DownloadAsync(ReleaseAsset asset)
    {
        // disposeHandler is false, so disposing the downloader's client leaves _service usable for
        // the assertions that follow.
        using var downloader = new PayloadDownloader(new HttpClient(_service, disposeHandler: false));
        return await downloader.DownloadAsync(asset, Folder, _progress, default);
    }

    [Fact]
    public async Task FreshDownloadWritesTheVerifiedFile()
    {
        var path = await DownloadAsync(await AssetAsync());
        Assert.Equal(Final, path);
        Assert.Equal(_bytes, File.ReadAllBytes(path));
        // One request with nothing after the space means it carried no Range header.
        Assert.Equal(new[] { Url + " " }, _service.Downloads);
        Assert.Equal(_bytes.Length, _progress.Items.Last().Bytes);
        Assert.False(File.Exists(Final + ".partial"));
    }

    [Fact]
    public async Task PartialFileResumesWithARangeRequest()
    {
        var asset = await AssetAsync();
        Directory.CreateDirectory(Folder);
        // A 100000-byte ".partial" file must lead to a single request starting at byte 100000, and
        // the joined file must match the source.
        File.WriteAllBytes(Final + ".partial", _bytes.Take(100000).ToArray());
        Assert.Equal(_bytes, File.ReadAllBytes(await DownloadAsync(asset)));
        Assert.Equal(new[] { Url + " bytes=100000-" }, _service.Downloads);
    }

    [Fact]
    public async Task CompleteFileIsReusedWithoutARequest()
    {
        var asset = await AssetAsync();
        Directory.CreateDirectory(Folder);
        // A complete file under the final name is verified and reused, with one progress report of
        // its full size and no request.
        File.WriteAllBytes(Final, _bytes);
        Assert.Equal(Final, await DownloadAsync(asset));
        Assert.Empty(_service.Downloads);
        Assert.Equal(_bytes.Length, _progress.Items.Single().Bytes);
    }

    [Fact]
    public async Task WrongDigestThrowsAndLeavesNoFile()
    {
        var asset = await AssetAsync();
        // An all-zero digest can't match, so the download must throw and remove both the partial
        // and the final file.
        asset.Hash = new string('0', 64);
        await Assert.ThrowsAsync<IOException>(() => DownloadAsync(asset));
        Assert.Empty(Directory.GetFiles(Folder));
    }
}
