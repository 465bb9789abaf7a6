/*
 * Keeps the launcher's view of where the application is installed and whether preview releases are
 * wanted. Both settings are small text files in the launcher's local data folder, written through
 * a temporary file and then moved or replaced into place, so a reader never sees a half-written
 * value. Construction picks the install folder from the saved file, or else from the uninstall
 * registry entry if the executable exists there, or else keeps the default. The installed version
 * and launching both work from the resolved folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security;
using System.Text;
using Microsoft.Win32;

namespace Jarvis.Launcher;

internal sealed class InstallationStore
{
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "Jarvis Assistant");
    public static string LauncherDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JarvisAssistantLauncher");
    public static string CacheDirectory => Path.Combine(LauncherDirectory, "Downloads");
    private static string InstallPathFile => Path.Combine(LauncherDirectory, "install-path.txt");
    private static string PreviewFile => Path.Combine(LauncherDirectory, "include-previews.txt");
    public string DirectoryPath { get; private set; } = DefaultDirectory;

    /// <summary>
    /// Previews count as enabled unless the file exists and holds exactly "false" after trimming;
    /// read failures also fall back to enabled.
    /// </summary>
    public bool IncludePreviews
    {
        get
        {
            try
            {
                return !File.Exists(PreviewFile) || File.ReadAllText(PreviewFile).Trim() != "false";
            }
            catch (IOException)
            {
                return true;
            }
            catch (UnauthorizedAccessException)
            {
                return true;
            }
        }
    }

    public void SavePreviews(bool value)
    {
        Directory.CreateDirectory(LauncherDirectory);
        var temporary = PreviewFile + ".tmp";
        File.WriteAllText(temporary, value ? "true" : "false", Encoding.UTF8);
        // File.Replace needs an existing destination, so the first save moves the temporary file
        // into place instead.
        if (File.Exists(PreviewFile))
        {
            File.Replace(temporary, PreviewFile, null);
        }
        else
        {
            File.Move(temporary, PreviewFile);
        }
    }
    public string Executable => Path.Combine(DirectoryPath, "Jarvis.Desktop.exe");

    public Version? InstalledVersion
    {
        get
        {
            if (!File.Exists(Executable))
            {
                return null;
            }
            var versionFile = Path.Combine(DirectoryPath, "jarvis.installed");
            try
            {
                // The marker file written next to the executable wins; the trimmed characters
                // cover a byte-order mark and line endings. If it is absent or unparsable, the
                // executable's ProductVersion is used with any "+" suffix dropped, so "1.4.2+abc"
                // gives 1.4.2.
                if (File.Exists(versionFile) &&
                    Version.TryParse(File.ReadAllText(versionFile).Trim('\uFEFF', ' ', '\r', '\n'), out var exact))
                {
                    return exact;
                }
                if (Version.TryParse(FileVersionInfo.GetVersionInfo(Executable).ProductVersion?
                    .Split('+')[0], out var parsed))
                {
                    return parsed;
                }
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                       ex is ArgumentException)
            {
            }
            // Reached when neither source parses or a read fails, so callers treat an unreadable
            // version like a missing installation.
            return null;
        }
    }

    public InstallationStore()
    {
        try
        {
            // Both branches pass save = false, since the value was read from stored state and
            // writing it back would only rewrite the same data.
            if (File.Exists(InstallPathFile))
            {
                SetDirectory(File.ReadAllText(InstallPathFile), false);
            }
            else
            {
                using var key = Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\{D6359AD1-718E-49D4-B90A-521A7F197FAC}_is1");
                var location = key?.GetValue("InstallLocation") as string;
                // An uninstall entry whose folder no longer holds the executable is ignored,
                // leaving DefaultDirectory.
                if (location is not null && File.Exists(Path.Combine(location, "Jarvis.Desktop.exe")))
                {
                    SetDirectory(location, false);
                }
            }
        }
        catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException ||
                                   ex is ArgumentException || ex is SecurityException)
        {
        }
    }

    public void SetDirectory(string path, bool save = true)
    {
        var full = Path.GetFullPath(path.Trim().Trim('"'));
        // Rejects relative results, network paths starting with two backslashes, drive roots (for
        // "C:\" trimming leaves "C:", shorter than 4) and paths containing quotes, which would
        // break the quoted /DIR argument InstallAsync builds.
        if (!Path.IsPathRooted(full) || full.StartsWith(@"\\", StringComparison.Ordinal) ||
            full.TrimEnd('\\').Length < 4 || full.IndexOf('"') >= 0)
        {
            throw new ArgumentException("Выбери отдельную локальную папку для Jarvis.");
        }
        if (save)
        {
            Directory.CreateDirectory(LauncherDirectory);
            var temporary = InstallPathFile + ".tmp";
            File.WriteAllText(temporary, full, Encoding.UTF8);
            if (File.Exists(InstallPathFile))
            {
                File.Replace(temporary, InstallPathFile, null);
            }
            else
            {
                File.Move(temporary, InstallPathFile);
            }
        }
        // The property changes only after validation and any save succeed, so a failing call
        // leaves the previous folder in effect.
        DirectoryPath = full;
    }

    public void Launch()
    {
        if (!File.Exists(Executable))
        {
            throw new IOException("Приложение ещё не установлено в выбранную папку.");
        }
        Process.Start(new ProcessStartInfo(Executable)
        {
            WorkingDirectory = DirectoryPath,
            UseShellExecute = true
        });
    }
}
