/*
 * Holds one Huffman encode table indexed by symbol. Build assigns canonical codes from 16
 * per-length counts and a value list. BuildOptimal derives those counts and values from the
 * frequencies in Freq, which a counting pass gathers, and then calls Build. Code lengths are
 * capped at 16 bits, and one longest code is held back so that no symbol gets an all-ones code.
 */
using System.Buffers.Binary;

namespace OneImage.Codecs.Jpeg;

internal sealed class JpegHuffmanEncodeTable
{
    public int Count;
    public readonly uint[] Code = new uint[256];
    public readonly byte[] Size = new byte[256];
    public readonly long[] Freq = new long[257];
    /// <summary>
    /// Bits[n] is the number of codes of length n; Bits[0] stays unused.
    /// </summary>
    public readonly byte[] Bits = new byte[17];
    public readonly byte[] Values = new byte[256];

    public void Reset()
    {
        Array.Clear(Code);
        Array.Clear(Size);
        Array.Clear(Freq);
        Array.Clear(Bits);
        Array.Clear(Values);
        Count = 0;
    }

    public void Build(ReadOnlySpan<byte> counts, ReadOnlySpan<byte> values)
    {
        Array.Clear(Size);
        Array.Clear(Code);
        var count = 0;
        for (var length = 1; length <= 16; length++)
        {
            // counts is zero-based, so counts[0] is the number of 1-bit codes.
            Bits[length] = counts[length - 1];
            count += counts[length - 1];
        }

        Count = count;
        // values must hold at least as many entries as the counts add up to, or the slice throws.
        values[..count].CopyTo(Values);

        var code = 0u;
        var index = 0;
        // Canonical order: codes of one length are consecutive, and the next length starts from
        // the shifted code. With counts {0,2,1}, two symbols get 00 and 01, code becomes 2, the
        // shift makes it 4, and the third symbol gets 100.
        for (var length = 1; length <= 16; length++)
        {
            for (var i = 0; i < Bits[length]; i++)
            {
                Code[Values[index]] = code++;
                Size[Values[index]] = (byte)length;
                index++;
            }

            code <<= 1;
        }
    }

    public unsafe void BuildOptimal()
    {
        // Works on a copy so Freq keeps the counted values.
        long[] freq = (long[])Freq.Clone();
        var any = false;
        for (var i = 0; i < 256; i++) any |= freq[i] != 0;
        // With nothing counted, symbol 0 gets a weight so the table still has one real code.
        if (!any) freq[0] = 1;
        freq[256] = 1; // reserved symbol so no code is all-ones
        var codeSize = new int[257];
        var chain = new int[257];
        Array.Fill(chain, -1);

        while (true)
        {
            // Each pass takes the two smallest non-zero weights; because of <=, ties go to the
            // higher symbol. The loop ends when v2 finds no second group, that is, when one tree
            // remains.
            var v1 = -1;
            var smallest = long.MaxValue;
            for (var s = 0; s <= 256; s++)
            {
                if (freq[s] != 0 && freq[s] <= smallest)
                {
                    smallest = freq[s];
                    v1 = s;
                }
            }

            var v2 = -1;
            smallest = long.MaxValue;
            for (var s = 0; s <= 256; s++)
            {
                if (freq[s] != 0 && freq[s] <= smallest && s != v1)
                {
                    smallest = freq[s];
                    v2 = s;
                }
            }

            if (v2 < 0) break;
            // Group v2 joins v1; its weight is zeroed so later passes skip it.
            freq[v1] += freq[v2];
            freq[v2] = 0;
            // chain merging: every symbol in both groups moves one level deeper
            codeSize[v1]++;
            // codeSize[i] ends as symbol i's code length, and chain links each group's symbols into
            // a list.
            while (chain[v1] >= 0)
            {
                v1 = chain[v1];
                codeSize[v1]++;
            }

            // Hangs v2's list off the tail of v1's list, so the merged group is walked as one.
            chain[v1] = v2;
            codeSize[v2]++;
            while (chain[v2] >= 0)
            {
                v2 = chain[v2];
                codeSize[v2]++;
            }
        }

        // bit-length counts by code length
        var bitCounts = new int[34];
        for (var i = 0; i <= 256; i++)
        {
            // Counts symbols by tree depth, including the reserved symbol 256.
            if (codeSize[i] > 0) bitCounts[Math.Min(codeSize[i], 33)]++;
        }

        // JPEG calls for no codes longer than 16 bits
        for (var i = 32; i > 16; i--)
        {
            while (bitCounts[i] > 0)
            {
                // j is the longest length below i - 1 that still has a code to split.
                var j = i - 2;
                while (bitCounts[j] == 0) j--;
                bitCounts[i] -= 2;       // remove two codes of this length
                bitCounts[i - 1]++;      // their prefix becomes a code
                bitCounts[j + 1] += 2;   // a shorter code splits into two
                bitCounts[j]--;
            }
        }

        // The reserved symbol sits at the longest remaining length, so one code there is removed.
        var length = 16;
        while (bitCounts[length] == 0) length--;
        bitCounts[length]--; // drop one reserved all-ones code

        Array.Clear(Bits);
        for (var i = 1; i <= 16; i++) Bits[i] = (byte)bitCounts[i];

        // symbols sorted by code length, smaller values first within a length
        var numValues = 0;
        var sortedValues = stackalloc byte[256];
        // Only symbols 0 to 255 are listed, ordered by unlimited length. Build hands out the
        // limited lengths in this order, so the rarest symbols take the longest codes.
        for (var len = 1; len <= 32; len++)
        {
            for (var i = 0; i < 256; i++)
            {
                if (codeSize[i] == len) sortedValues[numValues++] = (byte)i;
            }
        }

        var counts = stackalloc byte[16];
        for (var i = 0; i < 16; i++) counts[i] = Bits[i + 1];
        Build(new ReadOnlySpan<byte>(counts, 16), new ReadOnlySpan<byte>(sortedValues, numValues));
    }
}
