/*
 * Describes a release and its downloadable files, and finds the setup, update and split-archive
 * assets by the exact names built from the three-part version. HasFullPackage reports whether
 * either a setup file or a complete numbered archive set is present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Jarvis.Launcher;

internal sealed class ReleaseInfo
{
    public Version Version { get; set; } = new(0, 0, 0);
    public bool Preview { get; set; }
    public string Notes { get; set; } = "";
    /// <summary>
    /// For version 1.2.3 the name ends in `1.2.3-Setup-win-x64.exe`.
    /// </summary>
    public string SetupName => "Jarvis-Assistant-" + Version.ToString(3) + "-Setup-win-x64.exe";
    public List<ReleaseAsset> Assets { get; set; } = new();
    public ReleaseAsset? Update => Assets.FirstOrDefault(a => a.Name == "Jarvis-Assistant-" + Version.ToString(3) + "-Update-win-x64.exe");
    public ReleaseAsset? Setup => Assets.FirstOrDefault(a => a.Name == SetupName);
    /// <summary>
    /// Parts are sorted by their numeric suffix, so part10 comes after part9, not after part1.
    /// </summary>
    public List<ReleaseAsset> Parts => Assets.Where(a =>
        Regex.IsMatch(a.Name, "^Jarvis-Assistant-" + Regex.Escape(Version.ToString(3)) + @"-win-x64\.part[1-9][0-9]*\.rar$"))
        .OrderBy(a => int.Parse(Regex.Match(a.Name, @"\.part([0-9]+)\.rar$").Groups[1].Value)).ToList();
    /// <summary>
    /// The archive parts must number 1, 2, 3 and so on with no gaps, so a set of part1, part2 and
    /// part4 fails at the third entry.
    /// </summary>
    public bool HasFullPackage => Setup is not null ||
        (Parts.Count >= 2 && Parts.Select((a, i) => a.Name.EndsWith($".part{i + 1}.rar", StringComparison.Ordinal)).All(x => x));
    /// <summary>
    /// For version 0.9.6 a fixed hash replaces the setup asset's hash, and the result is null when
    /// there is no setup.
    /// </summary>
    public string? SetupHash => Version == new Version(0, 9, 6)
        ? "6bd96ce854804dcefba3f95bab7cf1d7eefa140d6cfe3658186252179ef49c15"
        : Setup?.Hash;
}
internal sealed class ReleaseAsset
{
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// This is compared case-insensitively against the hex SHA-256 of the downloaded file, while
    /// Size must match its exact byte length.
    /// </summary>
    public string Hash { get; set; } = "";
}
