/*
 * Runs named groups of offline checks against the launcher's release parsing, URL filter, part
 * ordering, folder choice and digest verification, and prints each group's failures to the
 * console. Run looks each name up in a fixed table and passes the check an expect callback. A
 * false condition appends its message to that check's list, so one check can report several
 * failures and still run to its end. A thrown exception is caught and recorded as one more
 * failure. The releases check builds its JSON with Asset and Release, whose defaults describe an
 * acceptable asset, so each call changes one field to break one rule.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Jarvis.Launcher;

/// <summary>
/// The self-test behind --self-test: each named check tests one group of the rules that the
/// launcher's classes state, offline and touching only a temporary folder of its own.
/// </summary>
internal static class LauncherChecks
{
    // The SHA-256 digest of "abc", the file that the digests check writes.
    private const string AbcDigest = "ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad";
    /// <summary>
    /// The release download prefix that asset URLs must start with; both the default asset URL and
    /// the accepted case in the urls check are built from it.
    /// </summary>
    private const string Download = "https://github.com/RalbeBex/Jarvis-Assistant/releases/download/";

    /// <summary>
    /// When no names are given, every check runs in this table's order. Each check gets a callback
    /// taking a condition and the message to record when it is false.
    /// </summary>
    private static readonly (string Name, Action<Action<bool, string>> Check)[] Checks =
    {
        ("releases", Releases),
        ("urls", Urls),
        ("parts", Parts),
        ("folders", Folders),
        ("digests", Digests)
    };

    /// <summary>
    /// Runs the checks named in args, or all of them when none is named; a name that matches no
    /// check counts as failed. Returns 0 only when no check failed.
    /// </summary>
    public static int Run(string[] args)
    {
        int passed = 0, failed = 0;
        // Names given on the command line are taken as they are, so a repeated name runs its check
        // twice.
        foreach (var name in args.Length == 0 ? Checks.Select(c => c.Name).ToArray() : args)
        {
            var differences = new StringBuilder();
            var check = Checks.FirstOrDefault(c => c.Name == name).Check;
            try
            {
                if (check is null) differences.Append("; нет такой проверки");
                else check((ok, what) => { if (!ok) differences.Append("; ").Append(what); });
            }
            catch (Exception ex)
            {
                // A check that throws is stopped at that point, but the exception is recorded
                // rather than rethrown, so the remaining checks still run.
                differences.Append("; ").Append(ex.GetType().Name).Append(": ").Append(ex.Message);
            }
            if (differences.Length == 0)
            {
                passed++;
                continue;
            }
            failed++;
            // Every message is appended with a leading "; ", so removing the first character
            // leaves output such as "urls: принят адрес ...; принят адрес ...".
            Console.WriteLine(name + ":" + differences.Remove(0, 1));
        }
        Console.WriteLine($"{passed} passed, {failed} failed");
        // The exit code is 1 when even one check recorded a difference.
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// A URL ending in "/" gets the asset name appended, so the default gives ".../download/v/"
    /// plus the name. A full URL such as the plain http one is used as it is. Values are inserted
    /// without JSON escaping, so callers pass text with no quotes or backslashes.
    /// </summary>
    private static string Asset(string name, string state = "uploaded", long size = 10,
        string url = Download + "v/", string digest = "sha256:" + AbcDigest) =>
        $"{{\"name\":\"{name}\",\"state\":\"{state}\",\"size\":{size},"
        + $"\"browser_download_url\":\"{(url.EndsWith("/") ? url + name : url)}\",\"digest\":\"{digest}\"}}";

    /// <summary>
    /// Release and asset JSON are assembled by hand in the field names that ReleaseCatalog.Parse
    /// reads; the body is always empty.
    /// </summary>
    private static string Release(string tag, bool draft, bool prerelease, params string[] assets) =>
        $"{{\"tag_name\":\"{tag}\",\"draft\":{(draft ? "true" : "false")},"
        + $"\"prerelease\":{(prerelease ? "true" : "false")},\"body\":\"\",\"assets\":[{string.Join(",", assets)}]}}";

    /// <summary>
    /// Release 1.2.3 carries one good setup and eight assets that each break one rule: state, zero
    /// size, size just over 6 GiB, leading dot, a 162-character name, http, a sha1 digest and a
    /// 63-digit digest. The other releases test tags and flags: a two-part tag, a suffixed tag, a
    /// draft, a prerelease, 1.10.0 to test numeric ordering, and a release with only a notes file.
    /// </summary>
    private static void Releases(Action<bool, string> expect)
    {
        var json = "[" + string.Join(",",
            Release("v1.2.3", false, false, Asset("Jarvis-Assistant-1.2.3-Setup-win-x64.exe"),
                Asset("state", state: "starter"), Asset("empty", size: 0),
                Asset("huge", size: 6L * 1024 * 1024 * 1024 + 1), Asset(".hidden"),
                Asset("n" + new string('a', 161)), Asset("plain", url: "http://github.com/RalbeBex/Jarvis-Assistant/releases/download/v/plain"),
                Asset("sha1", digest: "sha1:" + AbcDigest), Asset("short", digest: "sha256:" + AbcDigest.Substring(1))),
            Release("1.2", false, false, Asset("Jarvis-Assistant-1.2-Setup-win-x64.exe")),
            Release("1.2.4-rc", false, false, Asset("Jarvis-Assistant-1.2.4-Setup-win-x64.exe")),
            Release("v3.0.0", true, false, Asset("Jarvis-Assistant-3.0.0-Setup-win-x64.exe")),
            Release("v2.0.0", false, true, Asset("Jarvis-Assistant-2.0.0-Update-win-x64.exe")),
            Release("1.10.0", false, false, Asset("Jarvis-Assistant-1.10.0-Update-win-x64.exe")),
            Release("v1.0.0", false, false, Asset("RELEASE-NOTES.md"))) + "]";
        var stable = ReleaseCatalog.Parse(json, previews: false);
        var all = ReleaseCatalog.Parse(json, previews: true);
        var stableVersions = string.Join(" ", stable.Select(r => r.Version));
        var versions = string.Join(" ", all.Select(r => r.Version));
        // Only 1.10.0 and 1.2.3 may survive without previews, newest first. Putting 1.10.0 above
        // 1.2.3 shows that versions are compared as numbers, since a text sort would put "1.2.3"
        // first.
        expect(stableVersions == "1.10.0 1.2.3", "без предварительных выпусков: " + stableVersions);
        expect(versions == "2.0.0 1.10.0 1.2.3", "с предварительными выпусками: " + versions);
        // 2.0.0 is the newest kept release once previews are included, so it must come first and
        // be flagged as a preview.
        expect(all.FirstOrDefault()?.Preview == true, "выпуск 2.0.0 не отмечен как предварительный");
        var assets = all.FirstOrDefault(r => r.Version == new Version(1, 2, 3))?.Assets.Select(a => a.Name);
        // Of the nine assets of 1.2.3, only the setup is expected to survive parsing.
        expect(assets is not null && string.Join(" ", assets) == "Jarvis-Assistant-1.2.3-Setup-win-x64.exe",
            "файлы 1.2.3: " + string.Join(" ", assets ?? Enumerable.Empty<string>()));
    }

    /// <summary>
    /// Only https on the default port, with no user info, on github.com, for the right owner and
    /// repository and under releases/download is accepted; each rejected URL breaks exactly one of
    /// these.
    /// </summary>
    private static void Urls(Action<bool, string> expect)
    {
        expect(ReleaseCatalog.ValidAssetUrl(Download + "v1.2.3/setup.exe"), "отклонён адрес выпуска");
        foreach (var url in new[]
                 {
                     "http://github.com/RalbeBex/Jarvis-Assistant/releases/download/v1.2.3/setup.exe",
                     "https://github.com:8443/RalbeBex/Jarvis-Assistant/releases/download/v1.2.3/setup.exe",
                     "https://user@github.com/RalbeBex/Jarvis-Assistant/releases/download/v1.2.3/setup.exe",
                     "https://example.com/RalbeBex/Jarvis-Assistant/releases/download/v1.2.3/setup.exe",
                     "https://github.com/Other/Jarvis-Assistant/releases/download/v1.2.3/setup.exe",
                     "https://github.com/RalbeBex/Jarvis-Assistant/archive/v1.2.3.zip"
                 })
        {
            expect(!ReleaseCatalog.ValidAssetUrl(url), "принят адрес " + url);
        }
    }

    /// <summary>
    /// Every part gets the same hash and is added in the order given, so callers can test how parts
    /// are sorted.
    /// </summary>
    private static ReleaseInfo Parted(string version, params int[] numbers) => new()
    {
        Version = Version.Parse(version),
        Assets = numbers.Select(n => new ReleaseAsset
        {
            Name = $"Jarvis-Assistant-{version}-win-x64.part{n}.rar", Hash = AbcDigest
        }).ToList()
    };

    private static void Parts(Action<bool, string> expect)
    {
        var ordered = Parted("1.0.0", 10, 2, 1, 9, 3, 4, 5, 6, 7, 8);
        // For a name like "Jarvis-Assistant-1.0.0-win-x64.part10.rar", splitting on '.' gives
        // "Jarvis-Assistant-1", "0", "0-win-x64", "part10", "rar", so index 3 is the part label.
        var numbers = string.Join(" ", ordered.Parts.Select(a => a.Name.Split('.')[3]));
        // part10 must come last; a text sort would place it right after part1.
        expect(numbers == "part1 part2 part3 part4 part5 part6 part7 part8 part9 part10", "порядок частей: " + numbers);
        expect(ordered.HasFullPackage, "десять частей не считаются полным пакетом");
        var padded = Parted("1.0.0", 1, 2);
        // Renaming the second part to "part02" checks that a zero-padded number is not taken as
        // part 2.
        padded.Assets[1].Name = "Jarvis-Assistant-1.0.0-win-x64.part02.rar";
        expect(padded.Parts.Count == 1, "принята часть с ведущим нулём");
        expect(!Parted("1.0.0", 1).HasFullPackage, "одна часть считается полным пакетом");
        expect(!Parted("1.0.0", 1, 3).HasFullPackage, "части с пропуском считаются полным пакетом");
        expect(!Parted("1.0.0", 2, 3).HasFullPackage, "части не с первой считаются полным пакетом");
        // For 0.9.6 the setup hash is expected to be a fixed value that does not come from the
        // parts, whose hashes are all AbcDigest.
        var fixedHash = Parted("0.9.6", 1, 2);
        expect(fixedHash.SetupHash == "6bd96ce854804dcefba3f95bab7cf1d7eefa140d6cfe3658186252179ef49c15",
            "сумма установщика 0.9.6: " + fixedHash.SetupHash);
        var setup = new ReleaseInfo { Version = new Version(1, 0, 0) };
        setup.Assets.Add(new ReleaseAsset { Name = setup.SetupName, Hash = AbcDigest });
        // The setup hash has to come from the asset named SetupName. The ten-part release has no
        // such asset, so its hash must be null.
        expect(setup.SetupHash == AbcDigest && ordered.SetupHash is null, "сумма установщика не из его файла");
    }

    private static void Folders(Action<bool, string> expect)
    {
        var store = new InstallationStore();
        // The folder name contains a space, so the check also covers trimming around a path that
        // has inner whitespace.
        var folder = Path.Combine(Path.GetTempPath(), "Jarvis Check");
        store.SetDirectory("  \"" + folder + "\"  ", save: false);
        // Surrounding spaces and quotes must be removed, and the stored path must be in the
        // GetFullPath form.
        expect(store.DirectoryPath == Path.GetFullPath(folder), "кавычки и пробелы не сняты: " + store.DirectoryPath);
        // The quoted name is joined by hand, since Path.Combine rejects a quote on Windows itself.
        foreach (var path in new[] { folder + Path.DirectorySeparatorChar + "a\"b", Path.GetPathRoot(folder)! })
        {
            try
            {
                store.SetDirectory(path, save: false);
                // This line is reached only when SetDirectory did not throw. Any exception other
                // than ArgumentException escapes to Run and is recorded there.
                expect(false, "принята папка " + path);
            }
            catch (ArgumentException)
            {
            }
        }
        expect(store.DirectoryPath == Path.GetFullPath(folder), "отклонённая папка сменила текущую");
    }

    private static void Digests(Action<bool, string> expect)
    {
        // A fresh GUID folder ("N" form, 32 hex digits) keeps parallel or repeated runs apart.
        var folder = Path.Combine(Path.GetTempPath(), "jarvis-check-" + Guid.NewGuid().ToString("N"));
        var file = Path.Combine(folder, "abc.txt");
        Directory.CreateDirectory(folder);
        // WriteAllText writes UTF-8 without a byte order mark, so the file is exactly the three
        // bytes whose digest is AbcDigest.
        File.WriteAllText(file, "abc");
        try
        {
            // The call blocks on VerifyAsync with no cancellation. A null size is expected to
            // pass, so the size is compared only when one is given.
            bool Verify(string hash, long? size) =>
                PayloadDownloader.VerifyAsync(file, hash, size, default).GetAwaiter().GetResult();
            expect(Verify(AbcDigest, 3), "не совпала сумма в нижнем регистре");
            expect(Verify(AbcDigest.ToUpperInvariant(), null), "не совпала сумма в верхнем регистре");
            expect(!Verify(AbcDigest, 4), "принят файл неверного размера");
            expect(!Verify(AbcDigest.Replace('a', 'b'), 3), "принята неверная сумма");
        }
        finally
        {
            // The folder is deleted even when VerifyAsync throws.
            Directory.Delete(folder, recursive: true);
        }
    }
}
