/*
 * Scores one detected face between 0 and 1 and collects quality issue flags. The score is a
 * weighted sum of four subscores: size from the detection box width, sharpness and exposure from
 * the aligned crop, and pose from five landmarks. Each check also sets its own flag, independently
 * of the score. Detection confidence only sets a flag and adds nothing to the score. Thresholds
 * are passed in on each call, and the class holds no state.
 */
using PelneDex.Core.Vision;
using PelneDex.Vision.Detection;
using OpenCvSharp;

namespace PelneDex.Vision.Quality;

public sealed class FaceQualityEvaluator
{
    public FaceQuality Evaluate(
        FaceDetectionResult detection,
        Mat alignedFace,
        int frameWidth,
        int frameHeight,
        FaceQualityThresholds thresholds,
        float detectionScoreThreshold)
    {
        var issues = FaceQualityIssue.None;

        if (detection.Score < detectionScoreThreshold)
            issues |= FaceQualityIssue.LowDetectionConfidence;

        // Size score reaches 1 at twice the minimum width: with a minimum of 80 pixels, a 120
        // pixel face scores 0.75, while anything under 80 is also flagged TooSmall.
        var sizeScore = Math.Clamp(detection.Region.Width / (thresholds.MinimumFaceWidthPixels * 2.0), 0, 1);
        if (detection.Region.Width < thresholds.MinimumFaceWidthPixels)
            issues |= FaceQualityIssue.TooSmall;

        // With a ratio of 0.05 on a 640 pixel wide frame, the box must start at x 32 or later and
        // end by x 608.
        var horizontalMargin = frameWidth * thresholds.FrameMarginRatio;
        var verticalMargin = frameHeight * thresholds.FrameMarginRatio;
        if (detection.Region.X < horizontalMargin ||
            detection.Region.Y < verticalMargin ||
            detection.Region.Right > frameWidth - horizontalMargin ||
            detection.Region.Bottom > frameHeight - verticalMargin)
            issues |= FaceQualityIssue.PartiallyOutsideFrame;

        var (sharpnessVariance, mean) = MeasureAppearance(alignedFace);
        // As with size, the sharpness score reaches 1 at twice the minimum Laplacian variance.
        var sharpnessScore = Math.Clamp(sharpnessVariance / (thresholds.MinimumSharpness * 2), 0, 1);
        if (sharpnessVariance < thresholds.MinimumSharpness)
            issues |= FaceQualityIssue.Blurred;

        var exposureCenter = (thresholds.MinimumMeanLuminance + thresholds.MaximumMeanLuminance) / 2;
        var exposureRadius = (thresholds.MaximumMeanLuminance - thresholds.MinimumMeanLuminance) / 2;
        // Exposure peaks at the middle of the luminance band and falls linearly to 0 at either
        // bound. With a band of 60 to 200, the center is 130 and the radius 70, so a mean of 165
        // scores 0.5.
        var exposureScore = exposureRadius <= 0
            ? 0
            : Math.Clamp(1 - Math.Abs(mean - exposureCenter) / exposureRadius, 0, 1);
        if (mean < thresholds.MinimumMeanLuminance || mean > thresholds.MaximumMeanLuminance)
            issues |= FaceQualityIssue.PoorExposure;

        var (eyeRoll, noseOffset) = MeasurePose(detection.Landmarks);
        // The worse of the two ratios decides the score: a roll of 0.1 against a maximum of 0.2
        // gives 0.5 even when the nose offset is small.
        var poseScore = Math.Clamp(1 - Math.Max(
            eyeRoll / thresholds.MaximumEyeRollRatio,
            noseOffset / thresholds.MaximumNoseOffsetRatio), 0, 1);
        if (eyeRoll > thresholds.MaximumEyeRollRatio || noseOffset > thresholds.MaximumNoseOffsetRatio)
            issues |= FaceQualityIssue.ExtremeAngle;

        // The weights add up to 1, so the clamp matters only for rounding.
        var score = 0.30 * sizeScore
            + 0.30 * sharpnessScore
            + 0.20 * exposureScore
            + 0.20 * poseScore;
        return new FaceQuality(Math.Clamp(score, 0, 1), issues);
    }

    private static (double Variance, double Mean) MeasureAppearance(Mat alignedFace)
    {
        // An empty crop yields zero sharpness and zero mean, which marks it both Blurred and PoorExposure
        // whenever the minimums are positive.
        if (alignedFace.Empty()) return (0, 0);

        using var gray = new Mat();
        Cv2.CvtColor(alignedFace, gray, ColorConversionCodes.BGR2GRAY);
        using var laplacian = new Mat();
        // Writing to 64-bit floats keeps negative responses. A ksize of 1 applies the 3 by 3
        // four-neighbour Laplacian kernel.
        Cv2.Laplacian(gray, laplacian, MatType.CV_64FC1, ksize: 1, borderType: BorderTypes.Reflect101);
        Cv2.MeanStdDev(laplacian, out _, out var deviation);
        Cv2.MeanStdDev(gray, out var mean, out _);
        // Sharpness is the variance of the Laplacian response, and exposure is the mean gray level
        // on the 0 to 255 scale.
        return (deviation.Val0 * deviation.Val0, mean.Val0);
    }

    private static (double EyeRoll, double NoseOffset) MeasurePose(FaceLandmarks landmarks)
    {
        var eyeDx = landmarks.RightEye.X - landmarks.LeftEye.X;
        var eyeDy = landmarks.RightEye.Y - landmarks.LeftEye.Y;
        var eyeDistance = Math.Sqrt(eyeDx * eyeDx + eyeDy * eyeDy);
        // Coincident eyes return ratios of 1, which zero the pose score whenever both maximums are
        // at most 1.
        if (eyeDistance <= double.Epsilon) return (1, 1);

        // Roll is the sine of the eye line's tilt. With dx 40 and dy 3, the distance is about
        // 40.11 and the roll about 0.075.
        var eyeRoll = Math.Abs(eyeDy) / eyeDistance;
        var eyeCenterX = (landmarks.LeftEye.X + landmarks.RightEye.X) / 2;
        var mouthCenterX = (landmarks.LeftMouthCorner.X + landmarks.RightMouthCorner.X) / 2;
        var faceCenterX = (eyeCenterX + mouthCenterX) / 2;
        // The nose is compared with the midpoint of the eye center and mouth center. Dividing by
        // the eye distance keeps the ratio independent of face size.
        var noseOffset = Math.Abs(landmarks.Nose.X - faceCenterX) / eyeDistance;
        return (eyeRoll, noseOffset);
    }
}
