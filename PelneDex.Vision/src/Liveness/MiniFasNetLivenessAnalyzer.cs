/*
 * Estimates face liveness by running two ONNX models on one face, each on its own crop expanded
 * from the face region, and averaging their three-class softmax outputs. Each model keeps one
 * input tensor bound to its session, and every call refills that tensor in place. A lock
 * serializes Analyze and Dispose, so concurrent calls cannot overwrite a tensor mid-run or use a
 * disposed session. Construction loads both models, and it disposes the first if the second fails.
 */
using System.Runtime.InteropServices;
using PelneDex.Core.Vision;
using PelneDex.Vision.Inference;
using PelneDex.Vision.Models;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PelneDex.Vision.Liveness;

/// <summary>ONNX-backed MiniFASNet liveness analyzer.</summary>
public sealed class MiniFasNetLivenessAnalyzer : ILivenessAnalyzer, IDisposable
{
    public const string PrimaryModelId = "liveness-primary";
    public const string SecondaryModelId = "liveness-secondary";

    private readonly LivenessModel[] _models;
    private readonly Lock _gate = new();
    private bool _disposed;

    public MiniFasNetLivenessAnalyzer(ModelCatalog catalog, int intraOpThreads = 1)
    {
        var primary = LivenessModel.Create(catalog, PrimaryModelId, intraOpThreads);
        try
        {
            _models = [
                primary,
                LivenessModel.Create(catalog, SecondaryModelId, intraOpThreads),
            ];
        }
        catch
        {
            // A secondary model that fails to load leaves no primary session behind.
            primary.Session.Dispose();
            throw;
        }
    }

    public LivenessProbabilities Analyze(Mat bgrImage, FaceRegion region)
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Holds the running average. Each model's softmax is divided by the model count before it
        // is added, so two models giving 0.8 each yield 0.4 + 0.4 = 0.8.
        Span<float> sum = stackalloc float[3];
        Span<float> current = stackalloc float[3];

        foreach (var model in _models)
        {
            var crop = ExpandRegion(region, model.CropScale, bgrImage.Width, bgrImage.Height);
            // A crop one pixel or less in width or height ends the whole call, even after an
            // earlier model has already run.
            if (crop.Width <= 1 || crop.Height <= 1)
            {
                // An invalid region yields zero probabilities.
                return new LivenessProbabilities(0f, 0f, 0f);
            }

            using var faceCrop = new Mat(bgrImage, crop);
            using var resized = new Mat();
            Cv2.Resize(faceCrop, resized, new Size(model.InputWidth, model.InputHeight), 0, 0, InterpolationFlags.Linear);
            // Refills the tensor already wrapped in Inputs, so the Run below sees the new pixels
            // without a new input value.
            InferenceBlob.FillNchw(resized, model.InputScale, model.Input);

            using var outputs = model.Session.Run(model.Inputs);
            // Takes the first three values of the first output as logits, in the order
            // LivenessProbabilities receives them.
            outputs.First().AsTensor<float>().ToArray().AsSpan(0, 3).CopyTo(current);
            InferenceBlob.Softmax(current);
            for (var channel = 0; channel < 3; channel++) sum[channel] += current[channel] / _models.Length;
        }

        return new LivenessProbabilities(sum[0], sum[1], sum[2]);
    }

    /// <summary>Expands a face region by the given scale, shifted and clamped to stay inside the image.</summary>
    public static Rect ExpandRegion(FaceRegion region, double scale, int sourceWidth, int sourceHeight)
    {
        double width = region.Width, height = region.Height;
        if (width <= 0 || height <= 0) return new Rect(0, 0, 0, 0);

        // Caps the scale so the crop fits inside the image. For a 100x100 region in a 640x480
        // image with scale 5, the cap is min(6.39, 4.79), giving a crop of about 479x479.
        var actualScale = Math.Min(scale, Math.Min((sourceWidth - 1) / width, (sourceHeight - 1) / height));
        var cropWidth = width * actualScale;
        var cropHeight = height * actualScale;
        var centerX = region.X + width / 2;
        var centerY = region.Y + height / 2;

        var minX = centerX - cropWidth / 2; var minY = centerY - cropHeight / 2;
        var maxX = centerX + cropWidth / 2; var maxY = centerY + cropHeight / 2;
        // A crop that runs past an edge is shifted back inside rather than cut, so it keeps its
        // size.
        if (minX < 0) { maxX -= minX; minX = 0; }
        if (minY < 0) { maxY -= minY; minY = 0; }
        if (maxX > sourceWidth - 1) { minX -= maxX - sourceWidth + 1; maxX = sourceWidth - 1; }
        if (maxY > sourceHeight - 1) { minY -= maxY - sourceHeight + 1; maxY = sourceHeight - 1; }

        // The integer casts truncate, and the clamps keep the rectangle inside the image even when
        // the region lies partly outside it.
        var x = Math.Clamp((int)minX, 0, Math.Max(sourceWidth - 1, 0));
        var y = Math.Clamp((int)minY, 0, Math.Max(sourceHeight - 1, 0));
        var w = Math.Clamp((int)maxX + 1 - x, 0, sourceWidth - x);
        var h = Math.Clamp((int)maxY + 1 - y, 0, sourceHeight - y);
        return new Rect(x, y, w, h);
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        if (_disposed) return;
        foreach (var model in _models) model.Session.Dispose();
        _disposed = true;
    }

    private sealed class LivenessModel
    {
        private LivenessModel(InferenceSession session, DenseTensor<float> input, List<NamedOnnxValue> inputs,
            int inputWidth, int inputHeight, double inputScale, double cropScale)
        {
            Session = session;
            Input = input;
            Inputs = inputs;
            InputWidth = inputWidth;
            InputHeight = inputHeight;
            InputScale = inputScale;
            CropScale = cropScale;
        }

        public InferenceSession Session { get; }
        public DenseTensor<float> Input { get; }
        public List<NamedOnnxValue> Inputs { get; }
        public int InputWidth { get; }
        public int InputHeight { get; }
        public double InputScale { get; }
        public double CropScale { get; }

        /// <summary>
        /// Reads the input size, input scale and crop scale from the catalog, and binds one
        /// reusable tensor to the session's first input name.
        /// </summary>
        public static LivenessModel Create(ModelCatalog catalog, string modelId, int intraOpThreads)
        {
            var descriptor = catalog.Describe(modelId);
            var session = OnnxSessionFactory.Create(catalog.ResolvePath(modelId), intraOpThreads);
            var inputName = session.InputMetadata.Keys.First();
            var reusableInput = new DenseTensor<float>([1, 3, descriptor.InputHeight, descriptor.InputWidth]);
            var inputs = new List<NamedOnnxValue>(1)
                { NamedOnnxValue.CreateFromTensor(inputName, reusableInput) };
            return new LivenessModel(session, reusableInput, inputs,
                descriptor.InputWidth, descriptor.InputHeight, descriptor.InputScale, descriptor.CropScale);
        }
    }
}
