/*
 * Gets an installer onto disk for a release and runs it. PrepareAsync picks the update asset, the
 * single setup asset or all archive parts, downloads them one after another while reporting
 * combined progress, and returns either the downloaded .exe directly or a setup extracted from the
 * RAR and checked against its hash. ExtractSetup and HandleEntry accept only the expected
 * installer plus two known side files, write it to a temporary name with strict size checks and
 * rename it only on success. InstallAsync runs the returned package silently into the chosen
 * folder, and ClearCompletedDownload later removes the cached files for that version.
 */
using SharpCompress.Archives.Rar;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Jarvis.Launcher;

internal sealed class InstallerService
{
    public async Task<string> PrepareAsync(ReleaseInfo release, bool update, string directory,
        IProgress<TransferProgress> progress, IProgress<string> status, CancellationToken token)
    {
        // Precedence: update asset when updating and one exists, else the single setup asset, else
        // every archive part in order, so assets[0] is the first volume in the multi-part case.
        var assets = update && release.Update is not null ? new[] { release.Update }
            : release.Setup is null ? release.Parts.ToArray() : new[] { release.Setup };
        if (assets.Length == 0 || (!update && !release.HasFullPackage))
        {
            throw new IOException("У этого выпуска нет подходящего пакета установки.");
        }

        using var downloader = new PayloadDownloader();
        long completed = 0, total = assets.Sum(a => a.Size);
        foreach (var asset in assets)
        {
            status.Report("Загрузка компонентов Jarvis");
            // Copying completed into before fixes this asset's offset for the callback; with sizes
            // 100 and 50, 20 bytes into the second asset reports 120 of 150.
            var before = completed;
            var totalProgress = new Progress<TransferProgress>(p => progress.Report(new TransferProgress { Bytes = before + p.Bytes, Total = total, BytesPerSecond = p.BytesPerSecond }));
            await downloader.DownloadAsync(asset, directory, totalProgress, token);
            completed += asset.Size;
        }
        progress.Report(new TransferProgress { Bytes = total, Total = total });
        // A lone .exe asset is returned as is, skipping both extraction and the SetupHash check
        // below.
        if (assets.Length == 1 && assets[0].Name.EndsWith(".exe", StringComparison.Ordinal))
        {
            return Path.Combine(directory, assets[0].Name);
        }
        status.Report("Распаковка установщика");
        var package = await Task.Run(() => ExtractSetup(Path.Combine(directory, assets[0].Name),
            directory, release.SetupName, token), token);
        status.Report("Проверка установщика");
        if (release.SetupHash is not null &&
            !await PayloadDownloader.VerifyAsync(package, release.SetupHash, null, token))
        {
            // The mismatching file is removed so it cannot be picked up and run later.
            File.Delete(package);
            throw new IOException("Контрольная сумма установщика не совпала.");
        }
        return package;
    }

    internal static string ExtractSetup(string firstPart, string directory, string expectedName,
        CancellationToken token)
    {
        var destination = Path.Combine(directory, expectedName);
        // Data goes to the .extracting name first and only a fully checked file is renamed to
        // destination; the finally block deletes the partial file on any exception or
        // cancellation.
        var temporary = destination + ".extracting";
        var moved = false;
        var found = false;
        try
        {
            using var archive = RarArchive.OpenArchive(firstPart);
            // Solid archives have to be decompressed in order, so they are read sequentially
            // through a reader instead of opening each entry on its own.
            if (archive.IsSolid)
            {
                using var reader = archive.ExtractAllEntries();
                while (reader.MoveToNextEntry())
                {
                    HandleEntry(reader.Entry.Key, reader.Entry.IsDirectory, reader.Entry.Size,
                        reader.OpenEntryStream, expectedName, directory, temporary, ref found, token);
                }
            }
            else
            {
                foreach (var entry in archive.Entries)
                {
                    HandleEntry(entry.Key, entry.IsDirectory, entry.Size, entry.OpenEntryStream,
                        expectedName, directory, temporary, ref found, token);
                }
            }
            if (!found) throw new IOException("Установщик не найден в архиве.");
            token.ThrowIfCancellationRequested();
            // File.Move fails if the target exists, so a stale copy from an earlier run is removed
            // first.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temporary, destination);
            moved = true;
            return destination;
        }
        finally
        {
            if (!moved && File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static void HandleEntry(string key, bool isDirectory, long size, Func<Stream> open,
        string expectedName, string directory, string temporary, ref bool found,
        CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        if (isDirectory) return;
        // Only a small hash file and release notes up to 1 MiB may accompany the installer; they
        // are skipped rather than extracted.
        if (key == expectedName + ".sha256" && size is > 0 and <= 4096)
        {
            return;
        }
        if (key == "RELEASE-NOTES.md" && size is >= 0 and <= 1048576)
        {
            return;
        }
        // Any other name, or a second entry with the expected name, aborts the whole extraction.
        if (key != expectedName || found)
        {
            throw new IOException("Архив содержит неожиданный файл: " + key + "; повтор=" + found);
        }
        found = true;
        if (size <= 0 || size > 6L * 1024 * 1024 * 1024)
        {
            throw new IOException("Неверный размер установщика в архиве.");
        }
        // Requires free space for the declared size plus 128 MiB of headroom before writing
        // anything.
        PayloadDownloader.CheckSpace(directory, size + 128L * 1024 * 1024);
        using var source = open();
        using var output = new FileStream(temporary, FileMode.Create, FileAccess.Write,
            FileShare.None, 128 * 1024);
        var buffer = new byte[128 * 1024];
        long written = 0;
        while (true)
        {
            token.ThrowIfCancellationRequested();
            var read = source.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            written += read;
            // Stops as soon as the stream exceeds the declared size, so an entry that lies about
            // its size cannot fill the disk; a short stream is caught after the loop.
            if (written > size)
            {
                throw new IOException("Распакованный файл больше заявленного размера.");
            }
            output.Write(buffer, 0, read);
        }
        if (written != size) throw new IOException("Установщик распакован не полностью.");
    }

    public async Task InstallAsync(string package, string installDirectory)
    {
        var log = Path.Combine(InstallationStore.LauncherDirectory, "installation.log");
        Directory.CreateDirectory(InstallationStore.LauncherDirectory);
        var startInfo = new ProcessStartInfo(package)
        {
            UseShellExecute = true,
            WorkingDirectory = Path.GetDirectoryName(package),
            Arguments = "/SILENT /SP- /NORESTART /DIR=\"" + installDirectory +
                        "\" /LOG=\"" + log + "\""
        };
        using var process = Process.Start(startInfo) ??
                            throw new IOException("Не удалось открыть установщик.");
        // WaitForExit blocks, so it runs on the thread pool to keep the caller's thread free while
        // the installer works.
        await Task.Run(process.WaitForExit);
        // Exit code 3010 is accepted alongside 0; any other code fails with the log path included
        // in the message.
        if (process.ExitCode != 0 && process.ExitCode != 3010)
        {
            throw new IOException("Установка не завершена (код " + process.ExitCode +
                                  "). Журнал: " + log);
        }
    }

    public static void ClearCompletedDownload(ReleaseInfo release)
    {
        // The cache folder is named by the first three version parts, for example Downloads\2.1.0
        // for version 2.1.0.
        var path = Path.Combine(InstallationStore.CacheDirectory, release.Version.ToString(3));
        foreach (var name in release.Assets.Select(a => a.Name)
            .Concat(new[] { release.SetupName }).Distinct())
        {
            // Names carrying directory parts are skipped, so only files directly inside the
            // version folder are ever deleted.
            if (Path.GetFileName(name) != name)
            {
                continue;
            }
            // Each file is removed independently; a locked or protected file is left behind
            // without stopping the rest.
            try
            {
                var file = Path.Combine(path, name);
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }
    }
}
