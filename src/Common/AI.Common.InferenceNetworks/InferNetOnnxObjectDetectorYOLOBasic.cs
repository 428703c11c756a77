using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// A YOLO detector: the output holds _allBoxesNums rows of cx, cy, w, h, objectness and
    /// _classesNums class scores, in network-input pixels.
    /// </summary>
    public abstract class InferNetOnnxObjectDetectorYOLOBasic : InferNetOnnxBasic
    {
        #region detection settings

        /// <summary>Values of one kept detection: box, confidence and class.</summary>
        protected int _resultDataLength;
        protected int _allBoxesNums;
        protected int _classesNums;
        /// <summary>At most this many detections are returned.</summary>
        protected int _maxDet;
        /// <summary>A row needs at least this objectness.</summary>
        protected float _boxConfThres;
        /// <summary>A row needs at least this objectness times class score.</summary>
        protected float _clsConfThres;
        /// <summary>Only this many rows, the most confident, go on to the overlap filters.</summary>
        protected int _postProcessTopK;
        protected bool _enableIouFilt;
        protected bool _enableIosFilt;
        protected float _iouFltth;
        protected float _iosFltth;
        /// <summary>A box that a same-class filter removes is merged into the box that kept it.</summary>
        protected bool _enableUnion;
        protected bool _enableIouFiltDiffCls;
        protected bool _enableIosFiltDiffCls;
        protected float _iouFltthDiffCls;
        protected float _iosFltthDiffCls;

        #endregion

        /// <summary>
        /// The detections left after the thresholds and the overlap filters, most confident
        /// first: label = class index + 1, confidence = objectness times class score, the box in
        /// image pixels, no contours.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            int rowLength = 5 + _classesNums;
            var candidates = new List<(float[] Box, float Confidence, int Class)>();
            for (int row = 0; row < _allBoxesNums; row++)
            {
                int start = row * rowLength;
                float objectness = _detectedResultData[start + 4];
                if (objectness < _boxConfThres)
                {
                    continue;
                }
                int cls = 0;
                for (int c = 1; c < _classesNums; c++)
                {
                    if (_detectedResultData[start + 5 + c] > _detectedResultData[start + 5 + cls])
                    {
                        cls = c;
                    }
                }
                float confidence = objectness * _detectedResultData[start + 5 + cls];
                if (confidence < _clsConfThres)
                {
                    continue;
                }
                float cx = _detectedResultData[start], cy = _detectedResultData[start + 1];
                float halfW = _detectedResultData[start + 2] / 2, halfH = _detectedResultData[start + 3] / 2;
                candidates.Add((new[] { cx - halfW, cy - halfH, cx + halfW, cy + halfH }, confidence, cls));
            }

            var kept = new List<(float[] Box, float Confidence, int Class)>();
            foreach (var candidate in candidates.OrderByDescending(c => c.Confidence).Take(_postProcessTopK))
            {
                bool suppressed = false;
                for (int k = 0; k < kept.Count && !suppressed; k++)
                {
                    bool sameClass = kept[k].Class == candidate.Class;
                    float iou = Overlap(kept[k].Box, candidate.Box, false);
                    float ios = Overlap(kept[k].Box, candidate.Box, true);
                    suppressed = sameClass
                        ? (_enableIouFilt && iou > _iouFltth) || (_enableIosFilt && ios > _iosFltth)
                        : (_enableIouFiltDiffCls && iou > _iouFltthDiffCls) || (_enableIosFiltDiffCls && ios > _iosFltthDiffCls);
                    if (suppressed && sameClass && _enableUnion)
                    {
                        var box = kept[k].Box;
                        kept[k] = (new[] { Math.Min(box[0], candidate.Box[0]), Math.Min(box[1], candidate.Box[1]), Math.Max(box[2], candidate.Box[2]), Math.Max(box[3], candidate.Box[3]) }, kept[k].Confidence, kept[k].Class);
                    }
                }
                if (!suppressed)
                {
                    kept.Add(candidate);
                }
            }

            return kept.Take(_maxDet)
                .Select(k => (IDetectedObject)new DetectedObject(k.Class + 1, k.Confidence, _imageMetas.NetToImage(k.Box[0], k.Box[1], k.Box[2], k.Box[3]), new Point2D[0][]))
                .ToArray();
        }

        /// <summary>
        /// Intersection over union, or over the smaller box.
        /// </summary>
        private static float Overlap(float[] a, float[] b, bool overSmaller)
        {
            float width = Math.Max(Math.Min(a[2], b[2]) - Math.Max(a[0], b[0]), 0);
            float height = Math.Max(Math.Min(a[3], b[3]) - Math.Max(a[1], b[1]), 0);
            float intersection = width * height;
            float areaA = (a[2] - a[0]) * (a[3] - a[1]);
            float areaB = (b[2] - b[0]) * (b[3] - b[1]);
            float denominator = overSmaller ? Math.Min(areaA, areaB) : areaA + areaB - intersection;
            return denominator > 0 ? intersection / denominator : 0;
        }
    }
}
