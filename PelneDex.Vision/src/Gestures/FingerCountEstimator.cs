/*
 * Counts raised fingers in a BGR frame by running two ONNX models in sequence. Count takes the
 * lock and loads both sessions on first use. It letterboxes the frame into a 192x192 input and
 * decodes up to two palm boxes, each with seven keypoints. For every palm not centred in an
 * excluded face region it crops, turns the crop upright, crops again and runs the 224x224 landmark
 * model, whose 21 points are mapped back to frame pixels. Geometric tests on those points give a
 * finger count per hand. Input tensors are allocated once and refilled on every call, so each use
 * goes through _gate.
 */
using PelneDex.Core.Vision;
using PelneDex.Vision.Inference;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using OpenCvSharp;

namespace PelneDex.Vision.Gestures;

public sealed class FingerCountEstimator : IDisposable
{
    /// <summary>
    /// Caps the NMS output, so the landmark model runs at most twice per frame and the finger total
    /// cannot exceed 2 x 5.
    /// </summary>
    private const int MaxHands = 2;
    private const int PalmInputSize = 192;
    private const int HandInputSize = 224;
    /// <summary>
    /// Equals 24*24*2 (1152) plus 12*12*6 (864), the two grids built by CreatePalmAnchors, so it
    /// must change together with them and with the model's output length.
    /// </summary>
    private const int AnchorCount = 2016;
    private const float PalmScoreThreshold = 0.5f;
    private const float PalmNmsThreshold = 0.3f;
    private const float HandConfidenceThreshold = 0.5f;
    /// <summary>
    /// Serializes Count and Dispose, because both touch the shared sessions and the reused input
    /// tensors.
    /// </summary>
    private readonly Lock _gate = new();

    private static readonly Point2f[] PalmAnchors = CreatePalmAnchors();
    private InferenceSession? _palmSession;
    private InferenceSession? _handSession;
    private DenseTensor<float>? _palmInput;
    private DenseTensor<float>? _handInput;
    private List<NamedOnnxValue>? _palmInputs;
    private List<NamedOnnxValue>? _handInputs;
    /// <summary>
    /// Once set, a failed load is never retried, so missing model files make every later Count
    /// return the empty result.
    /// </summary>
    private bool _initializationAttempted;
    private bool _disposed;

    /// <summary>
    /// Any failure returns the empty result: disposal, a null or empty frame, missing models, or an
    /// exception anywhere in the pipeline, since the catch swallows them all. A hand counts as
    /// detected even with zero fingers up.
    /// </summary>
    public FingerCountResult Count(Mat bgr, IReadOnlyList<FaceRegion> facesToExclude)
    {
        using var lockScope = _gate.EnterScope();
        if (_disposed || bgr is null || bgr.Empty()) return EmptyResult();
        try
        {
            if (!EnsureModels()) return EmptyResult();
            var palms = DetectPalms(bgr);
            var validHands = 0;
            var totalFingers = 0;
            foreach (var palm in palms)
            {
                // Checking the palm centre first avoids running the landmark model on faces.
                if (IsInsideFace(palm.Box.Center, facesToExclude)) continue;
                var landmarks = EstimateLandmarks(bgr, palm);
                // The second check uses the centre of the 21-point extent, which can fall inside a
                // face even when the palm box centre did not.
                if (landmarks is null || IsInsideFace(BoundingCenter(landmarks), facesToExclude)) continue;
                validHands++;
                totalFingers += CountExtendedFingers(landmarks);
            }
            // With MaxHands at 2 and at most five fingers per hand the total already stays within
            // 0..10, so the clamp only guards that bound.
            return new FingerCountResult(validHands > 0, Math.Clamp(totalFingers, 0, 10), validHands);
        }
        catch { return EmptyResult(); }
    }

    private bool EnsureModels()
    {
        // Later calls report whether the first attempt produced both sessions.
        if (_initializationAttempted) return _palmSession is not null && _handSession is not null;
        _initializationAttempted = true;
        var modelDirectory = Path.Combine(AppContext.BaseDirectory, "Models");
        var palmModel = Path.Combine(modelDirectory, "palm_detection_mediapipe_2023feb.onnx");
        var handModel = Path.Combine(modelDirectory, "handpose_estimation_mediapipe_2023feb.onnx");
        if (!File.Exists(palmModel) || !File.Exists(handModel)) return false;
        try
        {
            _palmSession = OnnxSessionFactory.Create(palmModel, 2);
            _handSession = OnnxSessionFactory.Create(handModel, 2);
            // Only the first declared input of each model is fed.
            var palmInputName = _palmSession.InputMetadata.Keys.First();
            var handInputName = _handSession.InputMetadata.Keys.First();
            // Shapes are NHWC with three channels, matching the order FillNhwcRgb writes.
            _palmInput = new DenseTensor<float>([1, PalmInputSize, PalmInputSize, 3]);
            _handInput = new DenseTensor<float>([1, HandInputSize, HandInputSize, 3]);
            // The wrappers are built once over _palmInput and _handInput; later calls refill those
            // tensors and pass the same lists to Run.
            _palmInputs = [NamedOnnxValue.CreateFromTensor(palmInputName, _palmInput)];
            _handInputs = [NamedOnnxValue.CreateFromTensor(handInputName, _handInput)];
            return true;
        }
        catch
        {
            // Resets all state after a partial load, so the check at the top keeps returning
            // false.
            _palmSession?.Dispose(); _handSession?.Dispose();
            _palmSession = null; _handSession = null;
            _palmInput = null; _handInput = null;
            _palmInputs = null; _handInputs = null;
            return false;
        }
    }

    private IReadOnlyList<PalmDetection> DetectPalms(Mat bgr)
    {
        // Letterbox example: a 640x480 frame gives scale min(0.4, 0.3) = 0.3, a resized size of
        // 192x144, padTop 24 and padLeft 0, so padY = 80 source pixels, which is half of 640 -
        // 480.
        var scale = Math.Min(PalmInputSize / (float)bgr.Rows, PalmInputSize / (float)bgr.Cols);
        var resizedHeight = (int)(bgr.Rows * scale);
        var resizedWidth = (int)(bgr.Cols * scale);
        // A very thin frame can truncate to zero rows or columns after scaling; it yields no
        // palms.
        if (resizedHeight <= 0 || resizedWidth <= 0) return [];
        var totalPadY = PalmInputSize - resizedHeight;
        var padLeft = (PalmInputSize - resizedWidth) / 2;
        var padTop = totalPadY / 2;
        var padX = (int)(padLeft / scale);
        var padY = (int)(padTop / scale);
        using var resized = new Mat();
        using var letterbox = new Mat(new Size(PalmInputSize, PalmInputSize), MatType.CV_8UC3, Scalar.Black);
        Cv2.Resize(bgr, resized, new Size(resizedWidth, resizedHeight), interpolation: InterpolationFlags.Linear);
        using (var roi = new Mat(letterbox, new Rect(padLeft, padTop, resizedWidth, resizedHeight)))
            resized.CopyTo(roi);
        FillNhwcRgb(letterbox, _palmInput!);
        using var outputs = _palmSession!.Run(_palmInputs!);
        // GetOutput throws if a named output is absent, and Count turns that into the empty
        // result.
        var regressors = GetOutput(outputs, "Identity");
        var scores = GetOutput(outputs, "Identity_1");
        // Each anchor has 18 values: centre x, centre y, width and height, followed by seven x,y
        // keypoint pairs.
        if (regressors.Length < AnchorCount * 18 || scores.Length < AnchorCount) return [];
        // Normalized coordinates span the letterboxed square, which covers a square of the larger
        // frame side in source pixels. Multiplying by that side and subtracting the padding gives
        // frame pixels. In the 640x480 example, y = 0.5 maps to 320 - 80 = 240.
        var sourceSize = Math.Max(bgr.Cols, bgr.Rows);
        var candidates = new List<PalmDetection>();
        for (var anchorIndex = 0; anchorIndex < AnchorCount; anchorIndex++)
        {
            var score = Sigmoid(scores[anchorIndex]);
            if (score < PalmScoreThreshold) continue;
            var offset = anchorIndex * 18;
            var anchor = PalmAnchors[anchorIndex];
            // Raw offsets are in input pixels relative to the anchor centre, so dividing by 192
            // turns them into normalized offsets.
            var centerX = ((regressors[offset] / PalmInputSize) + anchor.X) * sourceSize - padX;
            var centerY = ((regressors[offset + 1] / PalmInputSize) + anchor.Y) * sourceSize - padY;
            var width = regressors[offset + 2] / PalmInputSize * sourceSize;
            var height = regressors[offset + 3] / PalmInputSize * sourceSize;
            var box = new BoxF(centerX - width / 2, centerY - height / 2, centerX + width / 2, centerY + height / 2);
            // Boxes of at most one pixel in either dimension are dropped before NMS.
            if (box.Width <= 1 || box.Height <= 1) continue;
            var landmarks = new Point2f[7];
            for (var point = 0; point < landmarks.Length; point++)
            {
                var rawOffset = offset + 4 + point * 2;
                landmarks[point] = new Point2f(
                    (regressors[rawOffset] / PalmInputSize + anchor.X) * sourceSize - padX,
                    (regressors[rawOffset + 1] / PalmInputSize + anchor.Y) * sourceSize - padY);
            }
            candidates.Add(new PalmDetection(box, landmarks, score));
        }
        return ApplyNms(candidates, PalmNmsThreshold, MaxHands);
    }

    private Point2f[]? EstimateLandmarks(Mat bgr, PalmDetection palm)
    {
        // Enlarging 4x and padding to the crop's diagonal gives room to rotate about the palm
        // without cutting off its corners. The bias maps crop pixels back to frame pixels.
        var cropped = CropAndPad(bgr, palm.Box, shiftY: 0, enlargeFactor: 4, diagonalPadding: true);
        if (cropped is null) return null;
        using var image = cropped.Value.Image;
        var sourcePalm = new Point2f[palm.Landmarks.Length];
        for (var i = 0; i < palm.Landmarks.Length; i++) sourcePalm[i] = palm.Landmarks[i] - cropped.Value.Bias;
        var boxInCrop = palm.Box.Offset(-cropped.Value.Bias.X, -cropped.Value.Bias.Y);
        var wrist = sourcePalm[0];
        var middleBase = sourcePalm[2];
        // The angle comes from keypoint 0 towards keypoint 2. If keypoint 2 lies straight above
        // keypoint 0, atan2 gives pi/2 and no rotation is applied. If it lies to the right, the
        // angle is 90 degrees, and OpenCV's counter-clockwise rotation then brings it to the top.
        var radians = Math.PI / 2 - Math.Atan2(-(middleBase.Y - wrist.Y), middleBase.X - wrist.X);
        // Wraps the angle into [-pi, pi). For example, 3pi/2 gives floor(1.25) = 1 and becomes
        // -pi/2.
        radians -= 2 * Math.PI * Math.Floor((radians + Math.PI) / (2 * Math.PI));
        var rotationAngle = radians * 180 / Math.PI;
        using var rotationMatrix = Cv2.GetRotationMatrix2D(boxInCrop.Center, rotationAngle, 1.0);
        using var rotated = new Mat();
        Cv2.WarpAffine(cropped.Value.Image, rotated, rotationMatrix, cropped.Value.Image.Size(), InterpolationFlags.Linear, BorderTypes.Constant, Scalar.Black);
        // The box is taken around the seven rotated palm keypoints rather than around the palm
        // box.
        var rotatedBox = BoundingBox(sourcePalm, rotationMatrix);
        // The centre moves up by 0.4 of the box height, and the box is enlarged 3x and padded
        // square on its longer side. That keeps the aspect ratio through the resize below.
        var handCrop = CropAndPad(rotated, rotatedBox, shiftY: -0.4f, enlargeFactor: 3, diagonalPadding: false);
        if (handCrop is null) return null;
        using var handImage = handCrop.Value.Image;
        using var resizedHand = new Mat();
        Cv2.Resize(handImage, resizedHand, new Size(HandInputSize, HandInputSize), interpolation: InterpolationFlags.Cubic);
        FillNhwcRgb(resizedHand, _handInput!);
        using var outputs = _handSession!.Run(_handInputs!);
        var flag = GetOutput(outputs, "Identity_1");
        // The Identity_1 output is read as hand presence. Below 0.5 the hand is rejected, and it
        // is then counted neither as a hand nor for fingers.
        if (flag.Length == 0 || flag[0] < HandConfidenceThreshold) return null;
        // The output needs at least 63 values, read as x, y and a third value per point; only x
        // and y are used.
        var raw = GetOutput(outputs, "Identity");
        if (raw.Length < 21 * 3) return null;
        // The clamped, unpadded crop box is passed on. Padding makes the square's side equal to
        // its longer side and keeps its centre within half a pixel, so it still describes the
        // 224x224 input.
        return DenormalizeLandmarks(raw, handCrop.Value.SourceBox, rotationMatrix, cropped.Value.Bias);
    }

    /// <summary>
    /// Undoes the resize, the rotation and the first crop. For a scale-1 rotation matrix [R|t] the
    /// inverse is [R^T | -R^T t]. The box centre and each point's offset from the input centre are
    /// rotated by R^T, and padBias then restores frame coordinates.
    /// </summary>
    private static Point2f[] DenormalizeLandmarks(float[] rawLandmarks, BoxF rotatedPalmBox, Mat rotationMatrix, Point2f padBias)
    {
        var m00 = rotationMatrix.At<double>(0, 0);
        var m01 = rotationMatrix.At<double>(0, 1);
        var m02 = rotationMatrix.At<double>(0, 2);
        var m10 = rotationMatrix.At<double>(1, 0);
        var m11 = rotationMatrix.At<double>(1, 1);
        var m12 = rotationMatrix.At<double>(1, 2);

        var inverseTranslateX = -(m00 * m02 + m10 * m12);
        var inverseTranslateY = -(m01 * m02 + m11 * m12);
        var palmCenter = rotatedPalmBox.Center;
        var translatedX = palmCenter.X * m00 + palmCenter.Y * m10 + inverseTranslateX;
        var translatedY = palmCenter.X * m01 + palmCenter.Y * m11 + inverseTranslateY;
        // One factor serves both axes because the hand input was a square built from the box's
        // longer side.
        var scale = Math.Max(rotatedPalmBox.Width / HandInputSize, rotatedPalmBox.Height / HandInputSize);

        var landmarks = new Point2f[21];
        for (var index = 0; index < landmarks.Length; index++)
        {
            var localX = (rawLandmarks[index * 3] - HandInputSize / 2f) * scale;
            var localY = (rawLandmarks[index * 3 + 1] - HandInputSize / 2f) * scale;
            var x = localX * m00 + localY * m10 + translatedX + padBias.X;
            var y = localX * m01 + localY * m11 + translatedY + padBias.Y;
            landmarks[index] = new Point2f((float)x, (float)y);
        }
        return landmarks;
    }

    /// <summary>
    /// Uses 21 points with 0 as the reference point and four chains of four points starting at 5,
    /// 9, 13 and 17. A chain is counted only if all three tests hold.
    /// </summary>
    private static int CountExtendedFingers(IReadOnlyList<Point2f> landmarks)
    {
        var fingers = 0;
        var wrist = landmarks[0];
        if (IsThumbExtended(landmarks)) fingers++;
        ReadOnlySpan<int> fingerBases = [5, 9, 13, 17];
        foreach (var fingerBase in fingerBases)
        {
            var proximal = landmarks[fingerBase];
            var knuckle = landmarks[fingerBase + 1];
            var middle = landmarks[fingerBase + 2];
            var tip = landmarks[fingerBase + 3];
            var knuckleDistance = Distance(wrist, knuckle);
            var fingerLength = Distance(wrist, tip);
            var proximalVector = knuckle - proximal;
            var distalVector = tip - knuckle;
            var middleVectorA = middle - knuckle;
            var middleVectorB = tip - middle;
            // The tip must be at least 8% farther from point 0 than the chain's second point; a
            // curled finger fails this.
            var radial = fingerLength > knuckleDistance * 1.08;
            // This is a cosine above 0.35, about 69.5 degrees, written without division;
            // zero-length segments fail because 0 > 0 is false.
            var aligned = Dot(proximalVector, distalVector) > Length(proximalVector) * Length(distalVector) * 0.35;
            // Consecutive segments must lie within 60 degrees, so a collinear chain (cosine 1)
            // passes, while a tip folded back (negative cosine) fails.
            var straight = Cosine(middleVectorA, middleVectorB) > 0.5 && Cosine(proximalVector, distalVector) > 0.35;
            if (radial && aligned && straight) fingers++;
        }
        return fingers;
    }

    /// <summary>
    /// Uses points 2, 3 and 4 as the chain, and points 5 and 9 as references for pointing away from
    /// the palm.
    /// </summary>
    private static bool IsThumbExtended(IReadOnlyList<Point2f> landmarks)
    {
        var basePoint = landmarks[2];
        var joint = landmarks[3];
        var tip = landmarks[4];
        var indexMcp = landmarks[5];
        var middleMcp = landmarks[9];
        var first = joint - basePoint;
        var second = tip - joint;
        var baseLength = Length(first);
        if (baseLength <= double.Epsilon) return false;
        var straight = Cosine(first, second) > 0.4;
        // For equal, collinear segments of length L the distance is 2L, which exceeds 1.45L; a
        // bent tip shortens it.
        var lengthened = Distance(basePoint, tip) > baseLength * 1.45;
        var outward = Distance(tip, indexMcp) > Distance(joint, indexMcp) * 1.08 && Distance(tip, middleMcp) > Distance(joint, middleMcp) * 1.03;
        return straight && lengthened && outward;
    }

    /// <summary>
    /// The region is clamped to the image, so near an edge the crop can be smaller than requested;
    /// nothing left gives null. The caller owns and must dispose the returned Mat. Example with
    /// diagonal padding: a 30x40 crop gets side 50, left and right 10 each, top and bottom 5 each,
    /// and bias (x1-10, y1-5).
    /// </summary>
    private static CropResult? CropAndPad(Mat image, BoxF sourceBox, float shiftY, float enlargeFactor, bool diagonalPadding)
    {
        var width = sourceBox.Width;
        var height = sourceBox.Height;
        var shiftedCenter = new Point2f(sourceBox.Center.X, sourceBox.Center.Y + shiftY * height);
        var halfWidth = width * enlargeFactor / 2;
        var halfHeight = height * enlargeFactor / 2;
        var x1 = Math.Clamp((int)(shiftedCenter.X - halfWidth), 0, image.Cols);
        var y1 = Math.Clamp((int)(shiftedCenter.Y - halfHeight), 0, image.Rows);
        var x2 = Math.Clamp((int)(shiftedCenter.X + halfWidth), 0, image.Cols);
        var y2 = Math.Clamp((int)(shiftedCenter.Y + halfHeight), 0, image.Rows);
        if (x2 <= x1 || y2 <= y1) return null;
        var cropWidth = x2 - x1;
        var cropHeight = y2 - y1;
        var side = diagonalPadding ? (int)Math.Sqrt(cropWidth * (double)cropWidth + cropHeight * (double)cropHeight) : Math.Max(cropWidth, cropHeight);
        var deltaWidth = side - cropWidth;
        var deltaHeight = side - cropHeight;
        var left = deltaWidth / 2;
        var top = deltaHeight / 2;
        // The Rect constructor yields a view into the source pixels; it is disposed once the
        // bordered copy exists.
        using var crop = new Mat(image, new Rect(x1, y1, cropWidth, cropHeight));
        var padded = new Mat();
        Cv2.CopyMakeBorder(crop, padded, top, deltaHeight - top, left, deltaWidth - left, BorderTypes.Constant, Scalar.Black);
        return new CropResult(padded, new BoxF(x1, y1, x2, y2), new Point2f(x1 - left, y1 - top));
    }

    private static IReadOnlyList<PalmDetection> ApplyNms(List<PalmDetection> candidates, float iouThreshold, int maximumResults)
    {
        // Sorts the caller's list in place by score, highest first, so the loop is greedy by
        // score.
        candidates.Sort((left, right) => right.Score.CompareTo(left.Score));
        var selected = new List<PalmDetection>(maximumResults);
        foreach (var candidate in candidates)
        {
            // A candidate is kept only if it overlaps no kept box by more than the threshold. For
            // example, a box with IoU 0.5 against a stronger kept box is dropped at 0.3.
            if (selected.All(existing => IntersectionOverUnion(candidate.Box, existing.Box) <= iouThreshold))
            {
                selected.Add(candidate);
                if (selected.Count == maximumResults) break;
            }
        }
        return selected;
    }

    private static float IntersectionOverUnion(BoxF left, BoxF right)
    {
        var intersectionWidth = Math.Max(0, Math.Min(left.X2, right.X2) - Math.Max(left.X1, right.X1));
        var intersectionHeight = Math.Max(0, Math.Min(left.Y2, right.Y2) - Math.Max(left.Y1, right.Y1));
        var intersection = intersectionWidth * intersectionHeight;
        var union = left.Width * left.Height + right.Width * right.Height - intersection;
        // Degenerate boxes give zero overlap instead of dividing by zero or a negative value.
        return union <= 0 ? 0 : intersection / union;
    }

    /// <summary>
    /// Applies the forward affine x' = m00 x + m01 y + m02, unlike the transposed form in
    /// DenormalizeLandmarks.
    /// </summary>
    private static BoxF BoundingBox(IReadOnlyList<Point2f> points, Mat transform)
    {
        var m00 = transform.At<double>(0, 0);
        var m01 = transform.At<double>(0, 1);
        var m02 = transform.At<double>(0, 2);
        var m10 = transform.At<double>(1, 0);
        var m11 = transform.At<double>(1, 1);
        var m12 = transform.At<double>(1, 2);
        var minimumX = float.PositiveInfinity;
        var minimumY = float.PositiveInfinity;
        var maximumX = float.NegativeInfinity;
        var maximumY = float.NegativeInfinity;
        foreach (var point in points)
        {
            var x = (float)(point.X * m00 + point.Y * m01 + m02);
            var y = (float)(point.X * m10 + point.Y * m11 + m12);
            minimumX = Math.Min(minimumX, x);
            minimumY = Math.Min(minimumY, y);
            maximumX = Math.Max(maximumX, x);
            maximumY = Math.Max(maximumY, y);
        }
        return new BoxF(minimumX, minimumY, maximumX, maximumY);
    }

    /// <summary>
    /// Returns the centre of the axis-aligned extent, not the mean of the points.
    /// </summary>
    private static Point2f BoundingCenter(IReadOnlyList<Point2f> points)
    {
        var minimumX = points.Min(point => point.X);
        var minimumY = points.Min(point => point.Y);
        var maximumX = points.Max(point => point.X);
        var maximumY = points.Max(point => point.Y);
        return new Point2f((minimumX + maximumX) / 2, (minimumY + maximumY) / 2);
    }

    private static bool IsInsideFace(Point2f point, IReadOnlyList<FaceRegion>? faces)
    {
        // A null list excludes nothing; the bounds test includes the region's edges.
        if (faces is null) return false;
        foreach (var face in faces)
            if (point.X >= face.X && point.X <= face.Right && point.Y >= face.Y && point.Y <= face.Bottom) return true;
        return false;
    }

    private static float[] GetOutput(IDisposableReadOnlyCollection<DisposableNamedOnnxValue> outputs, string name) =>
        outputs.First(output => output.Name == name).AsTensor<float>().ToArray();

    /// <summary>
    /// Writes rows top to bottom, swapping BGR to RGB and scaling 0..255 to 0..1, so B=0, G=128,
    /// R=255 becomes 1.0, 0.502, 0. The Mat must be 8-bit three-channel and sized to match the
    /// tensor. Reading each row through its own pointer respects the row stride.
    /// </summary>
    private static unsafe void FillNhwcRgb(Mat bgr, DenseTensor<float> destination)
    {
        var channels = destination.Buffer.Span;
        var destinationIndex = 0;
        var rows = bgr.Rows;
        var columns = bgr.Cols;
        for (var row = 0; row < rows; row++)
        {
            var sourceRow = new ReadOnlySpan<Vec3b>(bgr.Ptr(row).ToPointer(), columns);
            for (var column = 0; column < columns; column++)
            {
                var pixel = sourceRow[column];
                channels[destinationIndex++] = pixel.Item2 * (1f / 255f);
                channels[destinationIndex++] = pixel.Item1 * (1f / 255f);
                channels[destinationIndex++] = pixel.Item0 * (1f / 255f);
            }
        }
    }

    /// <summary>
    /// The 24 grid goes first, then the 12 grid; this order has to match the order of the model's
    /// outputs, because anchors are looked up by output index.
    /// </summary>
    private static Point2f[] CreatePalmAnchors()
    {
        var anchors = new Point2f[AnchorCount];
        var index = 0;
        AddAnchorGrid(anchors, ref index, 24, 2);
        AddAnchorGrid(anchors, ref index, 12, 6);
        return anchors;
    }

    private static void AddAnchorGrid(Point2f[] anchors, ref int index, int gridSize, int anchorsPerCell)
    {
        for (var x = 0; x < gridSize; x++)
        {
            for (var y = 0; y < gridSize; y++)
            {
                // The outer loop variable becomes the Y coordinate, so anchors run row by row. On
                // the 24 grid, x=0 and y=1 give (0.0625, 0.0208). Every anchor in a cell shares
                // the cell centre.
                var normalized = new Point2f((y + 0.5f) / gridSize, (x + 0.5f) / gridSize);
                for (var anchor = 0; anchor < anchorsPerCell; anchor++) anchors[index++] = normalized;
            }
        }
    }

    /// <summary>
    /// Each branch only passes Exp a non-positive argument, so large magnitudes cannot overflow;
    /// -100 evaluates to almost 0 rather than infinity over infinity.
    /// </summary>
    private static float Sigmoid(float value) => (value >= 0
        ? 1 / (1 + MathF.Exp(-value))
        : MathF.Exp(value) / (1 + MathF.Exp(value)));

    private static double Cosine(Point2f left, Point2f right)
    {
        var denominator = Length(left) * Length(right);
        // A zero-length vector returns -1, so every positive-threshold straightness test fails for
        // it.
        return denominator <= double.Epsilon ? -1 : Dot(left, right) / denominator;
    }

    private static double Dot(Point2f left, Point2f right) => left.X * right.X + left.Y * right.Y;
    private static double Length(Point2f vector) => Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y);
    private static double Distance(Point2f left, Point2f right) => Length(left - right);
    private static FingerCountResult EmptyResult() => new(false, 0, 0);

    /// <summary>
    /// Taking the lock waits for a running Count. A second call does nothing, and Count returns the
    /// empty result from then on.
    /// </summary>
    public void Dispose()
    {
        using var lockScope = _gate.EnterScope();
        if (_disposed) return;
        _palmSession?.Dispose(); _handSession?.Dispose();
        _palmSession = null; _handSession = null;
        _palmInput = null; _handInput = null;
        _palmInputs = null; _handInputs = null;
        _disposed = true;
    }

    /// <summary>
    /// Box and Landmarks are in frame pixel coordinates; Score is the sigmoid of the raw score.
    /// </summary>
    private readonly record struct PalmDetection(BoxF Box, Point2f[] Landmarks, float Score);
    /// <summary>
    /// Adding Bias to a point in Image gives its position in the image that was cropped.
    /// </summary>
    private readonly record struct CropResult(Mat Image, BoxF SourceBox, Point2f Bias);
    /// <summary>
    /// Corner form, with (X1,Y1) as the top-left and (X2,Y2) as the bottom-right.
    /// </summary>
    private readonly record struct BoxF(float X1, float Y1, float X2, float Y2)
    {
        public float Width => X2 - X1;
        public float Height => Y2 - Y1;
        public Point2f Center => new((X1 + X2) / 2, (Y1 + Y2) / 2);
        public BoxF Offset(float x, float y) => new(X1 + x, Y1 + y, X2 + x, Y2 + y);
    }
}
