/*
 * Installs from a setup script placed in the version's cache folder, then checks that the store
 * sees version 1.2.3, that the app launches and that clearing the download empties the cache. A
 * second test checks the exception for a failing installer.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Jarvis.Launcher.Stubs;
using Xunit;

namespace Jarvis.Launcher.Tests;

public sealed class InstallingTests : TestFolder
{
    private readonly InstallerService _installer = new();
    private string Folder => Path.Combine(Root, "Jarvis Assistant");

    [Fact]
    public async Task SetupInstallsTheAppThatLaunchesAndTheDownloadIsCleared()
    {
        // The setup script comes from the test output folder and is served by the handler, so its
        // size and digest match the cached copy.
        var setup = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "jarvis-setup"));
        var service = new GitHubReleases();
        service.Add("v1.2.3", false, ("Jarvis-Assistant-1.2.3-Setup-win-x64.exe", Encoding.UTF8.GetBytes(setup)));
        var release = await OnlyReleaseAsync(service);
        var cache = Path.Combine(InstallationStore.CacheDirectory, "1.2.3");
        WriteProgram(Path.Combine(cache, release.SetupName), setup);

        // false says nothing is installed yet.
        var package = await _installer.PrepareAsync(release, false, cache, new Reports<TransferProgress>(),
            new Reports<string>(), default);
        await _installer.InstallAsync(package, Folder);
        var store = new InstallationStore();
        store.SetDirectory(Folder);
        Assert.Equal(new Version(1, 2, 3), store.InstalledVersion);
        store.Launch();
        var mark = Path.Combine(Folder, "launched");
        // Polls up to 100 times at 100 ms, about ten seconds, for the mark file that the launched
        // app is expected to write.
        for (var i = 0; i < 100 && !File.Exists(mark); i++) Thread.Sleep(100);
        Assert.True(File.Exists(mark));
        InstallerService.ClearCompletedDownload(release);
        Assert.Empty(Directory.GetFiles(cache));
    }

    /// <summary>
    /// The accepted code 3010 can't be given here: exit codes on Linux are 8 bits wide.
    /// </summary>
    [Fact]
    public async Task ErrorCodeGivesTheExceptionNamingTheLog()
    {
        var failing = Path.Combine(Root, "failing.exe");
        // A shell script that exits with 5 acts as the failing installer.
        WriteProgram(failing, "#!/bin/sh\nexit 5\n");
        var error = await Assert.ThrowsAsync<IOException>(() => _installer.InstallAsync(failing, Folder));
        Assert.Contains("код 5", error.Message);
        // The message must name both the exit code and the installation log in the launcher
        // folder.
        Assert.Contains(Path.Combine(InstallationStore.LauncherDirectory, "installation.log"), error.Message);
    }
}
