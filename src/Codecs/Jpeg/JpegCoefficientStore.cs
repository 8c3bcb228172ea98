/*
 * Keeps each component's decoded coefficients as block-row slabs of shorts. In ring mode the
 * constructor rents and zero-fills a fixed set of slots per component, and Release leaves them
 * alone. Otherwise AllocateRow fills a slot on first use, under a lock, and counts its bytes
 * against a cap derived from the compressed bytes read so far. Release and Dispose hand slabs back
 * to the pool.
 */
using System.Buffers;

namespace OneImage.Codecs.Jpeg;

/// <summary>
/// The decoded DCT coefficients of each component, stored as block-row slabs. A slab is one block
/// row (<c>BlocksPerLine × 64</c> shorts). In ring mode a few slots per component are allocated up
/// front and reused; otherwise each block row is allocated on first use, counted against the
/// expansion limit, and returned to the pool when released or when the store is disposed.
/// </summary>
internal sealed class JpegCoefficientStore : IDisposable
{
    private readonly JpegComponent[] _components;
    private readonly short[][][] _rows;   // [component][blockRow] -> slab (or null)
    private readonly bool _ring;          // sequential: keep a few slots and reuse them
    private readonly int _sets;           // rows buffered at once on the parallel path
    private readonly JpegReader _reader;
    private readonly double _maxExpansion;
    private long _allocated;
    private readonly object _allocGate = new();

    public JpegCoefficientStore(JpegFrame frame, bool ring, JpegReader reader, ImageLimits limits,
        int sets = 1)
    {
        // Sets only widens the ring; without ring mode each component gets one slot per block row,
        // so it is forced to 1.
        _sets = ring ? sets : 1;
        _components = frame.Components;
        _ring = ring;
        _reader = reader;
        _maxExpansion = limits.MaxExpansionRatio;
        _rows = new short[_components.Length][][];
        for (var c = 0; c < _components.Length; c++)
        {
            var comp = _components[c];
            // Ring mode keeps V × sets slots per component, all allocated here; otherwise there is
            // one slot per block row, allocated on first use.
            _rows[c] = new short[ring ? comp.V * _sets : comp.BlockRows][];
            if (ring)
                for (var s = 0; s < comp.V * _sets; s++)
                {
                    // These ring slabs are rented directly and are not added to _allocated, so
                    // only on-demand rows count toward the expansion cap.
                    _rows[c][s] = Rent(comp.BlocksPerLine * 64);
                }
        }
    }

    private static short[] Rent(int length)
    {
        var p = Pools<short>.Pool.Rent(length);
        p.AsSpan(0, length).Clear();  // pool contents are garbage
        return p;
    }

    /// <summary>
    /// Double-checked allocation: a caller that finds the slot filled gets that slab back, and
    /// nothing more is counted. Example: a row of 100 blocks asks for 6400 shorts, which adds 12800
    /// bytes. With ratio 10 and 100000 bytes read, the cap is 10 × 165536 = 1655360 bytes.
    /// </summary>
    private short[] AllocateRow(short[][] rows, int slot, int len)
    {
        lock (_allocGate)
        {
            // Another caller may already have installed this row.
            var row = rows[slot];  // plain - _allocGate provides the happens-before
            if (row != null) return row;
            // Two bytes per short, and long arithmetic so large rows cannot overflow the count.
            _allocated += len * 2L;
            // The 65536 of slack gives early rows room before much input has been read; a
            // positive-infinite ratio turns the check off.
            if (_allocated > _maxExpansion * (_reader.BytesRead + 65536)
                && !double.IsPositiveInfinity(_maxExpansion))
                throw new ImageLimitException(
                    "JPEG coefficient data would expand beyond the allowed ratio of the compressed size.");
            var slab = Rent(len);
            Volatile.Write(ref rows[slot], slab);  // publishes after the zero-fill
            return slab;
        }
    }

    /// <summary>
    /// One block row of a component, BlocksPerLine × 64 shorts. Ring mode maps the row onto its
    /// slot (row modulo V × sets); otherwise the row's own slab is allocated on first use.
    /// </summary>
    public Span<short> Row(JpegComponent c, int blockRow)
    {
        var rows = _rows[c.Index];
        var len = c.BlocksPerLine * 64;
        if (_ring) return rows[blockRow % rows.Length].AsSpan(0, len);
        var row = Volatile.Read(ref rows[blockRow]) ?? AllocateRow(rows, blockRow, len);
        return row.AsSpan(0, len);
    }

    /// <summary>Returns one block row's slab to the pool; ring slots are kept.</summary>
    public void Release(JpegComponent c, int blockRow)
    {
        // Ring slots are reused for the whole decode; otherwise each row is retained until it is
        // released here.
        if (_ring) return;
        // Uses the same lock as AllocateRow, so a slot cannot be freed while another thread is
        // installing it, and the byte count stays consistent.
        lock (_allocGate)
        {
            var row = _rows[c.Index][blockRow];
            if (row != null)
            {
                Pools<short>.Pool.Return(row);
                _rows[c.Index][blockRow] = null;
                // Subtracts the bytes of a BlocksPerLine × 64 row, which matches what AllocateRow
                // counted for a row of that length.
                _allocated -= c.BlocksPerLine * 64L * 2L;
            }
        }
    }

    /// <summary>
    /// Returns every slab still held, ring slots and unreleased rows alike, and nulls each one so a
    /// second Dispose returns nothing twice. It does not take the allocation lock.
    /// </summary>
    public void Dispose()
    {
        foreach (var rows in _rows)
            for (var k = 0; k < rows.Length; k++)
            {
                var r = rows[k];
                if (r != null)
                {
                    Pools<short>.Pool.Return(r);
                    rows[k] = null;
                }
            }
    }
}
