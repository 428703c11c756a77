/*
 * Declares a breast lesion segmentation network for the semantic segmentation base class: a
 * 256x256 three-channel input, two output classes in channel-first order, and one focal lesion
 * label. The file holds configuration only. ModelParamsAssign fills in the sizes, scaling, label
 * tables and an area filter. ConstructIntermediateVariables then lets the base class build its
 * variables before deriving a label-to-priority table from _labelInfos.
 */
using System;
using System.Collections.Generic;

using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

using Microsoft.ML.OnnxRuntime;
namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// Network: Breast-LesionContourSeg.emd
    /// Input (NCHW): (1, 3, 256, 256)
    /// Output (NCHW): (1, 2, 256, 256)
    /// 乳腺病灶分割
    /// </summary>
    public class InferNetOnnxLesionContourSegBreast : InferNetOnnxSemanticSegBasic
    {
        public override string HashCode => "e496359a3ffec7918bd7a61d0952e1c6";
        public override string NetworkName => "Breast-LesionContourSeg.emd";

        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private Dictionary<int, int> _labelPriorityLevel;

        /// <summary>
        /// A loaded instance is cloned from its stored model bytes and options; an unloaded one
        /// gives a fresh instance that still needs loading.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            return _modelLoaded ? new InferNetOnnxLesionContourSegBreast(_trainedModel, _sessionOption) : new InferNetOnnxLesionContourSegBreast();
        }

        // Network instance construct (for an existed model or a new model)
        public InferNetOnnxLesionContourSegBreast()
        {
            // Parameters come first because ConstructIntermediateVariables reads them.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// 自定义网络构造函数，载入参数
        /// </summary>
        /// <param name="trainedModel">网络模型文件</param>
        /// <param name="sessionOption">推理session参数</param>
        public InferNetOnnxLesionContourSegBreast(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Builds the session immediately, so a cloned instance is ready to use.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        // Model paramerters assignment, use as needed

        /// <summary>
        /// 赋值网络相关参数
        /// </summary>
        private void ModelParamsAssign()
        {
            // The tensor names are taken exactly as they appear in the model graph.
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;

            _outputVariableName = "591";
            _outputAxisOrder = EnumAxisOrder.NCHW;
            // Channel-first output: two class planes of 256x256 each.
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;

            _resizeMode = EnumResizeMode.SquareCutout;
            _meanValueType = EnumMeanValueType.Zero;
            // A custom scale of 255 on every channel, with zero mean and no further normalization.
            _scaleType = EnumScaleValueType.Custom;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.NONE;
            _reverseInputChannels = true;

            _useExtraBoundBoxAsRoi = false;
            // ROI expansion of 15, with both the bounding box and contour mask options off.
            _roiExpandSize = 15;
            _useContoursAsMask = false;
            _contourMaskKernelSize = 0;

            // Class 1 is the only focal label; any other class has no entry.
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                {1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 1, 1, 0.21f, 0.105f, 0.799f)}
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Breast, EnumOrgans.Breast, 0, 0, 0.1f, 0.05f, 0.1f);
            // The class 1 area filter uses a ratio threshold type (OutterBoundRatio, 0.005) rather
            // than an absolute pixel count.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                {1,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.OutterBoundRatio, 0.005f, 1), },1)}
            };

        }

        // Model instance intermediate variables construction
        // Construct each molded image instance and configure mold paramerters
        protected override void ConstructIntermediateVariables()
        {
            // The base class builds shared variables first, then one priority entry is added per
            // label.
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
