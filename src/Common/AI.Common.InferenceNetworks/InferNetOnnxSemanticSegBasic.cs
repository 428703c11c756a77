using System.Collections.Generic;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// A semantic segmentation: the output holds one score map per class.
    /// </summary>
    public abstract class InferNetOnnxSemanticSegBasic : InferNetOnnxBasic
    {
        /// <summary>
        /// For each output channel to keep: how its regions are selected.
        /// </summary>
        protected Dictionary<int, SemanticSegmentationPostProcessParams> _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>();

        /// <summary>
        /// One object per kept region: the channel as its label, its outline in image pixels.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            return InferenceNetworkUtils.GenericSemanticSegmentationPostProcess(_detectedResultData, _outputAxisOrder, _imageMetas, _modelOutputC, _segPostProcessParam, false).ToArray();
        }
    }
}
