/*
 * Builds RAR volumes from chosen entries in the 1.2.3 cache folder, registers them as a release
 * and prepares the setup from them. The tests check the extracted bytes, the progress totals, the
 * rejection of an unexpected entry and reading a solid archive.
 */
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Jarvis.Launcher.Stubs;
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class PreparingTests : TestFolder
{
    private const string SetupName = "Jarvis-Assistant-1.2.3-Setup-win-x64.exe";
    /// <summary>
    /// The byte pattern repeats every 251 bytes, which does not line up with typical block sizes,
    /// so misplaced data would show.
    /// </summary>
    private readonly byte[] _setup = Enumerable.Range(0, 200000).Select(i => (byte)(i % 251)).ToArray();
    private readonly Reports<TransferProgress> _progress = new();

    private static string Cache => Path.Combine(InstallationStore.CacheDirectory, "1.2.3");

    /// <summary>
    /// Writes the parts into the release's cache folder, where DownloadAsync reuses them without
    /// the network, lists them in the release service and prepares the setup from them.
    /// </summary>
    private async Task<string> PrepareAsync(bool solid, params (string, byte[])[] entries)
    {
        Directory.CreateDirectory(Cache);
        RarVolumes.Write(Cache, "Jarvis-Assistant-1.2.3-win-x64", solid, entries);
        var service = new GitHubReleases();
        // Every file in the cache is registered, so the listed sizes and digests match the volumes
        // already on disk.
        service.Add("v1.2.3", false, Directory.GetFiles(Cache)
            .Select(path => (Path.GetFileName(path), File.ReadAllBytes(path))).ToArray());
        return await new InstallerService().PrepareAsync(await OnlyReleaseAsync(service), false, Cache, _progress,
            new Reports<string>(), default);
    }

    [Fact]
    public async Task SetupComesOutOfTheParts()
    {
        var package = await PrepareAsync(false, (SetupName, _setup));
        Assert.Equal(Path.Combine(Cache, SetupName), package);
        Assert.Equal(_setup, File.ReadAllBytes(package));
        var total = Directory.GetFiles(Cache, "*.rar").Sum(path => new FileInfo(path).Length);
        // Progress counts the bytes of the parts, so the last report must have both done and total
        // equal to the summed size of the .rar files.
        Assert.Equal((total, total), (_progress.Items.Last().Bytes, _progress.Items.Last().Total));
    }

    [Fact]
    public async Task UnexpectedFileThrowsAndLeavesNoExtractingFile()
    {
        var error = await Assert.ThrowsAsync<IOException>(() =>
            PrepareAsync(false, (SetupName, _setup), ("tool.exe", new byte[] { 7, 7, 7, 7 })));
        Assert.Contains("tool.exe", error.Message);
        // A failed extraction must leave no ".extracting" file and no setup.
        Assert.Empty(Directory.GetFiles(Cache, "*.extracting"));
        Assert.False(File.Exists(Path.Combine(Cache, SetupName)));
    }

    [Fact]
    public async Task SolidArchiveIsReadInSequence()
    {
        // The notes come before the setup in a solid archive, so the setup can only be decoded
        // after the notes entry has been read through.
        var notes = new byte[] { 35, 32, 49 };
        Assert.Equal(_setup, File.ReadAllBytes(await PrepareAsync(true, ("RELEASE-NOTES.md", notes), (SetupName, _setup))));
    }
}
