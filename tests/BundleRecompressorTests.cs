/*
 * The fast copies of stadium bundles: FastBundles turns an LZMA bundle into a copy holding the same
 * directory entries and bytes, a damaged bundle leaves no copy and a line in the log, and the
 * LZMA decoder and the recompressor refuse bad input and stop when cancelled.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace VelvoNo.Stadiums.Tests;

public class BundleRecompressorTests
{
    private static readonly (string Path, long Offset, long Size)[] Nodes =
    {
        ("CAB-0123456789abcdef", 0, 700_000),
        ("CAB-0123456789abcdef.resS", 700_000, 300_000),
    };

    // Random bytes first, which LZ4 cannot shrink, then text, which it can: the copy then holds
    // both stored and LZ4 blocks.
    private static byte[] Data()
    {
        var data = new byte[1_000_000];
        new Random(7).NextBytes(data.AsSpan(0, 300_000));
        var text = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 100_000).Select(i => $"vertex {i % 977};")));
        text.AsSpan(0, data.Length - 300_000).CopyTo(data.AsSpan(300_000));
        return data;
    }

    [Fact]
    public void WantedBundleGetsACopyWithTheSameEntriesAndBytes()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        var data = Data();
        var source = Path.Combine(Fresh.GameDir, "arena.bundle");
        File.WriteAllBytes(source, Bundles.Make(data, Nodes));

        FastBundles.Want(source);

        Assert.True(Fresh.Until(() => FastBundles.ReadyCopy(source) != null), Fresh.Log);
        var copy = Path.Combine(Fresh.PluginDir, "cache", "sessao", "arena.bundle");
        Assert.Equal(copy, FastBundles.ReadyCopy(source));
        Assert.True(File.Exists(copy + ".txt"));
        var (nodes, bytes) = Bundles.Unpack(copy);
        Assert.Equal(Nodes.Select(n => (n.Offset, n.Size, 4u, n.Path)),
            nodes.Select(n => (n.Offset, n.Size, n.Flags, n.Path)));
        Assert.Equal(data, bytes);
    }

    [Fact]
    public void DamagedBundleLeavesNoCopyAndIsLogged()
    {
        if (Fresh.Outside(this)) return;
        Fresh.Load();
        var source = Path.Combine(Fresh.GameDir, "broken.bundle");
        File.WriteAllBytes(source, Bundles.Make(Data(), Nodes, damaged: true));

        FastBundles.Want(source);

        Assert.True(Fresh.Until(() => Fresh.Log.Contains("fast copy of 'broken.bundle' failed")), Fresh.Log);
        Assert.Null(FastBundles.ReadyCopy(source));
        var copy = Path.Combine(Fresh.PluginDir, "cache", "sessao", "broken.bundle");
        Assert.False(File.Exists(copy));
        Assert.False(File.Exists(copy + ".tmp"));
    }

    [Fact]
    public void LzmaDecoderRefusesBadStreams()
    {
        if (Fresh.Outside(this)) return;
        // lc, lp and pb packed in one byte can reach at most 9 * 5 * 5 - 1 = 224.
        Assert.Throws<InvalidDataException>(() => new LzmaDecoder(new MemoryStream(), new byte[] { 225, 0, 0, 1, 0 }));

        // A stream that ends (its end marker) before the size asked for.
        var packed = Bundles.Lzma(Encoding.ASCII.GetBytes("short"), endMarker: true);
        var error = Assert.Throws<InvalidDataException>(() =>
            new LzmaDecoder(new MemoryStream(packed, 5, packed.Length - 5), packed[..5])
                .Decode(new MemoryStream(), 1000, () => false));
        Assert.Contains("stream ended early", error.Message);

        // Bytes that are no LZMA: the first thing decoded repeats a match before any output.
        var garbage = Enumerable.Repeat((byte)0xFF, 64).Prepend((byte)0).ToArray();
        error = Assert.Throws<InvalidDataException>(() =>
            new LzmaDecoder(new MemoryStream(garbage), packed[..5]).Decode(new MemoryStream(), 1000, () => false));
        Assert.Contains("data error", error.Message);
    }

    // The blocks info after the header or at the end, packed with LZMA or LZ4, with the padding
    // of format 7 or without it in format 6: the copy holds the same entries and bytes.
    [Theory]
    [InlineData(6u, false, false)]
    [InlineData(7u, true, true)]
    public void RecompressorReadsEveryLayout(uint version, bool infoAtEnd, bool lz4Info)
    {
        if (Fresh.Outside(this, new object?[] { version, infoAtEnd, lz4Info })) return;
        var source = Path.Combine(Fresh.GameDir, "layout.bundle");
        File.WriteAllBytes(source, Bundles.Make(Data(), Nodes, version: version, infoAtEnd: infoAtEnd, lz4Info: lz4Info));
        var made = Path.Combine(Fresh.GameDir, "made.bundle");
        BundleRecompressor.Recompress(source, made, () => false);
        var (nodes, bytes) = Bundles.Unpack(made);
        Assert.Equal(Nodes.Select(n => n.Path), nodes.Select(n => n.Path));
        Assert.Equal(Data(), bytes);
    }

    [Fact]
    public void RecompressorStopsWhenCancelledAndRefusesOtherFiles()
    {
        if (Fresh.Outside(this)) return;
        var source = Path.Combine(Fresh.GameDir, "big.bundle");
        File.WriteAllBytes(source, Bundles.Make(Data(), Nodes));
        var made = Path.Combine(Fresh.GameDir, "made.bundle");
        Assert.Throws<OperationCanceledException>(() => BundleRecompressor.Recompress(source, made, () => true));

        var other = Path.Combine(Fresh.GameDir, "readme.txt");
        File.WriteAllText(other, "not an asset bundle at all");
        Assert.Throws<InvalidDataException>(() => BundleRecompressor.Recompress(other, made, () => false));
    }
}
