/*
 * Builds a two-volume stored RAR 4 archive in memory and writes each volume to disk. Write sets
 * the block order: Start opens a volume, Piece adds a file header followed by raw bytes, and an
 * end block closes it. Header frames every block and stamps its checksum, and Crc, using Table,
 * also gives the data checksums.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace Jarvis.Launcher.Tests;

/// <summary>
/// Writes a stored (uncompressed) RAR 4 archive as two volumes, name.part1.rar and name.part2.rar,
/// since no served package writes RAR. Every entry but the last lies whole in the first volume; the
/// last one is split between the two.
/// </summary>
internal static class RarVolumes
{
    private static readonly byte[] Marker = { 0x52, 0x61, 0x72, 0x21, 0x1A, 0x07, 0x00 };
    /// <summary>
    /// Lookup table for CRC-32, built with eight shift-and-xor steps per byte value.
    /// </summary>
    private static readonly uint[] Table = Enumerable.Range(0, 256).Select(n =>
        Enumerable.Range(0, 8).Aggregate((uint)n, (c, _) => (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1)).ToArray();

    public static void Write(string directory, string name, bool solid, params (string Name, byte[] Data)[] entries)
    {
        // Needs at least one entry. Example: a 5-byte last entry gives half 2, so volume one holds
        // bytes 0-1 and volume two holds bytes 2-4.
        var last = entries[entries.Length - 1];
        var half = last.Data.Length / 2;
        var first = new MemoryStream();
        Start(first, 0x0100 | (solid ? 0x0008 : 0));
        foreach (var (entry, data) in entries.Take(entries.Length - 1))
            Piece(first, entry, data, 0, data.Length, 0, Crc(data, 0, data.Length));
        Piece(first, last.Name, last.Data, 0, half, 0x0002, Crc(last.Data, 0, half));
        first.Write(Header(0x7B, 0x0001, new byte[0]), 0, 7);
        var second = new MemoryStream();
        Start(second, solid ? 0x0008 : 0);
        // The second piece carries the checksum of the whole entry, while the first piece carries
        // only the checksum of its half.
        Piece(second, last.Name, last.Data, half, last.Data.Length - half, 0x0001, Crc(last.Data, 0, last.Data.Length));
        second.Write(Header(0x7B, 0, new byte[0]), 0, 7);
        File.WriteAllBytes(Path.Combine(directory, name + ".part1.rar"), first.ToArray());
        File.WriteAllBytes(Path.Combine(directory, name + ".part2.rar"), second.ToArray());
    }

    private static void Start(Stream volume, int flags)
    {
        volume.Write(Marker, 0, Marker.Length);
        // Six zero body bytes make this a 13-byte block.
        volume.Write(Header(0x73, (ushort)(0x0001 | 0x0010 | flags), new byte[6]), 0, 13);
    }

    private static void Piece(Stream volume, string name, byte[] data, int offset, int count, int flags, uint crc)
    {
        var body = new MemoryStream();
        var writer = new BinaryWriter(body);
        var nameBytes = Encoding.ASCII.GetBytes(name);
        // Packed size is the slice written here, and unpacked size is always the full entry.
        writer.Write(count);
        writer.Write(data.Length);
        writer.Write((byte)2);
        writer.Write(crc);
        writer.Write((46u << 25) | (1u << 21) | (1u << 16));
        writer.Write((byte)29);
        writer.Write((byte)0x30);
        writer.Write((ushort)nameBytes.Length);
        writer.Write(0x20);
        // Non-ASCII characters become '?'.
        writer.Write(nameBytes);
        var header = Header(0x74, (ushort)(0x8000 | flags), body.ToArray());
        volume.Write(header, 0, header.Length);
        volume.Write(data, offset, count);
    }

    private static byte[] Header(byte type, ushort flags, byte[] body)
    {
        var header = new byte[7 + body.Length];
        header[2] = type;
        BitConverter.GetBytes(flags).CopyTo(header, 3);
        BitConverter.GetBytes((ushort)header.Length).CopyTo(header, 5);
        body.CopyTo(header, 7);
        // Written last, over everything after the checksum field, keeping the low 16 bits of the
        // CRC-32.
        BitConverter.GetBytes((ushort)Crc(header, 2, header.Length - 2)).CopyTo(header, 0);
        return header;
    }

    private static uint Crc(byte[] data, int offset, int count)
    {
        var crc = 0xFFFFFFFF;
        for (var i = offset; i < offset + count; i++) crc = Table[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
        // An empty range returns 0.
        return ~crc;
    }
}
