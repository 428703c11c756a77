using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common.InferenceNetworks;
using Microsoft.ML.OnnxRuntime;

namespace AI.Common
{
    public static partial class InferenceNetworkUtils
    {
        #region Model check

        /// <summary>
        /// Checks that every named input and output of the model exists and has the given shape
        /// (a dimension the model leaves dynamic matches anything); throws an ArgumentException
        /// naming the tensor, the expected and the actual shape otherwise.
        /// </summary>
        public static void CheckOnnxModel(InferenceSession session, string[] inputTensorNames, string[] outputTensorNames, List<int[]> inputShapes, List<int[]> outputShapes)
        {
            if (session == null)
            {
                throw new ArgumentNullException(nameof(session));
            }
            CheckTensors(session.InputMetadata, "input", inputTensorNames, inputShapes);
            CheckTensors(session.OutputMetadata, "output", outputTensorNames, outputShapes);
        }

        private static void CheckTensors(IReadOnlyDictionary<string, NodeMetadata> metadata, string kind, string[] names, List<int[]> shapes)
        {
            names = names ?? new string[0];
            if (shapes == null || shapes.Count != names.Length)
            {
                throw new ArgumentException($"{names.Length} {kind} tensor names but {shapes?.Count ?? 0} {kind} shapes were given.");
            }
            for (int i = 0; i < names.Length; i++)
            {
                string expected = "[" + string.Join(",", shapes[i] ?? new int[0]) + "]";
                if (names[i] == null || !metadata.TryGetValue(names[i], out var node))
                {
                    throw new ArgumentException($"The model has no {kind} tensor '{names[i]}' (expected shape {expected}); its {kind}s are: {string.Join(", ", metadata.Keys)}.");
                }
                int[] actual = node.Dimensions ?? new int[0];
                bool matches = shapes[i] != null && actual.Length == shapes[i].Length;
                for (int d = 0; matches && d < actual.Length; d++)
                {
                    matches = actual[d] <= 0 || actual[d] == shapes[i][d];
                }
                if (!matches)
                {
                    throw new ArgumentException($"The {kind} tensor '{names[i]}' of the model has shape [{string.Join(",", actual)}], expected {expected}.");
                }
            }
        }

        #endregion

        #region Contours

        /// <summary>
        /// The box of all points of the contours (Width = maxX - minX + 1, Height likewise);
        /// Rect(0,0,0,0) when there are none.
        /// </summary>
        public static Rect ContourBoundingBox(Point2D[][] contours)
        {
            return ContourHelper.BoundingBox(contours);
        }

        #endregion

        #region Semantic segmentation

        /// <summary>
        /// Turns a segmentation output (one score map per channel, planar or interleaved, of the
        /// network input's size) into one object per kept 8-connected region of each label of
        /// segPostProcessParam: a pixel belongs to the argmax channel, or with one channel to
        /// label 0 when its score is above 0.5. Regions under the minimum output area or failing
        /// an area rule are dropped; each object has the region's outer border in image
        /// coordinates, its box and the mean score of the label over the region. Ordered by
        /// label, then by area descending; with keepLargestRegionOnly one region per label.
        /// </summary>
        public static List<IDetectedObject> GenericSemanticSegmentationPostProcess(float[] detectedResultData, EnumAxisOrder outputAxisOrder, MoldedImageMetas imageMetas, int modelOutputC, Dictionary<int, SemanticSegmentationPostProcessParams> segPostProcessParam, bool keepLargestRegionOnly)
        {
            if (detectedResultData == null || imageMetas == null || modelOutputC <= 0 || detectedResultData.Length % modelOutputC != 0)
            {
                throw new ArgumentException($"A segmentation output of {detectedResultData?.Length ?? 0} values does not hold {modelOutputC} channels.");
            }
            int plane = detectedResultData.Length / modelOutputC;
            int width = imageMetas.NetImgWidth, height = imageMetas.NetImgHeight;
            if ((long)width * height != plane && width > 0 && height > 0)
            {
                double factor = Math.Sqrt(plane / ((double)width * height));
                width = (int)Math.Round(width * factor);
                height = (int)Math.Round(height * factor);
            }
            if ((long)width * height != plane)
            {
                throw new ArgumentException($"A segmentation output of {detectedResultData.Length} values is not {modelOutputC} maps of the network input's shape {imageMetas.NetImgWidth}x{imageMetas.NetImgHeight}.");
            }
            var results = new List<IDetectedObject>();
            if (segPostProcessParam == null || segPostProcessParam.Count == 0)
            {
                return results;
            }

            bool planar = outputAxisOrder == EnumAxisOrder.NCHW;
            int channelStride = planar ? plane : 1, pixelStride = planar ? 1 : modelOutputC;
            var classes = new int[plane];
            var scores = new float[plane];
            for (int i = 0; i < plane; i++)
            {
                int best = 0;
                float bestScore = detectedResultData[i * pixelStride];
                for (int c = 1; c < modelOutputC; c++)
                {
                    float score = detectedResultData[i * pixelStride + c * channelStride];
                    if (score > bestScore)
                    {
                        best = c;
                        bestScore = score;
                    }
                }
                if (modelOutputC == 1 && bestScore <= 0.5f)
                {
                    best = -1;
                }
                classes[i] = segPostProcessParam.ContainsKey(best) ? best : -1;
                scores[i] = bestScore;
            }

            var regions = ContourHelper.LabelRegions(classes, width, height, out var sizes, out var seeds);
            var sums = new double[sizes.Count];
            for (int i = 0; i < plane; i++)
            {
                if (regions[i] >= 0)
                {
                    sums[regions[i]] += scores[i];
                }
            }

            // Output pixels to image pixels: output to network input, then network input to image.
            double pixelArea = (double)imageMetas.NetImgWidth / width * imageMetas.NetImgHeight / height / (imageMetas.ScaleX * imageMetas.ScaleY);
            double regionArea = Math.Max(imageMetas.ImageRegion.Area, 1);
            var found = new List<(int Label, double Area, DetectedObject Object)>();
            for (int r = 0; r < sizes.Count; r++)
            {
                int label = classes[seeds[r]];
                var param = segPostProcessParam[label];
                if (param == null || sizes[r] < param.MinimumContourAreaAtNetOutputSize)
                {
                    continue;
                }
                double area = sizes[r] * pixelArea;
                if (!param.SegLesionAreaSelectInfoList.All(rule => rule == null || IsAreaAccepted(rule, area, area / regionArea)))
                {
                    continue;
                }
                var contour = new List<Point2D>();
                foreach (var p in ContourHelper.TraceOuterBorder(regions, width, height, r, seeds[r]))
                {
                    var q = imageMetas.OutputToImage(p.X, p.Y, width, height);
                    if (contour.Count == 0 || contour[contour.Count - 1].X != q.X || contour[contour.Count - 1].Y != q.Y)
                    {
                        contour.Add(q);
                    }
                }
                if (contour.Count > 1 && contour[0].X == contour[contour.Count - 1].X && contour[0].Y == contour[contour.Count - 1].Y)
                {
                    contour.RemoveAt(contour.Count - 1);
                }
                var contours = new[] { contour.ToArray() };
                found.Add((label, area, new DetectedObject(label, (float)(sums[r] / sizes[r]), ContourBoundingBox(contours), contours)));
            }

            foreach (var group in found.GroupBy(f => f.Label).OrderBy(g => g.Key))
            {
                var ordered = group.OrderByDescending(f => f.Area).Select(f => (IDetectedObject)f.Object);
                results.AddRange(keepLargestRegionOnly ? ordered.Take(1) : ordered);
            }
            return results;
        }

        private static bool IsAreaAccepted(LesionAreaSelectInfo rule, double area, double ratio)
        {
            double value = rule.ThresholdType == EnumLesionAreaThresholdType.AreaPortion ? ratio : area;
            return value >= rule.MinThreshold && (rule.MaxThreshold < 0 || value <= rule.MaxThreshold);
        }

        /// <summary>
        /// Merges focal regions of different labels that overlap or touch (within 1 pixel) into
        /// one object per group: the label of the highest priority level (a label not in
        /// labelPriorityLevel counts as 0; ties go to the larger area), the largest confidence,
        /// the outer border of the union of the filled members and its box. Objects in no group
        /// pass through unchanged; a merged object takes the place of its first member.
        /// </summary>
        public static List<IDetectedObject> SemanticSegmentationPostProcessForFocalContourMerge(List<IDetectedObject> detectedObjects, int modelOutputC, MoldedImageMetas imageMetas, Dictionary<int, int> labelPriorityLevel)
        {
            var objects = detectedObjects ?? new List<IDetectedObject>();
            int n = objects.Count;
            var shapes = new Point2D[n][][];
            var boxes = new Rect[n];
            var parents = new int[n];
            for (int i = 0; i < n; i++)
            {
                shapes[i] = ContourHelper.ShapeOf(objects[i]);
                boxes[i] = ContourHelper.BoundingBox(shapes[i]);
                parents[i] = i;
            }
            for (int i = 0; i < n; i++)
            {
                for (int j = i + 1; j < n; j++)
                {
                    if (objects[i].Label != objects[j].Label && boxes[i].Area > 0 && boxes[j].Area > 0
                        && ContourHelper.Touches(shapes[i], boxes[i], shapes[j], boxes[j], 1))
                    {
                        parents[FindRoot(parents, j)] = FindRoot(parents, i);
                    }
                }
            }

            var groups = Enumerable.Range(0, n).GroupBy(i => FindRoot(parents, i)).ToDictionary(g => g.Key, g => g.ToList());
            var results = new List<IDetectedObject>();
            for (int i = 0; i < n; i++)
            {
                var members = groups[FindRoot(parents, i)];
                if (members.Count == 1)
                {
                    results.Add(objects[i]);
                    continue;
                }
                if (members[0] != i)
                {
                    continue;
                }
                var canvas = members.Aggregate(new Rect(0, 0, 0, 0), (box, k) => ContourHelper.Union(box, boxes[k]));
                var mask = new bool[canvas.Area];
                foreach (int k in members)
                {
                    ContourHelper.FillPolygons(shapes[k], canvas, mask);
                }
                var leader = members
                    .Select(k => (Index: k, Level: labelPriorityLevel != null && labelPriorityLevel.TryGetValue(objects[k].Label, out int level) ? level : 0, Area: ContourHelper.Area(shapes[k])))
                    .OrderByDescending(m => m.Level).ThenByDescending(m => m.Area).First().Index;
                var contours = ContourHelper.OuterBorders(mask, canvas);
                results.Add(new DetectedObject(objects[leader].Label, members.Max(k => objects[k].Confidence), ContourBoundingBox(contours), contours));
            }
            return results;
        }

        private static int FindRoot(int[] parents, int i)
        {
            while (parents[i] != i)
            {
                parents[i] = parents[parents[i]];
                i = parents[i];
            }
            return i;
        }

        #endregion

        #region Filters against the input's contours

        /// <summary>
        /// Keeps the objects (the same instances) whose share of their own area (filled contours,
        /// or box) inside the range is at least threshold; the range is the filled image.Contours,
        /// or image.ROI when there are none (an empty range keeps everything).
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveOutOfRangeContours(InferenceNetworkInputImage image, List<IDetectedObject> detectedObjects, MoldedImageMetas imageMetas, float threshold)
        {
            var objects = detectedObjects ?? new List<IDetectedObject>();
            var range = ContourHelper.HasPoints(image.Contours) ? image.Contours : ContourHelper.RectShape(image.ROI);
            var rangeBox = ContourHelper.BoundingBox(range);
            if (rangeBox.Area <= 0)
            {
                return new List<IDetectedObject>(objects);
            }
            var kept = new List<IDetectedObject>();
            foreach (var detectedObject in objects)
            {
                var shape = ContourHelper.ShapeOf(detectedObject);
                var box = ContourHelper.BoundingBox(shape);
                int area = ContourHelper.Area(shape);
                double share = area > 0 ? (double)ContourHelper.IntersectionArea(shape, box, range, rangeBox) / area : 0;
                if (share >= threshold)
                {
                    kept.Add(detectedObject);
                }
            }
            return kept;
        }

        /// <summary>
        /// Keeps the objects (the same instances) near the organ outline image.Contours (all when
        /// there is none): the share of the box inside the filled contours reaches
        /// insideShareThreshold, or its share inside the contours' box reaches boxShareThreshold,
        /// or the shortest distance from the box to the contours' region is at most
        /// distanceRatioThreshold times the box's longer side.
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveObjectsFarawayFromContour(InferenceNetworkInputImage image, List<IDetectedObject> detectedObjects, MoldedImageMetas imageMetas, float insideShareThreshold, float boxShareThreshold, float distanceRatioThreshold)
        {
            var objects = detectedObjects ?? new List<IDetectedObject>();
            if (!ContourHelper.HasPoints(image.Contours))
            {
                return new List<IDetectedObject>(objects);
            }
            var contours = image.Contours;
            var contoursBox = ContourHelper.BoundingBox(contours);
            var kept = new List<IDetectedObject>();
            foreach (var detectedObject in objects)
            {
                var box = detectedObject.BoundingBox;
                double boxArea = Math.Max(box.Area, 0);
                double maxDistance = distanceRatioThreshold * Math.Max(box.Width, box.Height);
                var canvas = ContourHelper.Intersect(ContourHelper.Inflate(box, (int)Math.Ceiling(Math.Max(maxDistance, 0))), contoursBox);
                var mask = ContourHelper.FillPolygons(contours, canvas);
                bool keep = (boxArea > 0 && ContourHelper.CountInside(mask, canvas, box) / boxArea >= insideShareThreshold)
                    || (boxArea > 0 && ContourHelper.Intersect(box, contoursBox).Area / boxArea >= boxShareThreshold)
                    || ContourHelper.ShortestDistance(box, mask, canvas) <= maxDistance;
                if (keep)
                {
                    kept.Add(detectedObject);
                }
            }
            return kept;
        }

        /// <summary>
        /// Drops the objects whose overlap with any one filled contour of image.ExtraContours
        /// reaches threshold: intersection over union with useIou, else intersection over the
        /// object's own area (filled contours, or box). The kept objects are the same instances.
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveObjectsOverlappedWithExtraContour(InferenceNetworkInputImage image, List<IDetectedObject> detectedObjects, MoldedImageMetas imageMetas, bool useIou, float threshold)
        {
            var objects = detectedObjects ?? new List<IDetectedObject>();
            var extras = (image.ExtraContours ?? new Point2D[0][]).Where(c => c != null && c.Length > 0).Select(c => new[] { c }).ToList();
            if (extras.Count == 0)
            {
                return new List<IDetectedObject>(objects);
            }
            var extraBoxes = extras.Select(ContourHelper.BoundingBox).ToList();
            var extraAreas = extras.Select(ContourHelper.Area).ToList();
            var kept = new List<IDetectedObject>();
            foreach (var detectedObject in objects)
            {
                var shape = ContourHelper.ShapeOf(detectedObject);
                var box = ContourHelper.BoundingBox(shape);
                int area = ContourHelper.Area(shape);
                bool overlapped = false;
                for (int e = 0; e < extras.Count && !overlapped; e++)
                {
                    int intersection = ContourHelper.IntersectionArea(shape, box, extras[e], extraBoxes[e]);
                    int denominator = useIou ? area + extraAreas[e] - intersection : area;
                    overlapped = (denominator > 0 ? (double)intersection / denominator : 0) >= threshold;
                }
                if (!overlapped)
                {
                    kept.Add(detectedObject);
                }
            }
            return kept;
        }

        /// <summary>
        /// Keeps the lesions (the same instances, in order) whose filled area (contours, or box)
        /// overlaps or touches (within 1 pixel) the filled organ contour, all within the
        /// imgWidth x imgHeight frame. With completeOrgan the organ contour becomes the outer
        /// border of the union of the organ and the kept lesions; otherwise it is unchanged (its
        /// points kept inside the frame). An empty organ contour leaves both unchanged.
        /// </summary>
        public static void CompleteOrganOrPruneLesionContour(int imgWidth, int imgHeight, Point2D[] organContour, List<IDetectedObject> lesions, bool completeOrgan, ref Point2D[] organContourNew, ref List<IDetectedObject> lesionsNew)
        {
            var allLesions = lesions ?? new List<IDetectedObject>();
            if (organContour == null || organContour.Length == 0)
            {
                organContourNew = organContour;
                lesionsNew = new List<IDetectedObject>(allLesions);
                return;
            }
            var frame = new Rect(0, 0, Math.Max(imgWidth, 0), Math.Max(imgHeight, 0));
            var organ = new[] { organContour };
            var organBox = ContourHelper.Intersect(ContourHelper.BoundingBox(organ), frame);
            var kept = new List<IDetectedObject>();
            var keptShapes = new List<Point2D[][]>();
            var canvas = organBox;
            foreach (var lesion in allLesions)
            {
                var shape = ContourHelper.ShapeOf(lesion);
                var box = ContourHelper.Intersect(ContourHelper.BoundingBox(shape), frame);
                if (organBox.Area > 0 && box.Area > 0 && ContourHelper.Touches(organ, organBox, shape, box, 1))
                {
                    kept.Add(lesion);
                    keptShapes.Add(shape);
                    canvas = ContourHelper.Union(canvas, box);
                }
            }

            var contour = organContour;
            if (completeOrgan && kept.Count > 0)
            {
                var mask = ContourHelper.FillPolygons(organ, canvas);
                int organArea = ContourHelper.Count(mask);
                foreach (var shape in keptShapes)
                {
                    ContourHelper.FillPolygons(shape, canvas, mask);
                }
                if (ContourHelper.Count(mask) > organArea)
                {
                    contour = ContourHelper.OuterBorders(mask, canvas)[0];
                }
            }
            if (contour.Any(p => p.X < 0 || p.Y < 0 || p.X >= imgWidth || p.Y >= imgHeight))
            {
                contour = contour.Select(p => new Point2D(Math.Min(Math.Max(p.X, 0), Math.Max(imgWidth - 1, 0)), Math.Min(Math.Max(p.Y, 0), Math.Max(imgHeight - 1, 0)))).ToArray();
            }
            organContourNew = contour;
            lesionsNew = kept;
        }

        #endregion
    }
}
