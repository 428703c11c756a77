using System.Collections.Generic;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// An area rule for a segmented region: its area (in image pixels, or as a share of the
    /// region of interest) must lie in [MinThreshold, MaxThreshold]; a negative MaxThreshold
    /// means no upper bound.
    /// </summary>
    public class LesionAreaSelectInfo
    {
        public LesionAreaSelectInfo(EnumLesionAreaThresholdType thresholdType, float minThreshold, float maxThreshold)
        {
            ThresholdType = thresholdType;
            MinThreshold = minThreshold;
            MaxThreshold = maxThreshold;
        }

        public EnumLesionAreaThresholdType ThresholdType { get; }
        public float MinThreshold { get; }
        public float MaxThreshold { get; }
    }

    /// <summary>
    /// How the regions of one output channel are kept: every area rule must hold, and regions
    /// smaller than minimumContourAreaAtNetOutputSize output pixels are dropped first.
    /// </summary>
    public class SemanticSegmentationPostProcessParams
    {
        public SemanticSegmentationPostProcessParams(List<LesionAreaSelectInfo> segLesionAreaSelectInfoList, int minimumContourAreaAtNetOutputSize)
        {
            SegLesionAreaSelectInfoList = segLesionAreaSelectInfoList ?? new List<LesionAreaSelectInfo>();
            MinimumContourAreaAtNetOutputSize = minimumContourAreaAtNetOutputSize;
        }

        public List<LesionAreaSelectInfo> SegLesionAreaSelectInfoList { get; }
        public int MinimumContourAreaAtNetOutputSize { get; }
    }
}
