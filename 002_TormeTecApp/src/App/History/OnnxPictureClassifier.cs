using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SkiaSharp;

namespace TormeTec.App.History;

/// <summary>
/// MobileNetV2 over the centre of a picture: the top ImageNet labels with their confidences, best first.
/// </summary>
/// <remarks>
/// The session is created at most once, with two worker threads, and kept alive between captures; a model that fails to load is
/// remembered as absent.
/// </remarks>
internal sealed class OnnxPictureClassifier : IPictureClassifier, IDisposable
{
    /// <summary>The shared instance, reading the .onnx and its class names from the Models folder.</summary>
    public static readonly OnnxPictureClassifier Shared
        = new(Path.Combine(AppContext.BaseDirectory, "Models"));

    public const int Side = 224;

    /// <summary>The shorter side the picture is scaled to before the centre crop.</summary>
    public const int Short = 256;

    public const int Top = 5;

    /// <summary>ImageNet's statistics, per RGB channel.</summary>
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f], Std = [0.229f, 0.224f, 0.225f];
    private readonly Lazy<(InferenceSession Session, string Input, string[] Labels)?> model;
    private readonly string folder;

    public OnnxPictureClassifier(string folder)
    {
        this.folder = folder;
        // ExecutionAndPublication runs Load once even under concurrent callers. A null result is
        // kept too, so a failed load is not retried.
        model = new(Load, LazyThreadSafetyMode.ExecutionAndPublication);
    }

    private (InferenceSession, string, string[])? Load()
    {
        string weights = Path.Combine(folder, "mobilenetv2-12.onnx"), names = Path.Combine(folder, "synset.txt");
        if (!File.Exists(weights) || !File.Exists(names)) { AppLog.Write("shot labels: no model bundled here"); return null; }
        try
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var options = new SessionOptions { IntraOpNumThreads = 2, InterOpNumThreads = 1, ExecutionMode = ExecutionMode.ORT_SEQUENTIAL, GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL };
            var session = new InferenceSession(weights, options);
            // A line whose tenth character is a space loses its first ten characters; other lines
            // are kept whole.
            string[] labels = [..File.ReadAllLines(names).Select(l => l.Length > 10 && l[9] == ' ' ? l[10..] : l)];
            AppLog.Write($"shot labels: model loaded in {watch.ElapsedMilliseconds} ms ({labels.Length} classes)");
            // Only the model's first input is fed.
            return (session, session.InputMetadata.Keys.First(), labels);
        }
        // The classifier is optional: a model that will not load is remembered as absent.
        catch (Exception error) when (error is OnnxRuntimeException or IOException or DllNotFoundException or TypeInitializationException or BadImageFormatException)
        {
            AppLog.Write($"shot labels: the model would not load ({error.GetType().Name}: {error.Message} {error.InnerException?.Message})");
            return null;
        }
    }

    /// <summary>Whether the model is bundled here and loads; asking loads it, once.</summary>
    public bool Available => model.Value is not null;

    public IReadOnlyList<(string Label, float Confidence)> Classify(SKBitmap picture)
    {
        // No model or a picture under 8 px on either side gives no labels.
        if (model.Value is not var (session, input, labels) || picture.Width < 8 || picture.Height < 8) return [];
        var data = Pixels(picture);
        var tensor = new DenseTensor<float>(data, [1, 3, Side, Side]);
        using var run = session.Run([NamedOnnxValue.CreateFromTensor(input, tensor)]);
        float[] outputs = [..run.First().AsEnumerable<float>()];
        // Subtracting the largest logit keeps Exp from overflowing. For logits 2 and 1 the exps
        // are 1 and 0.368, giving confidences 0.73 and 0.27.
        float max = outputs.Max();
        float[] exps = [..outputs.Select(v => MathF.Exp(v - max))];
        float sum = exps.Sum();
        // Take comes before Where, so an index beyond the label list leaves fewer than Top
        // results.
        return [..exps.Select((v, i) => (i, v / sum)).OrderByDescending(t => t.Item2).Take(Top)
               .Where(t => t.i < labels.Length).Select(t => (labels[t.i], t.Item2))];
    }

    /// <summary>The 224x224 input, centre crop of a 256 scale, NCHW, normalised with ImageNet's means and deviations.</summary>
    public static float[] Pixels(SKBitmap picture)
    {
        // For 1920x1080 the scale is 256/1080, so the source square is 945 px, cropped at x 487.5
        // and y 67.5.
        float scale = (float)Short / Math.Min(picture.Width, picture.Height), source = Side / scale;
        var crop = SKRect.Create((picture.Width - source) / 2, (picture.Height - source) / 2, source, source);
        // White under alpha, alpha dropped after: a transparent corner otherwise comes out as black instead.
        using var prepared = new SKBitmap(new SKImageInfo(Side, Side, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        using (var canvas = new SKCanvas(prepared))
        {
            canvas.Clear(SKColors.White);
            using var image = SKImage.FromBitmap(picture);
            canvas.DrawImage(image, crop, SKRect.Create(0, 0, Side, Side), new SKSamplingOptions(SKCubicResampler.Mitchell));
        }
        byte[] buffer = prepared.Bytes;
        const int pixels = Side * Side;
        float[] data = new float[3 * pixels];
        // The output is NCHW: one plane per channel, R, G, B in Rgba8888 byte order, with alpha
        // skipped.
        for (int i = 0; i < pixels; i++)
            for (int c = 0; c < 3; c++)
                data[c * pixels + i] = (buffer[i * 4 + c] / 255f - Mean[c]) / Std[c];
        return data;
    }

    public void Dispose()
    {
        // Checking IsValueCreated keeps Dispose from loading the model only to free it.
        if (model.IsValueCreated && model.Value is var (session, _, _)) session.Dispose();
    }
}
