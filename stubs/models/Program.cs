// STAND-IN MODELS. The trained ONNX networks of AI.DiagSystem cannot be had. This tool writes small
// ONNX graphs with the exact input/output names and static shapes of each network class in
// src/Workers/InferenceNetworks/Onnx, so that the library's own loading and pre/post-processing code
// can load and run them. They compute their outputs from the input with a few standard operators by
// simple gray-level rules; they are NOT trained and diagnose nothing.
//
// Usage: dotnet run --project stubs/models -- <outputFolder>
// Every file is named after the class's NetworkName and holds plain ONNX bytes (IR 8, opset 13).
// The four composite heads are packs: int32 count, then per graph int32 length + bytes (little-endian),
// the focal graph (detector/segmenter) strictly larger than the diffuse classifier.
//
// Each graph first recovers the raw 8-bit gray g of the preprocessed input (x = g*a + b, per class;
// multi-channel inputs use the mean over the colour channels). Bands of g:
//   background < 30 | dark [30,80) | mid [80,130) | light [130,180) | lesion [180,240) | strong echo >= 240
// Band tests use integer edges (g >= t is tested as g > t - 0.5). Segmentation maps give the winning
// channel 0.95 and share 0.05 among the others (1-channel map: 0.95 / 0.05).
// Rules:
//   ScanBodyPartsFiveClassifier  score_k = fraction of pixels in band k: [30,80)->0 Breast,
//                                [80,130)->1 Abdomen, [130,180)->2 Neck, [180,240)->3, >=240->4;
//                                output Softmax(20 * scores).
//   OrganDetector-Abdomen        ch1 Liver [80,130), ch2 Cholecyst [30,55), ch3 Kidney [55,80),
//                                ch4 Spleen [130,180), ch0 everything else.
//   OrganDetector-Thyroid-Carotid ch1 Thyroid [130,180), ch3 CarotidArtery [30,80), ch0 else; 2,4,5 low.
//   CarotidArterySeg             one map: 0.95 on [30,80), else 0.05.
//   YOLO (BIRads 7 cls, Liver-FocalObd 4 cls, Thyroid-TIRads 6 cls): lesion mask m = g >= 180. Rows
//                                0..99: 10x10 grid of 32-px cells, 96-px window centred on the cell;
//                                rows 100..124: 5x5 grid of 64-px cells, 192-px window; row 125: the
//                                whole image, only when no other row fired; other rows 0.
//                                A row fires when its window holds >= 12 lesion pixels, the bounding
//                                box of m in the window does not touch the window border (sides
//                                beyond the image excepted) and the box centre lies in the cell:
//                                cx, cy, w, h = that box (input pixels), objectness 0.95 / 0.90 / 0.85
//                                (32-px grid / 64-px grid / whole image), class c = 0.95 (others 0.01)
//                                where c is the sub-band of the mean g of m in the window:
//                                [180 + 60c/nc, 180 + 60(c+1)/nc) (integer division), open-ended at
//                                both ends. A blob up to 64 px gives two identical rows (one per grid),
//                                up to 128 px one row; larger lesions fall back to the whole-image row.
//   Liver-DiffuseClr             4th channel (gray masked by the liver contour): mean g over g > 0
//                                < 105 -> class 0, >= 105 -> class 1 (p = 0.99).
//   Thyroid-DiffuseClr           mean g over pixels in [130,180): < 155 -> class 0, >= 155 -> 1 (p = 0.98).
//   Cholecyst-DiffuseClr         4th channel: mean g over g > 0: < 42 -> class 0, >= 42 -> 1 (p = 0.99).
//   *-LesionContourSeg           ch1 = g >= 180, ch0 = else.
//   Liver-/Cholecyst-FocalSeg    g >= 180 -> ch 1 + sub-band of g: [180,199) [199,218) [218,237) [237,256);
//                                ch0 else (NHWC output).
//   Carotid-PlaqueSeg            ch1 = g >= 180, ch0 = else.
//   *CalcificationDescription    ch1 = g >= 240, ch0 = else (Thyroid: mean of the 3 colour planes).
using Google.Protobuf;
using Onnx;

namespace StandInModels;

/// <summary>Entry point: builds every stand-in graph and writes it under its NetworkName.</summary>
internal static class Program
{
    private const float A255 = 1f / 255f;

    private static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("usage: dotnet run --project stubs/models -- <outputFolder>");
            return 2;
        }
        Directory.CreateDirectory(args[0]);
        foreach (var (file, bytes) in BuildAll())
        {
            File.WriteAllBytes(Path.Combine(args[0], file), bytes);
            Console.WriteLine($"{bytes.Length,9} {file}");
        }
        return 0;
    }

    /// <summary>One entry per network class (file name = NetworkName).</summary>
    private static IEnumerable<(string File, byte[] Bytes)> BuildAll()
    {
        // Channel 1 = g >= t, channel 0 = the rest.
        static Func<Builder, string, string?[]> AtLeast(int t) => (b, g) => new[] { b.Step(g, t) };
        byte[] scanPart = Classifier("input.1", 3, 224, A255, 0, "532", 5, ScanPartScores);
        byte[] organAbdomen = Seg("input.1", 1, 256, A255, 0, "583", 5, false,
            (b, g) => new[] { b.Band(g, 80, 130), b.Band(g, 30, 55), b.Band(g, 55, 80), b.Band(g, 130, 180) });
        byte[] organNeck = Seg("input.1", 3, 256, A255, 0, "755", 6, false,
            (b, g) => new[] { b.Band(g, 130, 180), null, b.Band(g, 30, 80), null, null });
        byte[] carotidSeg = Seg("Input3", 1, 256, 1, 0, "StableSigmoid2537_Output_0", 1, false,
            (b, g) => new[] { b.Band(g, 30, 80) });
        byte[] birads = Yolo(6300, 7);
        byte[] liverObd = Yolo(6375, 4);
        byte[] thyroidObd = Yolo(6300, 6);
        byte[] liverClr = Classifier("input.1", 4, 224, A255, 0, "564", 5, (b, g) => MaskedMeanClass(b, g, 105));
        byte[] cholecystClr = Classifier("input_1:0", 4, 128, A255, 0, "output_1:0", 3, (b, g) => MaskedMeanClass(b, g, 42));
        byte[] thyroidClr = Classifier("input.1", 3, 224, A255, 0, "543", 2, (b, g) => BandMeanClass(b, g, 130, 180, 155));
        byte[] liverFocalSeg = Seg("input_1:0", 3, 256, A255, 0, "output_1:0", 5, true, FocalBands);
        byte[] cholecystFocalSeg = Seg("input_1:0", 3, 128, 1f / 127.5f, -1, "output_1:0", 5, true, FocalBands);

        yield return ("ScanBodyPartsFiveClassifier-Breast-Abdomen-Neck.emd", scanPart);
        yield return ("OrganDetector-Abdomen.emd", organAbdomen);
        yield return ("OrganDetector-Thyroid-CarotidArtery.emd", organNeck);
        yield return ("OrganDetector-Neck-CarotidArterySeg.emd", carotidSeg);
        yield return ("OutputHead-Breast-BIRads-ObjectDetection-Onnx.emd", birads);
        yield return ("Liver-FocalObd.emd", liverObd);
        yield return ("Liver-DiffuseClr.emd", liverClr);
        yield return ("OutputHead-Liver-DetectorAndClassifier.emd", Pack(liverObd, liverClr));
        yield return ("Liver-FocalSeg.emd", liverFocalSeg);
        yield return ("OutputHead-Liver-SemanticSegAndClassifier.emd", Pack(liverFocalSeg, liverClr));
        yield return ("Cholecyst-FocalSeg.emd", cholecystFocalSeg);
        yield return ("Cholecyst-DiffuseClr.emd", cholecystClr);
        yield return ("OutputHead-Cholecyst-SemanticSegAndClassifier.emd", Pack(cholecystFocalSeg, cholecystClr));
        yield return ("OutputHead-Carotid-PlaqueSeg.emd", Seg("input.1", 3, 256, A255, 0, "740", 2, false, AtLeast(180)));
        yield return ("Thyroid-TIRads-FocalObd.emd", thyroidObd);
        yield return ("Thyroid-DiffuseClr.emd", thyroidClr);
        yield return ("OutputHead-Thyroid-DetectorAndClassifier.emd", Pack(thyroidObd, thyroidClr));
        yield return ("Breast-LesionContourSeg.emd", Seg("input.1", 3, 256, A255, 0, "591", 2, false, AtLeast(180)));
        yield return ("Liver-LesionContourSeg.emd", Seg("input.1", 1, 128, 1, 0, "660", 2, true, AtLeast(180)));
        yield return ("Thyroid-LesionContourSeg.emd", Seg("input.1", 3, 256, A255, 0, "634", 2, false, AtLeast(180)));
        yield return ("ThyroidCalcificationDescription.emd", Seg("input.1", 4, 320, 1, 0, "644", 2, false, AtLeast(240)));
        yield return ("BreastCalcificationDescription.emd", Seg("input.1", 3, 256, 1, 0, "644", 2, false, AtLeast(240)));
    }

    #region Network kinds

    /// <summary>
    /// Segmentation net: input [1,cIn,size,size] with x = g*a + b; <paramref name="foreground"/> gives
    /// indicator maps for channels 1..cOut-1 (null = always low; for cOut = 1 the single map);
    /// channel 0 is the complement. Output NCHW [1,cOut,size,size] or NHWC [1,size,size,cOut].
    /// </summary>
    private static byte[] Seg(string input, int cIn, int size, float a, float b, string output, int cOut, bool nhwc,
        Func<Builder, string, string?[]> foreground)
    {
        long[] outShape = nhwc ? new long[] { 1, size, size, cOut } : new long[] { 1, cOut, size, size };
        var g = new Builder(input, new long[] { 1, cIn, size, size }, output, outShape);
        string gray = g.Gray(cIn, a, b);
        string?[] fg = foreground(g, gray);
        float low = cOut == 1 ? 0.05f : 0.05f / (cOut - 1);
        var maps = new List<string>();
        if (cOut > 1)
        {
            string sum = fg.Where(f => f != null).Aggregate((x, y) => g.Add(x!, y!))!;
            maps.Add(g.Sub(g.C(1f), sum));
        }
        maps.AddRange(fg.Select(f => f ?? g.Mul(gray, g.C(0f))));
        var probs = maps.Select(m => g.Add(g.Mul(m, g.C(0.95f - low)), g.C(low))).ToArray();
        string result = g.Op("Concat", probs, Builder.Int("axis", 1));
        if (nhwc)
        {
            result = g.Op("Transpose", new[] { result }, Builder.Ints("perm", 0, 2, 3, 1));
        }
        return g.Finish(result);
    }

    /// <summary>Classifier: <paramref name="logits"/> gives the [1,nCls] logits; output Softmax over them.</summary>
    private static byte[] Classifier(string input, int cIn, int size, float a, float b, string output, int nCls,
        Func<Builder, string, string[]> logits)
    {
        var g = new Builder(input, new long[] { 1, cIn, size, size }, output, new long[] { 1, nCls });
        // 4-channel classifiers: the 4th channel is the gray plane masked by the contour.
        string gray = cIn == 4 ? g.Affine(g.Slice(g.In, 3, 4), 1 / a, -b / a) : g.Gray(cIn, a, b);
        var l = logits(g, gray).ToList();
        while (l.Count < nCls)
        {
            l.Add(g.Mul(l[0], g.C(0f)));
        }
        return g.Finish(g.Op("Softmax", new[] { g.Op("Concat", l.ToArray(), Builder.Int("axis", 1)) }, Builder.Int("axis", 1)));
    }

    private static string[] ScanPartScores(Builder g, string gray)
    {
        int[] edges = { 30, 80, 130, 180, 240, 256 };
        return Enumerable.Range(0, 5)
            .Select(k => g.Mul(g.MeanHW(g.Band(gray, edges[k], edges[k + 1])), g.C(20f)))
            .ToArray();
    }

    /// <summary>Two logits (6 for the winner): class 1 when the mean of g over g > 0 reaches the threshold.</summary>
    private static string[] MaskedMeanClass(Builder g, string gray, float threshold)
    {
        return TwoClass(g, g.MaskedMean(gray, g.Step(gray, 1)), threshold, 6f);
    }

    /// <summary>Two logits (4 for the winner): class 1 when the mean of g over the band [lo,hi) reaches the threshold.</summary>
    private static string[] BandMeanClass(Builder g, string gray, int lo, int hi, float threshold)
    {
        return TwoClass(g, g.MaskedMean(gray, g.Band(gray, lo, hi)), threshold, 4f);
    }

    private static string[] TwoClass(Builder g, string mean, float threshold, float logit)
    {
        // A 0.01 tolerance absorbs float error on means of exactly-threshold gray values.
        string c1 = g.Op("Cast", new[] { g.Op("Greater", new[] { mean, g.C(threshold - 0.01f) }) }, Builder.Int("to", 1));
        string c0 = g.Sub(g.C(1f), c1);
        return new[] { g.Mul(c0, g.C(logit)), g.Mul(c1, g.C(logit)) };
    }

    private static string?[] FocalBands(Builder g, string gray)
    {
        return new string?[] { g.Band(gray, 180, 199), g.Band(gray, 199, 218), g.Band(gray, 218, 237), g.Step(gray, 237) };
    }

    /// <summary>YOLO detector: input "images" [1,3,320,320] = g/255, output "output" [1,rows,5+nc].</summary>
    private static byte[] Yolo(int rows, int nc)
    {
        var g = new Builder("images", new long[] { 1, 3, 320, 320 }, "output", new long[] { 1, rows, 5 + nc });
        string gray = g.Gray(3, A255, 0);
        var px = Enumerable.Range(0, 320);
        var yolo = new YoloInputs(nc, g.Step(gray, 180), gray, g.C(px.Select(i => i + 1f).ToArray(), 1, 1, 1, 320),
            g.C(px.Select(i => 320f - i).ToArray(), 1, 1, 1, 320), g.C(px.Select(i => i + 1f).ToArray(), 1, 1, 320, 1),
            g.C(px.Select(i => 320f - i).ToArray(), 1, 1, 320, 1));
        var (fine, fineValid) = YoloScale(g, yolo, 32, 96, 0.95f, null);
        var (coarse, coarseValid) = YoloScale(g, yolo, 64, 192, 0.90f, null);
        // Whole-image fallback row: fires only when neither grid fired (e.g. a lesion wider than 128 px).
        string noneFired = g.Mul(NoneFired(g, fineValid), NoneFired(g, coarseValid));
        var (whole, _) = YoloScale(g, yolo, 320, 320, 0.85f, noneFired);
        string all = g.Op("Concat", new[] { fine, coarse, whole }, Builder.Int("axis", 1));
        string pads = g.CI(new long[] { 0, 0, 0, 0, rows - 126, 0 }, 6);
        return g.Finish(g.Op("Pad", new[] { all, pads }));
    }

    /// <summary>Tensors shared by the YOLO grids: m = g >= 180, coordinate rows/columns x+1, 320-x, y+1, 320-y.</summary>
    private sealed record YoloInputs(int Nc, string M, string Gray, string X1, string WX, string Y1, string HY);

    private static string NoneFired(Builder g, string valid) =>
        g.Sub(g.C(1f), g.Op("ReduceMax", new[] { valid }, Builder.Ints("axes", 2, 3), Builder.Int("keepdims", 1)));

    /// <summary>
    /// Rows of one grid of (320/stride)^2 cells, each with a window of <paramref name="k"/> px centred on the
    /// cell: [1, n*n, 5+nc], plus the [1,1,n,n] map of firing cells. <paramref name="gate"/> (optional)
    /// multiplies the firing map.
    /// </summary>
    private static (string Rows, string Valid) YoloScale(Builder g, YoloInputs t, int stride, int k, float objectness, string? gate)
    {
        int n = 320 / stride, pad = (k - stride) / 2, nc = t.Nc;
        float area = k * k;
        var pool = new[] { Builder.Ints("kernel_shape", k, k), Builder.Ints("strides", stride, stride), Builder.Ints("pads", pad, pad, pad, pad) };
        var avgPool = pool.Append(Builder.Int("count_include_pad", 1)).ToArray();
        string xEnd = g.Op("MaxPool", new[] { g.Mul(t.M, t.X1) }, pool);           // max x + 1 of m in the window
        string xMin = g.Sub(g.C(320f), g.Op("MaxPool", new[] { g.Mul(t.M, t.WX) }, pool));
        string yEnd = g.Op("MaxPool", new[] { g.Mul(t.M, t.Y1) }, pool);
        string yMin = g.Sub(g.C(320f), g.Op("MaxPool", new[] { g.Mul(t.M, t.HY) }, pool));
        string count = g.Mul(g.Op("AveragePool", new[] { t.M }, avgPool), g.C(area));
        string sumG = g.Mul(g.Op("AveragePool", new[] { g.Mul(t.M, t.Gray) }, avgPool), g.C(area));
        string meanG = g.Div(sumG, g.Op("Max", new[] { count, g.C(1f) }));
        string cx = g.Mul(g.Add(xEnd, xMin), g.C(0.5f));
        string cy = g.Mul(g.Add(yEnd, yMin), g.C(0.5f));

        // Per-cell limits: centre in [cell, cell + stride); box strictly inside the window, except on
        // window sides that lie beyond the image (a blob may touch the image edge).
        var cells = Enumerable.Range(0, n).Select(i => i * stride).ToArray();
        float[] lo = cells.Select(c => c - 0.25f).ToArray(), hi = cells.Select(c => c + stride - 0.25f).ToArray();
        float[] minL = cells.Select(c => c - pad > 0 ? c - pad + 0.5f : -1e6f).ToArray();
        float[] endL = cells.Select(c => c - pad + k < 320 ? c - pad + k - 0.5f : 1e6f).ToArray();
        string Row(float[] v) => g.C(v, 1, 1, 1, n);
        string Col(float[] v) => g.C(v, 1, 1, n, 1);
        var conditions = new List<string>
        {
            g.Gt(count, g.C(11.5f)),                                                   // >= 12 lesion pixels
            g.Gt(cx, Row(lo)), g.Lt(cx, Row(hi)), g.Gt(cy, Col(lo)), g.Lt(cy, Col(hi)),
            g.Gt(xMin, Row(minL)), g.Lt(xEnd, Row(endL)), g.Gt(yMin, Col(minL)), g.Lt(yEnd, Col(endL)),
        };
        if (gate != null)
        {
            conditions.Add(gate);
        }
        string valid = conditions.Aggregate((p, q) => g.Mul(p, q));

        var features = new List<string> { cx, cy, g.Sub(xEnd, xMin), g.Sub(yEnd, yMin), g.Mul(valid, g.C(objectness)) };
        string prev = valid;
        for (int c = 1; c <= nc; c++)
        {
            // One-hot of the sub-band of meanG: [180 + 60(c-1)/nc, 180 + 60c/nc), last band open-ended.
            string next = c == nc ? g.Mul(valid, g.C(0f)) : g.Step(meanG, 180 + 60 * c / nc);
            features.Add(g.Add(g.Mul(g.Sub(prev, next), g.C(0.94f)), g.C(0.01f)));
            prev = next;
        }
        var masked = features.Select(f => g.Mul(f, valid)).ToArray();
        string stacked = g.Op("Concat", masked, Builder.Int("axis", 1));                    // [1,F,n,n]
        string flat = g.Op("Reshape", new[] { stacked, g.CI(new long[] { 1, 5 + nc, n * n }, 3) });
        return (g.Op("Transpose", new[] { flat }, Builder.Ints("perm", 0, 2, 1)), valid);   // [1,n*n,F]
    }

    /// <summary>
    /// Composite-head container: int32 count, then per graph int32 length + bytes (little-endian).
    /// The focal graph comes first and is padded (unused initializer) until strictly larger.
    /// </summary>
    private static byte[] Pack(byte[] focal, byte[] diffuse)
    {
        if (focal.Length <= diffuse.Length)
        {
            var model = ModelProto.Parser.ParseFrom(focal);
            int extra = (diffuse.Length - focal.Length) / 4 + 64;
            model.Graph.Initializer.Add(new TensorProto
            {
                Name = "pack_padding_unused",
                DataType = (int)TensorProto.Types.DataType.Float,
                Dims = { extra },
                FloatData = { new float[extra] },
            });
            focal = model.ToByteArray();
        }
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        writer.Write(2);
        foreach (byte[] blob in new[] { focal, diffuse })
        {
            writer.Write(blob.Length);
            writer.Write(blob);
        }
        writer.Flush();
        return stream.ToArray();
    }

    #endregion
}

/// <summary>Minimal ONNX graph builder: one float input, one float output, fresh names per node.</summary>
internal sealed class Builder
{
    private readonly GraphProto _graph = new() { Name = "stand_in" };
    private readonly string _output;
    private int _count;

    public Builder(string input, long[] inShape, string output, long[] outShape)
    {
        In = input;
        _output = output;
        _graph.Input.Add(ValueInfo(input, inShape));
        _graph.Output.Add(ValueInfo(output, outShape));
    }

    /// <summary>Name of the graph input.</summary>
    public string In { get; }

    public static AttributeProto Int(string name, long value) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };

    public static AttributeProto Ints(string name, params long[] values) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Ints, Ints = { values } };

    /// <summary>Adds a node and returns the name of its (single) output.</summary>
    public string Op(string opType, string[] inputs, params AttributeProto[] attributes)
    {
        string name = $"{opType}_{_count++}";
        _graph.Node.Add(new NodeProto { Name = name, OpType = opType, Input = { inputs }, Output = { name }, Attribute = { attributes } });
        return name;
    }

    /// <summary>Float constant (scalar when no dims are given).</summary>
    public string C(float value) => C(new[] { value });

    public string C(float[] values, params long[] dims)
    {
        string name = $"const_{_count++}";
        _graph.Initializer.Add(new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float, Dims = { dims }, FloatData = { values } });
        return name;
    }

    /// <summary>Int64 constant of shape [length].</summary>
    public string CI(long[] values, long length)
    {
        string name = $"const_{_count++}";
        _graph.Initializer.Add(new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64, Dims = { length }, Int64Data = { values } });
        return name;
    }

    public string Add(string a, string b) => Op("Add", new[] { a, b });

    public string Sub(string a, string b) => Op("Sub", new[] { a, b });

    public string Mul(string a, string b) => Op("Mul", new[] { a, b });

    public string Div(string a, string b) => Op("Div", new[] { a, b });

    public string Affine(string x, float scale, float offset) => Add(Mul(x, C(scale)), C(offset));

    /// <summary>1 where a > b, else 0 (float).</summary>
    public string Gt(string a, string b) => Op("Cast", new[] { Op("Greater", new[] { a, b }) }, Int("to", 1));

    /// <summary>1 where a &lt; b, else 0 (float).</summary>
    public string Lt(string a, string b) => Op("Cast", new[] { Op("Less", new[] { a, b }) }, Int("to", 1));

    /// <summary>1 where the integer-valued gray x >= t (tested as x > t - 0.5).</summary>
    public string Step(string x, int t) => Gt(x, C(t - 0.5f));

    /// <summary>1 where lo &lt;= x &lt; hi (hi = 256: no upper bound).</summary>
    public string Band(string x, int lo, int hi) => hi >= 256 ? Step(x, lo) : Sub(Step(x, lo), Step(x, hi));

    /// <summary>Channels [start,end) of an NCHW tensor.</summary>
    public string Slice(string x, long start, long end) =>
        Op("Slice", new[] { x, CI(new[] { start }, 1), CI(new[] { end }, 1), CI(new long[] { 1 }, 1) });

    /// <summary>Raw gray [1,1,H,W] = (mean over the colour channels - b) / a; 4-channel inputs use channels 0..2.</summary>
    public string Gray(int channels, float a, float b)
    {
        string x = channels == 4 ? Slice(In, 0, 3) : In;
        if (channels > 1)
        {
            x = Op("ReduceMean", new[] { x }, Ints("axes", 1), Int("keepdims", 1));
        }
        return Affine(x, 1 / a, -b / a);
    }

    /// <summary>Mean over H and W of [1,1,H,W] -> [1,1].</summary>
    public string MeanHW(string x) => Op("ReduceMean", new[] { x }, Ints("axes", 2, 3), Int("keepdims", 0));

    /// <summary>Mean of x over the pixels where mask = 1 (0 for an empty mask) -> [1,1].</summary>
    public string MaskedMean(string x, string mask)
    {
        // Ratio of means (ReduceSum takes its axes as an input in opset 13; ReduceMean does not).
        return Div(MeanHW(Mul(x, mask)), Op("Max", new[] { MeanHW(mask), C(1e-6f) }));
    }

    /// <summary>Routes <paramref name="result"/> to the graph output and serialises the model.</summary>
    public byte[] Finish(string result)
    {
        _graph.Node.Add(new NodeProto { Name = "output_identity", OpType = "Identity", Input = { result }, Output = { _output } });
        var model = new ModelProto
        {
            IrVersion = 8,
            ProducerName = "AI.DiagSystem stand-in model generator",
            ProducerVersion = "1",
            Graph = _graph,
            OpsetImport = { new OperatorSetIdProto { Domain = "", Version = 13 } },
        };
        return model.ToByteArray();
    }

    private static ValueInfoProto ValueInfo(string name, long[] shape)
    {
        var tensorShape = new TensorShapeProto();
        tensorShape.Dim.AddRange(shape.Select(d => new TensorShapeProto.Types.Dimension { DimValue = d }));
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto { TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = tensorShape } },
        };
    }
}
