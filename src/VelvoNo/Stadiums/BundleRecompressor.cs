/*
 * Rewrites a UnityFS asset bundle as a copy the engine can read a block at a time. The source's
 * data blocks (stored, LZMA, LZ4 or LZ4HC) are unpacked to a temporary file, which is then cut into
 * 128 KiB blocks, each packed with LZ4 or stored where LZ4 does not make it smaller. The copy keeps
 * the source's format version, engine versions, directory entries and padding rules; its blocks
 * info is stored right after the header, and the header and blocks info are written last, once the
 * packed sizes are known. A file that is not UnityFS or is damaged throws InvalidDataException, and
 * once cancelled() turns true the copy stops with OperationCanceledException.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using K4os.Compression.LZ4;

namespace VelvoNo.Stadiums;

internal static class BundleRecompressor
{
    private const int BlockSize = 128 << 10;
    private const uint CompressionMask = 0x3F, InfoAtEnd = 0x80, PaddingAtStart = 0x200;

    public static void Recompress(string source, string destination, Func<bool> cancelled)
    {
        static InvalidDataException Damaged(string why) => new($"UnityFS: {why}");
        // Every read goes through here, so a short file or a size past its end is reported as
        // damage before anything that large is allocated.
        static byte[] Take(Stream s, long count)
        {
            if (count < 0 || count > s.Length - s.Position) throw Damaged("truncated");
            var bytes = new byte[count];
            s.ReadExactly(bytes);
            return bytes;
        }
        static ushort U16(Stream s) => BinaryPrimitives.ReadUInt16BigEndian(Take(s, 2));
        static uint U32(Stream s) => BinaryPrimitives.ReadUInt32BigEndian(Take(s, 4));
        static long I64(Stream s) => BinaryPrimitives.ReadInt64BigEndian(Take(s, 8));
        // Strings are kept as their bytes, so they are written back exactly as read.
        static byte[] Text(Stream s)
        {
            var bytes = new List<byte>();
            for (int b; (b = s.ReadByte()) != 0; bytes.Add((byte)b))
                if (b < 0) throw Damaged("truncated");
            return bytes.ToArray();
        }
        static long Align(long position) => (position + 15) & ~15L;
        // Unpacks the blocks info and any block but an LZMA data block, which is decoded in place.
        byte[] Unpack(byte[] packed, long size, uint compression)
        {
            if (compression == 0 && packed.Length == size) return packed;
            if (compression == 1 && packed.Length >= 5)
            {
                var unpacked = new MemoryStream();
                new LzmaDecoder(new MemoryStream(packed, 5, packed.Length - 5), packed[..5])
                    .Decode(unpacked, size, cancelled);
                return unpacked.ToArray();
            }
            // One LZ4 byte never stands for more than 255, which bounds what a damaged size allocates.
            if (compression is 2 or 3 && size <= packed.Length * 255L)
            {
                var unpacked = new byte[size];
                if (LZ4Codec.Decode(packed, 0, packed.Length, unpacked, 0, unpacked.Length) == size)
                    return unpacked;
            }
            throw Damaged($"bad block (compression {compression}, {packed.Length} -> {size} bytes)");
        }

        using var input = File.OpenRead(source);
        if (input.Length < 8 || Encoding.ASCII.GetString(Take(input, 8)) != "UnityFS\0")
            throw new InvalidDataException("not a UnityFS bundle");
        var version = U32(input);
        var (player, engine) = (Text(input), Text(input));
        var fileSize = I64(input);
        var (infoPacked, infoSize, flags) = (U32(input), U32(input), U32(input));
        if (fileSize > input.Length) throw Damaged("truncated");
        if (version >= 7) input.Position = Align(input.Position);
        var headerEnd = input.Position;
        var dataEnd = input.Length;
        if ((flags & InfoAtEnd) != 0)
        {
            dataEnd -= infoPacked;
            if (dataEnd < headerEnd) throw Damaged("truncated");
            input.Position = dataEnd;
        }
        var info = new MemoryStream(Unpack(Take(input, infoPacked), infoSize, flags & CompressionMask));
        if ((flags & InfoAtEnd) != 0) input.Position = headerEnd;
        if ((flags & PaddingAtStart) != 0) input.Position = Align(input.Position);

        var hash = Take(info, 16);
        var blocks = new List<(uint Size, uint Packed, ushort Flags)>();
        for (var i = (int)U32(info); i > 0; i--) blocks.Add((U32(info), U32(info), U16(info)));
        var nodes = new List<(long Offset, long Size, uint Flags, byte[] Path)>();
        for (var i = (int)U32(info); i > 0; i--) nodes.Add((I64(info), I64(info), U32(info), Text(info)));
        var total = blocks.Sum(b => (long)b.Size);
        if (input.Position + blocks.Sum(b => (long)b.Packed) > dataEnd) throw Damaged("truncated");
        if (nodes.Any(n => n.Offset < 0 || n.Size < 0 || n.Offset + n.Size > total))
            throw Damaged("a directory entry lies outside the data");

        // The unpacked data goes to a temporary file, so a bundle of any size needs little memory.
        using var raw = new FileStream(Path.GetTempFileName(), FileMode.Open, FileAccess.ReadWrite,
            FileShare.None, 1 << 16, FileOptions.DeleteOnClose);
        for (var (i, at) = (0, input.Position); i < blocks.Count; at += blocks[i++].Packed)
        {
            if (cancelled()) throw new OperationCanceledException();
            var (size, packed, blockFlags) = blocks[i];
            // The LZMA decoder reads ahead of the block it decodes, so each block is sought anew.
            input.Position = at;
            if ((blockFlags & CompressionMask) == 1 && packed >= 5)
                new LzmaDecoder(input, Take(input, 5)).Decode(raw, size, cancelled);
            else
                raw.Write(Unpack(Take(input, packed), size, blockFlags & CompressionMask));
        }
        if (raw.Length != total) throw Damaged("blocks unpacked to the wrong size");

        // The stored blocks info has a size known before any block is packed, so the blocks are
        // written first at their final place and the header and blocks info after them.
        var count = (int)((total + BlockSize - 1) / BlockSize);
        var infoLength = 16 + 4 + count * 10 + 4 + nodes.Sum(n => 8 + 8 + 4 + n.Path.Length + 1);
        var headerLength = 8 + 4 + player.Length + 1 + engine.Length + 1 + 8 + 4 + 4 + 4;
        var infoAt = version >= 7 ? Align(headerLength) : headerLength;
        var dataAt = (flags & PaddingAtStart) != 0 ? Align(infoAt + infoLength) : infoAt + infoLength;

        using var output = new FileStream(destination, FileMode.Create, FileAccess.ReadWrite);
        var written = new List<(int Size, int Packed, ushort Flags)>();
        var chunk = new byte[BlockSize];
        var lz4 = new byte[LZ4Codec.MaximumOutputSize(BlockSize)];
        raw.Position = 0;
        output.Position = dataAt;
        for (var done = 0L; done < total; done += chunk.Length)
        {
            if (cancelled()) throw new OperationCanceledException();
            if (total - done < BlockSize) chunk = new byte[total - done];
            raw.ReadExactly(chunk);
            var packed = LZ4Codec.Encode(chunk, 0, chunk.Length, lz4, 0, lz4.Length);
            var smaller = packed > 0 && packed < chunk.Length;
            output.Write(smaller ? lz4 : chunk, 0, smaller ? packed : chunk.Length);
            written.Add((chunk.Length, smaller ? packed : chunk.Length, (ushort)(smaller ? 2 : 0)));
        }

        var head = new MemoryStream();
        void Put(ulong value, int bytes)
        {
            for (var shift = (bytes - 1) * 8; shift >= 0; shift -= 8) head.WriteByte((byte)(value >> shift));
        }
        head.Write(Encoding.ASCII.GetBytes("UnityFS\0"));
        Put(version, 4);
        head.Write(player); head.WriteByte(0);
        head.Write(engine); head.WriteByte(0);
        // With no data at all, the file ends where the blocks would start.
        Put((ulong)Math.Max(output.Length, dataAt), 8);
        Put((ulong)infoLength, 4);
        Put((ulong)infoLength, 4);
        // Compression bits 0: the blocks info is stored; and it is no longer at the end.
        Put(flags & ~(CompressionMask | InfoAtEnd), 4);
        head.SetLength(infoAt);
        head.Position = infoAt;
        head.Write(hash);
        Put((ulong)written.Count, 4);
        foreach (var (size, packed, blockFlags) in written)
        {
            Put((ulong)size, 4); Put((ulong)packed, 4); Put(blockFlags, 2);
        }
        Put((ulong)nodes.Count, 4);
        foreach (var (offset, size, nodeFlags, path) in nodes)
        {
            Put((ulong)offset, 8); Put((ulong)size, 8); Put(nodeFlags, 4);
            head.Write(path); head.WriteByte(0);
        }
        head.SetLength(dataAt);
        output.Position = 0;
        head.WriteTo(output);
    }
}
