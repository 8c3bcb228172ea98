/*
 * Fuses consecutive point operations on one image into a single node and runs them over rows of at
 * most 128 pixels, for whole tiles or for streamed rows. Build flattens earlier fused nodes and
 * gray/RGB conversions into one step array, and the constructor validates each step against the
 * format it receives, recording every intermediate format. On first use the chain is compiled into
 * per-plane 8- or 16-bit lookup tables, into a sequence of table and colour-matrix stages, or into
 * nothing, in which case each row is unpacked to floats and run step by step. ComputeTile and
 * ConvertRow both hand rows to RunRow, which picks the first compiled path available.
 */
using OneImage.Kernels;

namespace OneImage;

/// <summary>
/// Runs a fused chain of <see cref="ToneStep"/>s over tiles.
/// </summary>
internal sealed class ToneNode : Node, IRowStage
{
    /// <summary>
    /// The flattened chain in execution order, held in a fresh array built by Build.
    /// </summary>
    private readonly ToneStep[] _steps;
    /// <summary>
    /// Entry i is the format after step i, so the last entry equals Format. The float path
    /// quantises to these formats between steps, and the compilers use them to check that a step
    /// keeps the input format.
    /// </summary>
    private readonly PixelFormat[] _formats;
    /// <summary>
    /// Built lazily by the first row or tile. Two threads may both compile, but each result comes
    /// only from the readonly fields above, so whichever one is stored behaves the same.
    /// </summary>
    private volatile Compiled? _compiled;

    /// <summary>
    /// Chain runs before the base constructor, so an invalid step throws before the node exists.
    /// </summary>
    private ToneNode(Node input, ToneStep[] steps)
        : base(input.Width, input.Height, Chain(input.Format, steps, out var formats), Describe(steps), input)
    {
        _steps = steps;
        _formats = formats;
    }

    PixelFormat IRowStage.OutputFormat => Format;

    void IRowStage.ConvertRow(ReadOnlySpan<byte> source, Span<byte> destination, int width)
    {
        // Four planes of 128 floats, which is why the row is cut into chunks of 128 pixels below.
        Span<float> buffer = stackalloc float[512];
        var plan = _compiled ??= Compile();
        var inBpp = Inputs[0].Format.BytesPerPixel;
        var outBpp = Format.BytesPerPixel;
        // A width of 300, for example, runs as chunks of 128, 128 and 44 pixels. Each chunk is
        // offset by its start times the input and output pixel sizes.
        for (var x = 0; x < width; x += 128)
        {
            var count = Math.Min(128, width - x);
            RunRow(plan, source.Slice(x * inBpp, count * inBpp), destination.Slice(x * outBpp, count * outBpp), count, buffer);
        }
    }

    /// <summary>
    /// Succeeds only when the direct input is a decode source that accepts producing this node's
    /// result itself.
    /// </summary>
    public override bool TryReadDirect(Span<byte> destination, PixelFormat destinationFormat, int degree, CancellationToken cancellationToken)
        => Inputs[0] is DecodeSourceNode decode && decode.TryDecodeInto(destination, destinationFormat, this, degree, cancellationToken);

    /// <summary>Number of steps in the chain.</summary>
    public int StepCount => _steps.Length;

    /// <summary>
    /// Chains point operations into one pass.
    /// </summary>
    public static Node Build(Node input, ToneStep step)
    {
        // A step that cannot change any pixel of the input format adds no node at all.
        if (step.IsNoOp(input.Format))
        {
            return input;
        }
        var steps = new List<ToneStep> { step };
        var node = input;
        // Walks back through the inputs, prepending steps as it goes. Building C on a fused node
        // [A, B] therefore gives one node [A, B, C] over the original input instead of nested
        // nodes.
        while (true)
        {
            if (node is ToneNode { _steps: var earlier } fused)
            {
                steps.InsertRange(0, earlier);
                node = fused.Inputs[0];
                continue;
            }
            // A colour conversion between gray and RGB joins the chain too, so the two run as one pass.
            if (node is ConvertNode convert &&
                IsGrayOrRgb(convert.Format) && IsGrayOrRgb(convert.Inputs[0].Format))
            {
                // The conversion becomes the first step, and Chain carries its output format into
                // the rest of the chain.
                steps.Insert(0, new ConvertStep(convert.Format));
                node = convert.Inputs[0];
                continue;
            }
            break;
        }
        return new ToneNode(node, [.. steps]);
    }

    /// <summary>The descriptors of the chained steps, in order.</summary>
    public IEnumerable<OpDescriptor> StepDescriptors() => _steps.Select(s => s.Descriptor());

    private static bool IsGrayOrRgb(PixelFormat f) => f.Model is ColorModel.Gray or ColorModel.Rgb;

    /// <summary>
    /// Each step is validated against the format produced by the step before it, not against the
    /// node's input. For example, a conversion to RGB followed by a step that needs RGB is
    /// validated against RGB.
    /// </summary>
    private static PixelFormat Chain(PixelFormat input, ToneStep[] steps, out PixelFormat[] formats)
    {
        formats = new PixelFormat[steps.Length];
        var format = input;
        for (var i = 0; i < steps.Length; i++)
        {
            steps[i].Validate(format);
            format = steps[i].Output(format);
            formats[i] = format;
        }
        return format;
    }

    private static OpDescriptor Describe(ToneStep[] steps)
    {
        // A single step keeps its own descriptor, so a one-step node is described exactly like
        // that step.
        if (steps.Length == 1)
        {
            return steps[0].Descriptor();
        }
        // Slot 0 holds the count and slot i+1 the text of step i. Three steps therefore give four
        // parameters: count, step0, step1 and step2.
        var parameters = new OpParameter[steps.Length + 1];
        parameters[0] = new OpParameter("count", (long)steps.Length);
        for (var i = 0; i < steps.Length; i++)
        {
            parameters[i + 1] = new OpParameter("step" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), steps[i].Descriptor().ToString());
        }
        return new OpDescriptor("fused", parameters);
    }

    protected override Tile ComputeTile(int tx, int ty, RenderContext context)
    {
        var plan = _compiled ??= Compile();
        // The source tile is released in every case. The result is released only when the run
        // throws; otherwise ownership passes to the caller.
        var source = Inputs[0].GetTile(tx, ty, context);
        try
        {
            var result = Tile.Rent(Tile.ByteSize(Format), false);
            try
            {
                Run(plan, source.Span, result.Span, TileRect(tx, ty));
                return result;
            }
            catch
            {
                result.Release();
                throw;
            }
        }
        finally
        {
            source.Release();
        }
    }

    private void Run(Compiled plan, ReadOnlySpan<byte> src, Span<byte> dst, ImageRect rect)
    {
        var inBpp = Inputs[0].Format.BytesPerPixel;
        var outBpp = Format.BytesPerPixel;
        var width = rect.Width;
        // One row's floats for the whole chain: four planes of 128.
        Span<float> buffer = stackalloc float[512];
        for (var y = 0; y < rect.Height; y++)
        {
            // Tile rows sit 128 pixels apart in both buffers whatever the rectangle's width, so
            // the row offset uses 128 while each slice covers only width pixels.
            RunRow(plan, src.Slice(y * 128 * inBpp, width * inBpp), dst.Slice(y * 128 * outBpp, width * outBpp), width, buffer);
        }
    }

    /// <summary>
    /// One row of at most 128 pixels.
    /// </summary>
    private void RunRow(Compiled plan, ReadOnlySpan<byte> s, Span<byte> d, int w, Span<float> buf)
    {
        var inFormat = Inputs[0].Format;
        var outFormat = Format;
        // Paths are tried from most specialised to most general: whole-chain tables, mixed stages,
        // a lone step's byte kernel, then the float pipeline.
        if (plan.Lut8 is not null)
        {
            ToneKernel.ApplyLut8(s, d, w, inFormat.ChannelCount, inFormat.ColorChannels, plan.Lut8);
            return;
        }
        if (plan.Lut16 is not null)
        {
            ToneKernel.ApplyLut16(s, d, w, inFormat.ChannelCount, inFormat.ColorChannels, plan.Lut16);
            return;
        }
        if (plan.Stages is not null)
        {
            RunStages(plan.Stages, s, d, w);
            return;
        }
        // Only a lone step may take its own byte path, because that path goes straight from input
        // bytes to output bytes with no quantisation between steps.
        if (_steps.Length == 1 && _steps[0].TryApplyBytes(s, d, inFormat, w))
        {
            return;
        }
        var row = new ToneRow { Buf = buf, Width = w };
        ToneKernel.UnpackRow(s, inFormat, ref row);
        for (var i = 0; i < _steps.Length; i++)
        {
            _steps[i].Apply(ref row);
            // Sample is set to the format this step produced, so the following quantisation and
            // the final pack see the right sample type.
            row.Sample = _formats[i].Sample;
            if (i < _steps.Length - 1)
            {
                // Between steps the floats are quantised to that step's output format. After the
                // last step, PackRow does the storing.
                ToneKernel.QuantizeRow(ref row, _formats[i], _steps[i].ModifiesAlpha);
            }
        }
        ToneKernel.PackRow(ref row, outFormat, d);
    }

    private Compiled Compile()
    {
        var input = Inputs[0].Format;
        // Tables need an integer sample grid and colour samples that do not depend on alpha. Every
        // step must also be channel-wise and keep the input format; any failure sends the chain to
        // CompileStages.
        var channelwise = input.Sample is SampleType.U8 or SampleType.U16 && input.Alpha != AlphaMode.Premultiplied;
        for (var i = 0; i < _steps.Length && channelwise; i++)
        {
            channelwise = _steps[i].ChannelWise(input) && _formats[i] == input;
        }
        if (!channelwise)
        {
            // Stages may be null as well, which leaves RunRow with the single-step or float path.
            return new Compiled(null, null, CompileStages());
        }
        // One table per colour plane; the alpha plane never passes through a step.
        var planes = input.ColorChannels;
        if (input.Sample is SampleType.U8)
        {
            var tables = new byte[planes][];
            var values = new float[256];
            // The domain is every possible 8-bit sample.
            for (var plane = 0; plane < planes; plane++)
            {
                // The ramp is reset for each plane because ApplyAll overwrites it in place.
                for (var i = 0; i < 256; i++)
                {
                    values[i] = i / 255f;
                }
                ApplyAll(plane, values, SampleType.U8);
                tables[plane] = new byte[256];
                for (var i = 0; i < 256; i++)
                {
                    tables[plane][i] = ToneKernel.StoreU8(values[i]);
                }
            }
            return new Compiled(tables, null, null);
        }
        var tables16 = new ushort[planes][];
        // All 65536 possible 16-bit samples are covered, so each plane's table takes 128 KiB of
        // ushort.
        var values16 = new float[65536];
        for (var plane = 0; plane < planes; plane++)
        {
            // Every 16-bit sample, exactly: the domain is the image's own set of values, so the
            // gathered pixels are the computed pixels.
            for (var i = 0; i < 65536; i++)
            {
                values16[i] = i / 65535f;
            }
            ApplyAll(plane, values16, SampleType.U16);
            tables16[plane] = new ushort[65536];
            for (var i = 0; i < 65536; i++)
            {
                tables16[plane][i] = ToneKernel.StoreU16(values16[i]);
            }
        }
        return new Compiled(null, tables16, null);
    }

    private void ApplyAll(int channel, float[] ramp, SampleType sample)
    {
        // Rounds after every step so each intermediate value sits on the sample grid, mirroring
        // the QuantizeRow call between steps in the float path.
        foreach (var step in _steps)
        {
            step.ApplyChannel(channel, ramp);
            ToneKernel.RoundSpan(ramp, sample);
        }
    }

    /// <summary>
    /// Splits an 8-bit chain that mixes channels into table stages and <see cref="ColorMatrixStep"/> stages.
    /// </summary>
    private Stage8[]? CompileStages()
    {
        var input = Inputs[0].Format;
        var tables8 = input.Sample is SampleType.U8 && input.Alpha != AlphaMode.Premultiplied;
        // Only an 8-bit, non-premultiplied chain with at least one colour-matrix step is split
        // into stages; a null result means there is no stage plan.
        if (!tables8 || !_steps.Any(s => s is ColorMatrixStep))
        {
            return null;
        }
        var stages = new List<Stage8>();
        var format = input;
        var i = 0;
        while (i < _steps.Length)
        {
            if (_steps[i] is ColorMatrixStep matrix)
            {
                var output = _formats[i];
                // A matrix stage needs RGB on entry and no premultiplied alpha on exit. Otherwise
                // the whole stage plan is abandoned.
                if (format.Model != ColorModel.Rgb || output.Alpha == AlphaMode.Premultiplied)
                {
                    return null;
                }
                stages.Add(new Stage8(null, matrix, format, output));
                // The matrix may change the format, so the next run is checked against its output.
                format = output;
                i++;
                continue;
            }
            // A run of steps that map their own channel independently is one table per plane.
            var start = i;
            var start_format = format;
            // The run stops at a matrix, at a step that is not channel-wise, or at a step that
            // changes the format.
            while (i < _steps.Length && _steps[i] is not ColorMatrixStep && _steps[i].ChannelWise(format) && _formats[i] == format)
            {
                i++;
            }
            // No progress means the step at i is neither a matrix nor a format-keeping
            // channel-wise step, so no stage can hold it.
            if (i == start)
            {
                return null;
            }
            var planes = start_format.ColorChannels;
            var tables = new byte[planes][];
            var values = new float[256];
            // Full 256-value ramp — see the note in Compile above.
            for (var plane = 0; plane < planes; plane++)
            {
                for (var c = 0; c < 256; c++)
                {
                    values[c] = c / 255f;
                }
                for (var s = start; s < i; s++)
                {
                    _steps[s].ApplyChannel(plane, values);
                    ToneKernel.RoundSpan(values, SampleType.U8);
                }
                tables[plane] = new byte[256];
                for (var c = 0; c < 256; c++)
                {
                    tables[plane][c] = ToneKernel.StoreU8(values[c]);
                }
            }
            stages.Add(new Stage8(tables, null, start_format, start_format));
        }
        return [.. stages];
    }

    private static void RunStages(Stage8[] stages, ReadOnlySpan<byte> src, Span<byte> dst, int width)
    {
        // Two 512-byte scratch rows, enough for 128 pixels of four 8-bit channels, alternate as
        // stage outputs. The first stage reads the source and the last stage writes the
        // destination.
        Span<byte> a = stackalloc byte[512];
        Span<byte> b = stackalloc byte[512];
        for (var i = 0; i < stages.Length; i++)
        {
            var stage = stages[i];
            // Stage i writes a when i is even and b when i is odd, so it reads a when i is odd and
            // b when i is even. With four stages the flow is src→a, a→b, b→a, a→dst.
            var input = i == 0 ? src : (i % 2 == 1 ? a : (ReadOnlySpan<byte>)b);
            var output = i == stages.Length - 1 ? dst : (i % 2 == 0 ? a : b);
            if (stage.Tables is not null)
            {
                ToneKernel.ApplyLut8(input, output, width, stage.In.ChannelCount, stage.In.ColorChannels, stage.Tables);
            }
            else if (!stage.Matrix!.TryApplyBytes(input, output, stage.In, width))
            {
                throw new InvalidOperationException("Color matrix stage does not fit the 8-bit kernel.");
            }
        }
    }

    /// <param name="Tables">One per colour plane of <paramref name="In"/>, when the stage is table based.</param>
    /// <param name="Matrix">Set when this stage mixes the planes. Otherwise null.</param>
    private sealed record Stage8(byte[][]? Tables, ColorMatrixStep? Matrix, PixelFormat In, PixelFormat Out);

    /// <summary>
    /// The compiled form of the chain: lookup tables, or a run of stages.
    /// </summary>
    /// <param name="Lut8">
    /// One 256-entry table per colour plane, already rounded to the 8-bit input grid. Null when
    /// the chain has a stage that depends on more than its own channel.
    /// </param>
    /// <param name="Lut16">The same, for 16-bit images: 65536 entries per plane.</param>
    /// <param name="Stages">
    /// Set instead of the tables when a <see cref="ColorMatrixStep"/> is in the chain. Otherwise null.
    /// </param>
    private sealed record Compiled(byte[][]? Lut8, ushort[][]? Lut16, Stage8[]? Stages);
}
