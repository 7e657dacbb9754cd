using PelneDex.Core.Vision;
using OpenCvSharp;

namespace PelneDex.Vision.Alignment;

/// <summary>
/// Warps a BGR frame into a canonical 112x112 face crop using the five-point
/// ArcFace template.
/// </summary>
public sealed class FaceAligner
{
    /// <summary>Side length, in pixels, of the canonical aligned face crop.</summary>
    public const int OutputSize = 112;

    // The InsightFace arcface_dst template for 112x112 crops:
    // left eye, right eye, nose tip, left mouth corner, right mouth corner.
    private static readonly Point2f[] CanonicalTemplate =
    [
        new(38.2946f, 51.6963f),
        new(73.5318f, 51.5014f),
        new(56.0252f, 71.7366f),
        new(41.5493f, 92.3655f),
        new(70.7299f, 92.2041f),
    ];

    /// <summary>
    /// Computes a least-squares similarity transform from the detected landmarks onto the
    /// canonical template and warps the source into <paramref name="destination"/>.
    /// </summary>
    /// <returns>
    /// <see langword="false"/> when the landmarks all coincide so no transform exists,
    /// or when the warped crop is empty.
    /// </returns>
    public bool TryAlign(Mat bgrImage, FaceLandmarks landmarks, Mat destination)
    {
        // The transform Mat is disposed once the warp finishes. An empty Mat means no transform
        // exists.
        using var matrix = EstimateSimilarityTransform(landmarks);

        if (matrix.Empty())
        {
            return false;
        }

        // The output is always OutputSize by OutputSize. Template points that map outside the
        // source frame are filled with black through the constant border.
        Cv2.WarpAffine(bgrImage, destination, matrix, new Size(OutputSize, OutputSize), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.All(0));
        return !destination.Empty();
    }

    /// <summary>
    /// Least-squares similarity transform (Umeyama: rotation, uniform scale and translation)
    /// between the landmark cloud and the canonical template, computed with OpenCV's SVD.
    /// </summary>
    private static Mat EstimateSimilarityTransform(FaceLandmarks landmarks)
    {
        Span<double> srcX = stackalloc double[FaceLandmarks.PointCount];
        Span<double> srcY = stackalloc double[FaceLandmarks.PointCount];

        double sourceMeanX = 0, sourceMeanY = 0, targetMeanX = 0, targetMeanY = 0;

        // Landmark i is paired with template point i, so the landmark order must match the
        // template order or the crop comes out mirrored or skewed.
        for (var index = 0; index < FaceLandmarks.PointCount; index++)
        {
            srcX[index] = landmarks[index].X;
            srcY[index] = landmarks[index].Y;
            sourceMeanX += srcX[index];
            sourceMeanY += srcY[index];
            targetMeanX += CanonicalTemplate[index].X;
            targetMeanY += CanonicalTemplate[index].Y;
        }

        sourceMeanX /= FaceLandmarks.PointCount; sourceMeanY /= FaceLandmarks.PointCount; targetMeanX /= FaceLandmarks.PointCount; targetMeanY /= FaceLandmarks.PointCount;

        double sourceVariance = 0, sigmaXx = 0, sigmaXy = 0, sigmaYx = 0, sigmaYy = 0;

        for (var index = 0; index < FaceLandmarks.PointCount; index++)
        {
            var dx = srcX[index] - sourceMeanX;
            var dy = srcY[index] - sourceMeanY;
            var tx = CanonicalTemplate[index].X - targetMeanX;
            var ty = CanonicalTemplate[index].Y - targetMeanY;
            sourceVariance += dx * dx + dy * dy;
            // Cross-covariance between template and source, with template axes as rows and source
            // axes as columns. Its SVD gives the best-fit rotation.
            sigmaXx += tx * dx; sigmaXy += tx * dy;
            sigmaYx += ty * dx; sigmaYy += ty * dy;
        }

        sourceVariance /= FaceLandmarks.PointCount;

        // When all five landmarks coincide, the variance is zero and the scale below would divide
        // by it. An empty Mat makes TryAlign return false.
        if (sourceVariance <= double.Epsilon)
        {
            return new Mat();
        }

        sigmaXx /= FaceLandmarks.PointCount; sigmaXy /= FaceLandmarks.PointCount; sigmaYx /= FaceLandmarks.PointCount; sigmaYy /= FaceLandmarks.PointCount;

        using var covariance = new Mat(2, 2, MatType.CV_64FC1);
        covariance.Set(0, 0, sigmaXx); covariance.Set(0, 1, sigmaXy);
        covariance.Set(1, 0, sigmaYx); covariance.Set(1, 1, sigmaYy);

        using var singularValues = new Mat();
        using var left = new Mat();
        using var rightTransposed = new Mat();
        Cv2.SVDecomp(covariance, singularValues, left, rightTransposed, SVD.Flags.None);

        // Guard against a reflection: if the determinant is negative, flip the last basis vector
        // so the transform stays a proper rotation + uniform scale + translation.
        var flip = sigmaXx * sigmaYy - sigmaXy * sigmaYx < 0 ? -1.0 : 1.0;

        var uxx = left.At<double>(0, 0);
        var uxy = left.At<double>(0, 1);
        var uyx = left.At<double>(1, 0);
        var uyy = left.At<double>(1, 1);
        var vxx = rightTransposed.At<double>(0, 0);
        var vxy = rightTransposed.At<double>(0, 1);
        var vyx = rightTransposed.At<double>(1, 0);
        var vyy = rightTransposed.At<double>(1, 1);

        // R = U * diag(1, flip) * Vt. With flip = -1 the second singular direction is negated, so
        // the result is a rotation, not a mirror.
        var rxx = uxx * vxx + uxy * flip * vyx;
        var rxy = uxx * vxy + uxy * flip * vyy;
        var ryx = uyx * vxx + uyy * flip * vyx;
        var ryy = uyx * vxy + uyy * flip * vyy;
        // Umeyama scale = (s1 + flip*s2) / source variance. For example, if the landmarks are
        // exactly the template doubled in size with the same orientation, the source variance is
        // 4v, the singular values sum to 2v, and the scale is 0.5.
        var scale = (singularValues.At<double>(0, 0) + flip * singularValues.At<double>(1, 0)) / sourceVariance;

        var result = new Mat(2, 3, MatType.CV_64FC1);
        result.Set(0, 0, scale * rxx);
        result.Set(0, 1, scale * rxy);
        // The translation moves the rotated and scaled source mean onto the template mean. Row 1
        // below does the same for y.
        result.Set(0, 2, targetMeanX - scale * (rxx * sourceMeanX + rxy * sourceMeanY));
        result.Set(1, 0, scale * ryx);
        result.Set(1, 1, scale * ryy);
        result.Set(1, 2, targetMeanY - scale * (ryx * sourceMeanX + ryy * sourceMeanY));
        return result;
    }
}
