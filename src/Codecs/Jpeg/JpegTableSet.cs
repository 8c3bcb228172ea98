/*
 * Pools sets of two DC and two AC Huffman encode tables plus two 257-entry AC frequency arrays.
 * Rent takes a pooled set or makes a new one, and Return clears every table and array before it
 * adds the set back.
 */
using System.Collections.Concurrent;

namespace OneImage.Codecs.Jpeg;

internal sealed class JpegTableSet
{
    private static readonly ConcurrentBag<JpegTableSet> s_pool = [];
    private int _returned;

    public JpegHuffmanEncodeTable[] Dc { get; } = [new(), new()];
    public JpegHuffmanEncodeTable[] Ac { get; } = [new(), new()];
    public long[][] AcFreq { get; } = [new long[257], new long[257]];

    public static JpegTableSet Rent() =>
        s_pool.TryTake(out JpegTableSet? set) ? set : new JpegTableSet();

    public void Return()
    {
        // A Return that overlaps one already in progress sees 1 and leaves without clearing or
        // adding the set.
        if (Interlocked.Exchange(ref _returned, 1) != 0) return;
        foreach (JpegHuffmanEncodeTable table in Dc) table.Reset();
        foreach (JpegHuffmanEncodeTable table in Ac) table.Reset();
        Array.Clear(AcFreq[0]);
        Array.Clear(AcFreq[1]);
        Volatile.Write(ref _returned, 0);
        s_pool.Add(this);
    }
}
