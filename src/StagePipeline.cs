/*
 * Runs a chain of color stages over interleaved float samples. The constructor checks that each
 * stage's input width matches the previous output, drops identity curves and multiplies
 * neighbouring matrices into one. Run then streams samples chunk by chunk through the remaining
 * stages, alternating two pooled buffers and writing the last stage straight into the destination.
 */
namespace OneImage;

/// <summary>
/// A sample-running pipeline of color stages: adjacent matrix stages are fused at build time and the
/// intermediate buffers are pooled, with samples processed in fixed-size chunks.
/// </summary>
internal sealed class StagePipeline
{
    private readonly Stage[] _stages;

    public StagePipeline(List<Stage> stages, int inChannels)
    {
        List<Stage> fused = new();
        int width = inChannels;
        foreach (Stage raw in stages)
        {
            // A three-channel scale becomes a matrix so it can fuse with neighbouring matrices.
            Stage stage = raw is ScaleStage s && raw.In == 3 ? s.ToMatrix() : raw;
            if (stage.In != width)
            {
                throw new ImageOperationException("Color pipeline stages do not chain.");
            }
            // Width advances before an identity curve is skipped; skipping one between two
            // matrices leaves them adjacent, so they are composed.
            width = stage.Out;
            if (stage is CurveStage { IsIdentity: true })
            {
                continue; // identity curves are dropped
            }
            if (stage is MatrixStage m && fused.Count > 0 && fused[^1] is MatrixStage prev)
            {
                fused[^1] = MatrixStage.Compose(prev, m);
            }
            else
            {
                fused.Add(stage);
            }
        }
        _stages = [.. fused];
        In = inChannels;
        Out = width;
    }

    public int In { get; }
    public int Out { get; }
    public IReadOnlyList<Stage> Stages => _stages;

    /// <summary>True when only curves, matrices and gray/Y stages remain.</summary>
    public bool IsMatrixShaper => _stages.All(s => s is CurveStage or MatrixStage or GrayToXyzStage or XyzToGrayStage);

    /// <summary>A copy where every curve stage is replaced by its tabulated form.</summary>
    public StagePipeline Tabulated()
    {
        List<Stage> folded = new();
        foreach (Stage s in _stages)
        {
            folded.Add(s is CurveStage c ? c.Tabulated() : s);
        }
        // Rebuilding through the constructor repeats the chaining check and fusion.
        return new StagePipeline(folded, In);
    }

    private const int Chunk = 1024;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveOptimization)]
    public void Run(ReadOnlySpan<float> src, Span<float> dst, int n)
    {
        if (_stages.Length == 0)
        {
            // With no stages Out equals In, so dst must hold n * In floats.
            src[..(n * In)].CopyTo(dst);
            return;
        }
        if (_stages.Length == 1)
        {
            // A single stage needs no intermediate buffer and runs over all n samples at once.
            _stages[0].Apply(src, dst, n);
            return;
        }
        // Each buffer fits Chunk samples of four channels, so every stage but the last must output
        // at most four.
        float[] pa = Pools<float>.Pool.Rent(Chunk * 4);
        float[] pb = Pools<float>.Pool.Rent(Chunk * 4);
        try
        {
            // For n = 2500 the chunks are 1024, 1024 and 452 samples.
            for (int start = 0; start < n; start += Chunk)
            {
                int m = Math.Min(Chunk, n - start);
                ReadOnlySpan<float> s = src.Slice(start * In, m * In);
                for (int i = 0; i < _stages.Length; i++)
                {
                    Stage st = _stages[i];
                    // Even stages write pa and odd ones pb, so a stage never writes the buffer it
                    // reads: stage 0 writes pa, stage 1 reads pa into pb, and stage 2 reads pb
                    // into pa.
                    Span<float> d = i == _stages.Length - 1
                        ? dst.Slice(start * Out, m * Out)
                        : ((i & 1) == 0 ? ((Span<float>)pa).Slice(0, m * st.Out) : ((Span<float>)pb).Slice(0, m * st.Out));
                    st.Apply(s, d, m);
                    s = d;
                }
            }
        }
        finally
        {
            Pools<float>.Pool.Return(pa);
            Pools<float>.Pool.Return(pb);
        }
    }
}
