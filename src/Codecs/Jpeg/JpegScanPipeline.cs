/*
 * Runs the scans of a progressive frame for the decoder core: each scan's quantization tables
 * are latched, AC scans of DC-only components are skipped, and the rest are decoded into the
 * coefficient store one after another until the image ends. Rows are then handed to the caller
 * in order, leaf MCU rows at a time between cancellation checks, and Run reports how many rows
 * went out and whether the caller stopped them.
 */
namespace OneImage.Codecs.Jpeg;

/// <summary>
/// Decodes the remaining scans of a progressive frame and hands the finished MCU rows on.
/// </summary>
internal sealed class JpegScanPipeline : IDisposable
{
    private readonly JpegReader _reader;
    private readonly JpegHeaders _h;
    private readonly JpegFrame _f;
    private readonly JpegTables _tables;
    private readonly JpegScanDecoder _scans;
    private readonly bool[] _dcOnly;
    private readonly ImageLimits _limits;
    private readonly int _leaf;
    private readonly CancellationToken _ct;

    /// <summary>
    /// True for a progressive frame; leaf is the number of MCU rows posted between cancellation
    /// checks, one MCU row per Vmax block rows, at least one.
    /// </summary>
    public static bool Wanted(JpegFrame f, JpegReader reader, ImageLimits limits, out int leaf)
    {
        leaf = Math.Max(1, f.Vmax);
        return f.Progressive && f.McusY > 0;
    }

    public JpegScanPipeline(JpegReader reader, JpegHeaders h, JpegFrame f, JpegTables tables,
        JpegCoefficientStore store, bool[] dcOnly, ImageLimits limits, int leaf, CancellationToken ct)
    {
        _reader = reader;
        _h = h;
        _f = f;
        _tables = tables;
        _dcOnly = dcOnly;
        _limits = limits;
        _leaf = Math.Max(1, leaf);
        _ct = ct;
        _scans = new JpegScanDecoder(reader, f, tables, store)
        {
            DcOnlyComponents = dcOnly.Contains(true) ? dcOnly : null
        };
    }

    /// <summary>
    /// Decodes first and every following scan, then posts the MCU rows through ready. Returns
    /// whether a scan is left for the caller (in next); mcusCounted is the number of rows posted
    /// and refused is set when ready refused a row.
    /// </summary>
    public bool Run(JpegScan first, Func<int, bool> ready, out int mcusCounted, out bool refused,
        out JpegScan next)
    {
        var scan = first;
        var more = true;
        while (more)
        {
            _ct.ThrowIfCancellationRequested();
            JpegDecoderCore.LatchQuantTables(scan, _tables);
            if (scan.Ss > 0 && scan.Components.Length == 1 && _dcOnly[scan.Components[0].Index])
                _reader.SkipEntropyData();
            else
                _scans.Decode(scan, null, _ct);
            more = JpegDecoderCore.NextScan(_reader, _h, _f, _tables, _limits, out scan);
        }

        mcusCounted = 0;
        refused = false;
        while (mcusCounted < _f.McusY && !refused)
        {
            _ct.ThrowIfCancellationRequested();
            var end = Math.Min(_f.McusY, mcusCounted + _leaf);
            for (; mcusCounted < end; mcusCounted++)
            {
                if (!ready(mcusCounted))
                {
                    // The refused row counts as handed on, so the caller does not post it again.
                    mcusCounted++;
                    refused = true;
                    break;
                }
            }
        }

        next = null!;
        return false;
    }

    public void Dispose()
    {
    }
}
