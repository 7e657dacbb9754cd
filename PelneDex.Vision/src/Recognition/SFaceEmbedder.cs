using System.Runtime.InteropServices;
using System.Threading;
using PelneDex.Core.Biometrics;
using PelneDex.Vision.Inference;
using PelneDex.Vision.Models;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PelneDex.Vision.Recognition;

/// <summary>
/// SFace face embedder. The input tensor is NCHW, sized from the model catalog's descriptor; the
/// embedding length is read from the model's last output dimension (128 when it is not fixed), and
/// the output vector is L2-normalized before being returned.
/// </summary>
public sealed class SFaceEmbedder : IFaceEmbedder
{
    public const string ModelId = "face-embedder";

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly DenseTensor<float> _input;
    private readonly List<NamedOnnxValue> _inputs;
    private readonly Lock _gate = new();
    private bool _disposed;

    public SFaceEmbedder(ModelCatalog catalog, int intraOpThreads = 2)
    {
        var descriptor = catalog.Describe(ModelId);
        // Embed requires a square crop and checks both sides against the input width.
        RequiredInputSize = descriptor.InputWidth;
        _session = OnnxSessionFactory.Create(catalog.ResolvePath(ModelId), intraOpThreads);
        _inputName = _session.InputMetadata.Keys.First();
        // Allocated once. _inputs wraps this tensor, so each FillNchw call changes what the next
        // Run reads, and the lock keeps calls from interleaving.
        _input = new DenseTensor<float>([1, 3, descriptor.InputHeight, descriptor.InputWidth]);
        _inputs = [NamedOnnxValue.CreateFromTensor(_inputName, _input)];
        var outputDims = _session.OutputMetadata.Values.First().Dimensions;
        // A non-positive last dimension means the size is not fixed, so 128 is assumed.
        Dimensions = outputDims[^1] is > 0 ? outputDims[^1] : 128;
    }

    public int Dimensions { get; }
    public int RequiredInputSize { get; }

    /// <summary>
    /// Fills the NCHW input from the aligned BGR crop at scale 1 and returns the L2-normalized
    /// embedding. The crop must be exactly <see cref="RequiredInputSize"/> on both sides.
    /// </summary>
    public float[] Embed(Mat alignedBgrFace)
    {
        using var _ = _gate.EnterScope();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // This ArgumentException is the one the pipeline catches to record a missing embedding.
        if (alignedBgrFace.Width != RequiredInputSize || alignedBgrFace.Height != RequiredInputSize)
            throw new ArgumentException($"Expected a {RequiredInputSize}x{RequiredInputSize} face crop.", nameof(alignedBgrFace));

        InferenceBlob.FillNchw(alignedBgrFace, scale: 1.0, _input);

        using var results = _session.Run(_inputs);
        // ToArray copies the output before the disposable results are released.
        return EmbeddingMath.Normalized(results.First().AsTensor<float>().ToArray());
    }

    public void Dispose()
    {
        using var _ = _gate.EnterScope();
        // Taking the lock makes Dispose wait for any running Embed before the session is disposed.
        // A second call does nothing.
        if (_disposed) return;
        _session.Dispose();
        _disposed = true;
    }
}
