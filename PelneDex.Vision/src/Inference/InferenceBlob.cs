/*
 * Converts 8-bit three-channel images into planar float tensors for ONNX models and turns logits
 * into probabilities in place. FillNchw writes each channel as its own plane, so channel c of
 * pixel (row, col) lands at c*rows*cols + row*cols + col.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PelneDex.Vision.Inference;

/// <summary>
/// Converts HWC BGR crops to contiguous NCHW float32 blobs,
/// scaled and without mean subtraction.
/// </summary>
public static class InferenceBlob
{
    /// <summary>Fills a pre-sized NCHW tensor from an 8-bit 3-channel crop.</summary>
    public static void FillNchw(Mat bgrImage, double scale, DenseTensor<float> destination)
    {
        var rows = bgrImage.Rows;
        var cols = bgrImage.Cols;
        // The destination needs at least three planes. For a 2x3 image the plane is 6, and pixel
        // (1,2) goes to indices 5, 11 and 17.
        var plane = rows * cols;
        var buffer = destination.Buffer.Span;
        for (var row = 0; row < rows; row++)
        {
            var pixels = GetRow(bgrImage, row, cols);
            var offset = row * cols;
            for (var col = 0; col < cols; col++)
            {
                var pixel = pixels[col];
                buffer[offset + col] = (float)(pixel.Item0 * scale);
                buffer[plane + offset + col] = (float)(pixel.Item1 * scale);
                buffer[2 * plane + offset + col] = (float)(pixel.Item2 * scale);
            }
        }
    }

    /// <summary>Numerically stable softmax over raw logits.</summary>
    public static void Softmax(Span<float> values)
    {
        // Subtracting the maximum keeps every exponent at or below zero, so Exp cannot overflow.
        var max = float.NegativeInfinity;
        foreach (var value in values) max = Math.Max(max, value);
        float sum = 0;
        for (var i = 0; i < values.Length; i++)
        {
            values[i] = MathF.Exp(values[i] - max);
            sum += values[i];
        }
        // An empty span leaves the sum at zero, and the method returns before dividing.
        if (sum <= float.Epsilon) return;
        for (var i = 0; i < values.Length; i++) values[i] /= sum;
    }

    private static unsafe ReadOnlySpan<Vec3b> GetRow(Mat image, int row, int width)
        => new((void*)image.Ptr(row), width);
}
