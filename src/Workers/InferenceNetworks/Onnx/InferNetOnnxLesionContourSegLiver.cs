/*
 * Declares a liver lesion segmentation network: a single-channel 128x128 input, a channel-last
 * 128x128x2 output and one focal lesion label. ModelParamsAssign sets the sizes, axis orders, mold
 * options, label table and an absolute area filter. ConstructIntermediateVariables then lets the
 * base class build its variables before deriving a label-to-priority table, so the two must run in
 * that order. Unlike the breast and cholecyst networks, it declares no default label.
 */
using System.Collections.Generic;

using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

using Microsoft.ML.OnnxRuntime;
namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// Network: Liver-LesionContourSeg.emd
    /// Input (NCHW): (1, 1, 128, 128)
    /// Output (NHWC): (1, 128, 128, 2)
    /// 肝脏底板病变分割
    /// </summary>
    public class InferNetOnnxLesionContourSegLiver : InferNetOnnxSemanticSegBasic
    {
        public override string HashCode => "03c0a6d0015080e21cc4ed3823f57b37";
        public override string NetworkName => "Liver-LesionContourSeg.emd";

        private Dictionary<int, LabelInfo> _labelInfos;
        private Dictionary<int, int> _labelPriorityLevel;

        /// <summary>
        /// A loaded instance is cloned from its stored model bytes and options; an unloaded one
        /// gives a fresh instance.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            return _modelLoaded ? new InferNetOnnxLesionContourSegLiver(_trainedModel, _sessionOption) : new InferNetOnnxLesionContourSegLiver();
        }

        // Network instance construct (for an existed model or a new model)
        public InferNetOnnxLesionContourSegLiver()
        {
            // Parameters come first because the intermediate variables are sized from them.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// 自定义网络构造函数，载入参数
        /// </summary>
        /// <param name="trainedModel">网络模型文件</param>
        /// <param name="sessionOption">推理session参数</param>
        public InferNetOnnxLesionContourSegLiver(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Builds the session immediately for a cloned instance.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        // Model paramerters assignment, use as needed

        /// <summary>
        /// 赋值网络相关参数
        /// </summary>
        private void ModelParamsAssign()
        {
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            _modelInputH = 128;
            _modelInputW = 128;
            // One input channel, so the mold yields a single plane.
            _modelInputC = 1;

            _outputVariableName = "660";  // 660_dims_128-128-2
            // Channel-last output: each of the 16384 positions holds two class scores.
            _outputAxisOrder = EnumAxisOrder.NHWC;
            _modelOutputC = 2;
            _modelOutputH = 128;
            _modelOutputW = 128;

            _resizeMode = EnumResizeMode.SquareCutout;
            _meanValueType = EnumMeanValueType.Zero;
            _scaleType = EnumScaleValueType.Zero;
            _normType = EnumNormalizationType.NONE;
            _reverseInputChannels = true;

            _useExtraBoundBoxAsRoi = false;
            // An ROI expansion of 30, the largest among these networks, with both the bounding box
            // and contour mask options off.
            _roiExpandSize = 30;
            _useContoursAsMask = false;
            _contourMaskKernelSize = 0;
            
            // Class 1 maps to the liver focal lesion label.
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                {1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Abdomen, EnumOrgans.Liver, 1, 1, 0.21f, 0.105f, 0.799f)}
            };
            // Class 1 regions are filtered by an absolute area threshold of 20.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsoluteValue, 20, -1), },1)}
            };
        }

        // Model instance intermediate variables construction
        // Construct each molded image instance and configure mold paramerters
        protected override void ConstructIntermediateVariables()
        {
            // The base class builds its variables first, then each label's PriorityLevel is
            // recorded.
            base.ConstructIntermediateVariables();
            _labelPriorityLevel = new Dictionary<int, int>();
            foreach (int id in _labelInfos.Keys)
            {
                int priority = _labelInfos[id].PriorityLevel;
                _labelPriorityLevel.Add(id, priority);
            }

        }

    }
}
