/*
 * Test bundles: Make writes a small UnityFS bundle whose data is one LZMA block, the way a mod's
 * bundle usually comes, using SharpCompress's LZMA encoder; Unpack reads back a bundle whose blocks
 * are stored or LZ4, which is what the recompressed copy holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;
using SharpCompress.Compressors.LZMA;

namespace VelvoNo.Stadiums.Tests;

internal static class Bundles
{
    // version 7 adds the header's padding, and the 0x200 flag set with it pads before the blocks;
    // infoAtEnd sets flag 0x80; lz4Info packs the blocks info with LZ4 instead of LZMA. A damaged
    // bundle loses its last bytes.
    public static byte[] Make(byte[] data, (string Path, long Offset, long Size)[] nodes,
        bool damaged = false, uint version = 7, bool infoAtEnd = false, bool lz4Info = false)
    {
        var block = Lzma(data);
        var info = new MemoryStream();
        info.Write(new byte[16]);
        Put(info, 1, 4);
        Put(info, (ulong)data.Length, 4); Put(info, (ulong)block.Length, 4); Put(info, 0x41, 2);
        Put(info, (ulong)nodes.Length, 4);
        foreach (var (path, offset, size) in nodes)
        {
            Put(info, (ulong)offset, 8); Put(info, (ulong)size, 8); Put(info, 4, 4);
            info.Write(Encoding.UTF8.GetBytes(path + "\0"));
        }
        var packedInfo = lz4Info ? Lz4(info.ToArray()) : Lzma(info.ToArray());
        uint flags = 0x40 | (lz4Info ? 3u : 1u) | (infoAtEnd ? 0x80u : 0) | (version >= 7 ? 0x200u : 0);

        var bundle = new MemoryStream();
        bundle.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
        Put(bundle, version, 4);
        bundle.Write(Encoding.ASCII.GetBytes("5.x.x\0" + "2021.3.16f1\0"));
        var sizeAt = bundle.Position;
        Put(bundle, 0, 8);
        Put(bundle, (ulong)packedInfo.Length, 4); Put(bundle, (ulong)info.Length, 4); Put(bundle, flags, 4);
        if (version >= 7) bundle.SetLength(bundle.Position = (bundle.Position + 15) & ~15L);
        if (!infoAtEnd) bundle.Write(packedInfo);
        if ((flags & 0x200) != 0) bundle.SetLength(bundle.Position = (bundle.Position + 15) & ~15L);
        bundle.Write(block);
        if (infoAtEnd) bundle.Write(packedInfo);
        bundle.Position = sizeAt;
        Put(bundle, (ulong)bundle.Length, 8);
        var bytes = bundle.ToArray();
        return damaged ? bytes[..(bytes.Length - 20)] : bytes;
    }

    // Reads the nodes and the unpacked data of a bundle whose blocks info follows the header and
    // whose blocks are stored (0) or LZ4 (2, 3), checking the header's file size on the way.
    public static (List<(long Offset, long Size, uint Flags, string Path)> Nodes, byte[] Data) Unpack(string path)
    {
        var file = new MemoryStream(File.ReadAllBytes(path));
        if (Encoding.ASCII.GetString(Take(file, 8)) != "UnityFS\0") throw new InvalidDataException("signature");
        var version = U(file, 4);
        Text(file); Text(file);
        if ((long)U(file, 8) != file.Length) throw new InvalidDataException("file size");
        var (packedSize, size, flags) = ((int)U(file, 4), (int)U(file, 4), U(file, 4));
        if (version >= 7) file.Position = (file.Position + 15) & ~15L;
        var info = new MemoryStream(Block(Take(file, packedSize), size, (ushort)(flags & 0x3F)));
        if ((flags & 0x200) != 0) file.Position = (file.Position + 15) & ~15L;
        Take(info, 16);
        var data = new MemoryStream();
        var blocks = Enumerable.Range(0, (int)U(info, 4)).Select(_ => (U(info, 4), U(info, 4), U(info, 2))).ToList();
        foreach (var (unpacked, packed, blockFlags) in blocks)
            data.Write(Block(Take(file, (int)packed), (int)unpacked, (ushort)(blockFlags & 0x3F)));
        var nodes = Enumerable.Range(0, (int)U(info, 4))
            .Select(_ => ((long)U(info, 8), (long)U(info, 8), (uint)U(info, 4), Text(info))).ToList();
        return (nodes, data.ToArray());
    }

    private static byte[] Block(byte[] packed, int size, ushort compression)
    {
        if (compression == 0) return packed;
        if (compression is not (2 or 3)) throw new InvalidDataException($"compression {compression}");
        var unpacked = new byte[size];
        if (LZ4Codec.Decode(packed, unpacked) != size) throw new InvalidDataException("LZ4");
        return unpacked;
    }

    // Unity's LZMA: the five property bytes, then the raw stream without its size (and, unless
    // asked for, without an end marker).
    public static byte[] Lzma(byte[] data, bool endMarker = false)
    {
        var packed = new MemoryStream();
        var lzma = new LzmaStream(new LzmaEncoderProperties(endMarker), false, packed);
        using (lzma) lzma.Write(data);
        return lzma.Properties.Concat(packed.ToArray()).ToArray();
    }

    private static byte[] Lz4(byte[] data)
    {
        var packed = new byte[LZ4Codec.MaximumOutputSize(data.Length)];
        return packed[..LZ4Codec.Encode(data, packed, LZ4Level.L09_HC)];
    }

    private static void Put(Stream s, ulong value, int bytes)
    {
        for (var shift = (bytes - 1) * 8; shift >= 0; shift -= 8) s.WriteByte((byte)(value >> shift));
    }

    private static byte[] Take(Stream s, int count)
    {
        var bytes = new byte[count];
        s.ReadExactly(bytes);
        return bytes;
    }

    private static ulong U(Stream s, int bytes) =>
        Take(s, bytes).Aggregate(0UL, (value, b) => (value << 8) | b);

    private static string Text(Stream s)
    {
        var bytes = new List<byte>();
        for (int b; (b = s.ReadByte()) > 0;) bytes.Add((byte)b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }
}
