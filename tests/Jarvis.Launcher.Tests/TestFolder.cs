using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Jarvis.Launcher.Stubs;
using Xunit;

// The tests point the process-wide LocalApplicationData at their own folders, so they run one at
// a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Jarvis.Launcher.Tests;

/// <summary>
/// A temporary folder that stands in for LocalApplicationData, which Mono takes from XDG_DATA_HOME
/// at each call; it is removed when the test ends.
/// </summary>
public abstract class TestFolder : IDisposable
{
    private readonly string? _saved = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
    protected readonly string Root = Path.Combine(Path.GetTempPath(), "jarvis-tests-" + Guid.NewGuid().ToString("N"));

    protected TestFolder()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Root);
    }

    /// <summary>
    /// Writes a file with its run bit set, as a downloaded setup that Process.Start can run.
    /// </summary>
    protected static void WriteProgram(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        using var chmod = Process.Start("chmod", "+x \"" + path + "\"")!;
        chmod.WaitForExit();
    }

    /// <summary>
    /// Reads the one release registered in the stand-in through ReleaseCatalog, as the window does.
    /// </summary>
    internal static async Task<ReleaseInfo> OnlyReleaseAsync(GitHubReleases service)
    {
        using var catalog = new ReleaseCatalog(new HttpClient(service, disposeHandler: false));
        return (await catalog.ReadAsync(false, default)).Single();
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _saved);
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// Keeps every report in order, at once, unlike Progress, which posts them to a context.
/// </summary>
internal sealed class Reports<T> : IProgress<T>
{
    public System.Collections.Generic.List<T> Items { get; } = new();
    public void Report(T value)
    {
        lock (Items) Items.Add(value);
    }
}
