/*
 * Decodes a raw LZMA stream with a binary range coder. Decode primes range and code, then for each
 * output position decides between a literal, a new match and a repeat of one of four recent
 * distances, using adaptive probability arrays. Decoded bytes go into a circular window that Put
 * writes to the destination each time it wraps. Bit, DirectBits, Tree and ReverseTree pull input
 * through ReadByte, and Literal, Length and Distance build symbols from them. The probability
 * arrays, window, windowPosition and total are fields, so they are kept from one Decode call to
 * the next.
 */
namespace VelvoNo.Stadiums;

using System;
using System.IO;

/// <summary>A decoder for raw LZMA streams: five property bytes describe the stream, and the
/// caller gives the number of bytes to decode.</summary>
internal sealed class LzmaDecoder
{
    private const int NumStates = 12;
    private const int PosStatesMax = 1 << 4; // pb <= 4
    private const int MatchMinLength = 2;
    private const int EndPosModelIndex = 14;
    private const int FullDistances = 1 << (EndPosModelIndex >> 1);
    private const int AlignBits = 4;
    /// <summary>
    /// When range drops below 2^24, Bit and DirectBits shift in one more input byte so the coder
    /// keeps its precision.
    /// </summary>
    private const uint TopValue = 1 << 24;

    private readonly Stream input;
    private readonly byte[] inBuffer = new byte[1 << 16];
    private int inPosition, inLength;
    private uint range, code;

    private readonly int lc, lp, pb;
    private readonly uint dictionarySize;
    private readonly ushort[] literals;
    private byte[] window;
    private int windowPosition;
    private bool windowFull;
    private long total;
    private Stream output;

    /// <summary>
    /// Indexed by (state &lt;&lt; 4) + posState, so each of the 12 states has 16 slots, enough for
    /// pb up to 4.
    /// </summary>
    private readonly ushort[] isMatch = Probs(NumStates << 4);
    private readonly ushort[] isRep = Probs(NumStates);
    private readonly ushort[] isRepG0 = Probs(NumStates);
    private readonly ushort[] isRepG1 = Probs(NumStates);
    private readonly ushort[] isRepG2 = Probs(NumStates);
    private readonly ushort[] isRep0Long = Probs(NumStates << 4);
    /// <summary>
    /// Four length contexts of 64 slots each; Distance picks the context min(length, 3).
    /// </summary>
    private readonly ushort[] posSlot = Probs(4 << 6);
    /// <summary>
    /// Holds 1 + 128 - 14 = 115 probabilities, shared by the reverse trees of distance slots 4 to
    /// 13.
    /// </summary>
    private readonly ushort[] posDecoders = Probs(1 + FullDistances - EndPosModelIndex);
    private readonly ushort[] align = Probs(1 << AlignBits);
    private readonly LengthDecoder lengths = new(), repLengths = new();

    /// <param name="properties">The five LZMA property bytes, as the archive stores them.</param>
    public LzmaDecoder(Stream input, byte[] properties)
    {
        this.input = input;
        var header = properties[0];
        // The byte packs (pb * 5 + lp) * 9 + lc, so it must be below 225. For example 93 gives lc
        // = 93 % 9 = 3, then 93 / 9 = 10, so lp = 0 and pb = 2.
        if (header >= 9 * 5 * 5) throw new InvalidDataException("LZMA: bad properties");
        lc = header % 9;
        header /= 9;
        lp = header % 5;
        pb = header / 5;
        dictionarySize = BitConverter.ToUInt32(properties, 1);
        // 0x300 probabilities per literal context, with 2^(lc+lp) contexts; lc = 3 and lp = 0 give
        // 8 * 768 = 6144.
        literals = Probs(0x300 << (lc + lp));
    }

    private static ushort[] Probs(int count)
    {
        var result = new ushort[count];
        // 1024 is half of the 11-bit scale of 2048, meaning even odds.
        Array.Fill(result, (ushort)1024);
        return result;
    }

    /// <summary>Decodes exactly <paramref name="size"/> bytes to the destination, checking
    /// the cancellation flag about once per megabyte.</summary>
    public void Decode(Stream destination, long size, Func<bool> cancelled)
    {
        output = destination;
        // The window never needs to hold more than the bytes that will be decoded.
        window ??= new byte[Math.Max(Math.Min((long)dictionarySize, size), 1L << 12)];
        range = uint.MaxValue;
        code = 0;
        ReadByte(); // the coder's first byte: always zero
        for (var i = 0; i < 4; i++) code = (code << 8) | ReadByte();

        uint rep0 = 0, rep1 = 0, rep2 = 0, rep3 = 0;
        var state = 0;
        var positionMask = (1u << pb) - 1;
        while (total < size)
        {
            // The flag is checked only when total is a multiple of 2^20.
            if ((total & ((1 << 20) - 1)) == 0 && cancelled()) throw new OperationCanceledException();
            var posState = (int)(total & positionMask);
            if (Bit(isMatch, (state << 4) + posState) == 0)
            {
                Literal(state, rep0);
                // After a literal, states 0-3 go to 0, states 4-9 go down by 3 and states 10-11 go
                // down by 6.
                state = state < 4 ? 0
                      : state < 10 ? state - 3 : state - 6;
                continue;
            }
            int length;
            if (Bit(isRep, state) != 0)
            {
                // A repeat copies earlier output, so it cannot be the first thing decoded.
                if (total == 0) throw new InvalidDataException("LZMA: data error");
                if (Bit(isRepG0, state) == 0)
                {
                    if (Bit(isRep0Long, (state << 4) + posState) == 0)
                    {
                        // A short repeat copies one byte from rep0 and decodes no length.
                        state = state < 7 ? 9 : 11;
                        Put(Get(rep0 + 1));
                        continue;
                    }
                }
                else
                {
                    // The chosen older distance moves to rep0, and the distances before it each
                    // move down one place.
                    uint distance;
                    if (Bit(isRepG1, state) == 0) distance = rep1;
                    else
                    {
                        if (Bit(isRepG2, state) == 0) distance = rep2;
                        else { distance = rep3; rep3 = rep2; }
                        rep2 = rep1;
                    }
                    rep1 = rep0;
                    rep0 = distance;
                }
                length = Length(repLengths, posState);
                state = state < 7 ? 8 : 11;
            }
            else
            {
                rep3 = rep2;
                rep2 = rep1;
                rep1 = rep0;
                length = Length(lengths, posState);
                state = state < 7 ? 7 : 10;
                rep0 = Distance(length);
                if (rep0 == 0xFFFFFFFF) break; // end of stream marker
                // The distance must fall inside what the window holds: anything below
                // dictionarySize once the window has wrapped, otherwise below windowPosition.
                if (rep0 >= dictionarySize || rep0 >= windowPosition && !windowFull)
                    throw new InvalidDataException("LZMA: distance out of range");
            }
            // Decoded lengths start at 0, and the shortest match is 2 bytes.
            length += MatchMinLength;
            // A match that runs past size is cut off there.
            while (length > 0 && total < size)
            {
                Put(Get(rep0 + 1));
                length--;
            }
        }
        if (total < size) throw new InvalidDataException("LZMA: stream ended early");
        // Put has already written every full wrap of the window, so only the part since the last
        // wrap remains.
        output.Write(window, 0, windowPosition);
    }

    private void Literal(int state, uint rep0)
    {
        var previous = total > 0 ? Get(1) : 0u;
        var symbol = 1;
        // Uses the low lp bits of the position and the top lc bits of the previous byte. With lc =
        // 3, lp = 0 and a previous byte of 0xC5, the context is 0xC5 >> 5 = 6, so probs = 0x300 *
        // 6 = 4608.
        var context = (int)(((total & ((1 << lp) - 1)) << lc) + (previous >> (8 - lc)));
        var probs = 0x300 * context;
        // After a match, the byte at rep0 guides the choice between the sub-tables at 0x100 and
        // 0x200. At the first bit that differs from it, decoding falls back to the plain tree
        // below.
        if (state >= 7)
        {
            var matchByte = Get(rep0 + 1);
            do
            {
                var matchBit = (int)(matchByte >> 7) & 1;
                matchByte <<= 1;
                var bit = Bit(literals, probs + ((1 + matchBit) << 8) + symbol);
                symbol = (symbol << 1) | bit;
                if (matchBit != bit) break;
            } while (symbol < 0x100);
        }
        while (symbol < 0x100) symbol = (symbol << 1) | Bit(literals, probs + symbol);
        // The symbol ends between 0x100 and 0x1FF, with the leading 1 marking its start.
        Put((byte)(symbol - 0x100));
    }

    private int Length(LengthDecoder d, int posState)
    {
        // Low gives 0-7, Mid gives 8-15 and High gives 16-271; here PosStatesMax serves as the
        // offset 16. For example, choice bits 1, 1 and a High value of 5 give 21, which becomes 23
        // bytes after MatchMinLength is added.
        if (Bit(d.Choice, 0) == 0) return Tree(d.Low, posState << 3, 3);
        return Bit(d.Choice, 1) == 0
            ? 8 + Tree(d.Mid, posState << 3, 3)
            : PosStatesMax + Tree(d.High, 0, 8);
    }

    private uint Distance(int length)
    {
        var slot = Tree(posSlot, Math.Min(length, MatchMinLength + 1) << 6, 6);
        if (slot < 4) return (uint)slot;
        // For slot 9: directBits = 3 and result = 3 << 3 = 24. Then three reverse-tree bits from
        // posDecoders at offset 24 - 9 = 15 give 24-31.
        var directBits = (slot >> 1) - 1;
        var result = (uint)((2 | (slot & 1)) << directBits);
        if (slot < EndPosModelIndex)
            return result + (uint)ReverseTree(posDecoders, (int)result - slot, directBits);
        // From slot 14 up, the middle bits are raw and only the low 4 bits are modelled, by the
        // align tree.
        result += DirectBits(directBits - AlignBits) << AlignBits;
        return result + (uint)ReverseTree(align, 0, AlignBits);
    }

    private byte Get(uint distance)
    {
        // Distances here count from 1 (callers pass rep0 + 1); a negative position wraps to the
        // end of the window.
        var position = windowPosition - distance;
        if (position < 0) position += window.Length;
        return window[position];
    }

    private void Put(byte b)
    {
        total++;
        window[windowPosition++] = b;
        if (windowPosition == window.Length)
        {
            windowPosition = 0;
            windowFull = true;
            output.Write(window, 0, window.Length);
        }
    }

    private uint ReadByte()
    {
        if (inPosition == inLength)
        {
            inLength = input.Read(inBuffer, 0, inBuffer.Length);
            inPosition = 0;
            // Once the input is used up, zeros are returned.
            if (inLength <= 0) { inLength = 0; return 0; }
        }
        return inBuffer[inPosition++];
    }

    /// <summary>One binary decision, adapting its probability.</summary>
    private int Bit(ushort[] probs, int index)
    {
        var p = probs[index];
        // Splits range in proportion to p out of 2048.
        var bound = (range >> 11) * p;
        int bit;
        if (code < bound)
        {
            // Each update moves p 1/32 of the way toward 2048 after a 0, or toward 0 after a 1.
            probs[index] = (ushort)(p + ((2048 - p) >> 5));
            range = bound;
            bit = 0;
        }
        else
        {
            probs[index] = (ushort)(p - (p >> 5));
            code -= bound;
            range -= bound;
            bit = 1;
        }
        if (range < TopValue) { range <<= 8; code = (code << 8) | ReadByte(); }
        return bit;
    }

    /// <summary>Raw 50/50 bits, most significant first.</summary>
    private uint DirectBits(int count)
    {
        uint result = 0;
        do
        {
            range >>= 1;
            code -= range;
            // t is all ones when the subtraction went below zero (bit 0), and the next line then
            // restores code; t + 1 gives the bit.
            uint t = 0u - (code >> 31);
            code += range & t;
            if (range < TopValue) { range <<= 8; code = (code << 8) | ReadByte(); }
            result = (result << 1) + t + 1;
        } while (--count > 0);
        return result;
    }

    /// <summary>A probability tree of `bits` binary decisions: `offset` points at element 0,
    /// and the result counts the low `bits` decisions.</summary>
    private int Tree(ushort[] probs, int offset, int bits)
    {
        var index = 1;
        // index starts at 1 and ends between 2^bits and 2^(bits+1) - 1; subtracting 2^bits leaves
        // the value.
        for (var i = 0; i < bits; i++) index = (index << 1) + Bit(probs, offset + index);
        return index - (1 << bits);
    }

    /// <summary>As Tree, decisions the other way around (low bit first).</summary>
    private int ReverseTree(ushort[] probs, int offset, int bits)
    {
        var index = 1;
        var result = 0;
        for (var i = 0; i < bits; i++)
        {
            var bit = Bit(probs, offset + index);
            index = (index << 1) + bit;
            // The first decision becomes the lowest bit of the result.
            result |= bit << i;
        }
        return result;
    }

    private sealed class LengthDecoder
    {
        /// <summary>
        /// Choice[0] separates Low from the rest, and Choice[1] separates Mid from High. Low and
        /// Mid hold 8 probabilities per posState.
        /// </summary>
        public readonly ushort[] Choice = Probs(2);
        public readonly ushort[] Low = Probs(PosStatesMax << 3), Mid = Probs(PosStatesMax << 3), High = Probs(1 << 8);
    }
}
