/*
 * Configures a 128x128 three-channel segmentation network with five output classes for cholecyst
 * focal lesions and turns its masks into lesion results. ModelParamsAssign sets the sizes,
 * normalization, per-class area filters and label tables. ConstructIntermediateVariables then
 * builds a label-to-priority-level table from those labels, so it depends on ModelParamsAssign
 * running first. PostProcess passes the base class's per-label objects and that table to a merging
 * utility and keeps only objects whose label has a LabelInfo entry. If none remain, it returns one
 * whole-image default result.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

using Microsoft.ML.OnnxRuntime;


namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// Network: Cholecyst-FocalSeg.emd
    /// Input (NCHW): (1, 3, 128, 128)
    /// Output (NHWC): (1, 128, 128, 5)
    /// 胆囊病变分割网络
    /// </summary>
    public class InferNetOnnxCholecystFocalSeg : InferNetOnnxSemanticSegBasic
    {
        #region Override and new attributes and methods, constants

        public override string HashCode => "f8713ccb7bbc3090b5e0fb79ac6d778a";
        public override string NetworkName => "Cholecyst-FocalSeg.emd";

        /// <summary>
        /// Maps an output class index to the label it reports; class 0 has no entry.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        /// <summary>
        /// Maps each label to its PriorityLevel; it is filled in ConstructIntermediateVariables and
        /// passed to the merge step.
        /// </summary>
        private Dictionary<int, int> _labelPriorityLevel;

        /// <summary>
        /// 将网络的分类结果和ROI用外接大框融合，即大框与粘连ROI进行合并。
        /// </summary>
        /// <param name="image">输入图像</param>
        /// <returns>融合后的分类结果</returns>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // Merges the base objects using the class count, the stored image metadata and the
            // priority table; the merged list replaces the raw one from here on.
            List<IDetectedObject> mergedObjects = InferenceNetworkUtils.SemanticSegmentationPostProcessForFocalContourMerge(new List<IDetectedObject>(base.PostProcess(image)), this._modelOutputC, this._imageMetas, this._labelPriorityLevel);
            List<IDetectedObject> detectedObjects = new List<IDetectedObject>();

            foreach (IDetectedObject det in mergedObjects)
            {
                int label = det.Label;
                float confidence = det.Confidence;
                Rect boundingBox = det.BoundingBox;
                Point2D[][] contours2D = det.Contours;
                // 将网络的标签映射到标准标签表示上
                LabelInfo labelInfo;
                IDetectedObject detectedObject;
                // areaRatio is the square root of box area over image area, a ratio of side
                // lengths. For example, a 64x64 box in a 256x256 image gives sqrt(4096/65536) =
                // 0.25.
                float areaRatio = (float)Math.Sqrt(det.BoundingBox.Area * 1f / (image.Image.Width * image.Image.Height));

                // Objects whose label is missing from _labelInfos, such as class 0, are dropped
                // here.
                if (_labelInfos.ContainsKey(label))
                {
                    labelInfo = _labelInfos[label];
                    // ROI分类Label区分：小结节、大结节
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel)
                    {
                        // Region labels keep their own box and contours and rank by size; in the
                        // example above the priority is PriorityWeight * 0.25.
                        detectedObject = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * areaRatio, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, boundingBox, contours2D);
                    }
                    else
                    {
                        // Whole-image labels rank by confidence and take the image's ROI and
                        // contours; all four configured labels are RoiLabel, so the current table
                        // never reaches this branch.
                        detectedObject = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);
                    }
                    detectedObjects.Add(detectedObject);
                }
            }

            // When nothing is kept, a single no-abnormality result is returned, carrying the input
            // image's own confidence rather than a network score.
            if (detectedObjects.Count <= 0)
            {
                LabelInfo labelInfo = _defaultLabelInfo;
                float confidence = image.Confidence;

                IDetectedObject detectedObject = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);
                detectedObjects.Add(detectedObject);
            }
            return detectedObjects.ToArray();
        }

        #endregion

        #region Override methods

        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            // A loaded instance is cloned from its stored model bytes and options; an unloaded one
            // gives a fresh instance.
            return _modelLoaded ? new InferNetOnnxCholecystFocalSeg(_trainedModel, _sessionOption) : new InferNetOnnxCholecystFocalSeg();
        }
        #endregion

        #region Construct and initialize methods

        // Network instance construct (for an existed model or a new model)
        public InferNetOnnxCholecystFocalSeg()
        {
            // Parameters must be set before intermediate variables are built from them.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// 自定义网络构造函数，载入参数
        /// </summary>
        /// <param name="trainedModel">网络模型文件</param>
        /// <param name="sessionOption">推理session参数</param>
        public InferNetOnnxCholecystFocalSeg(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        // Model paramerters assignment, use as needed

        /// <summary>
        /// 赋值网络相关参数
        /// </summary>
        private void ModelParamsAssign()
        {
            _inputVariableName = "input_1:0";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            _modelInputH = 128;
            _modelInputW = 128;
            // Three input channels, scaled by the ScaleMinus1ToPlus1 normalization set below.
            _modelInputC = 3;

            _outputVariableName = "output_1:0";
            // Channel-last output: 128*128 positions, each with 5 class scores.
            _outputAxisOrder = EnumAxisOrder.NHWC;
            _modelOutputC = 5;
            _modelOutputH = 128;
            _modelOutputW = 128;

            _resizeMode = EnumResizeMode.SquareCutout;
            _meanValueType = EnumMeanValueType.Zero;
            _scaleType = EnumScaleValueType.Zero;
            _normType = EnumNormalizationType.ScaleMinus1ToPlus1;
            _reverseInputChannels = true;

            // Contour masking with kernel 2 and ROI expansion 2, without the extra bounding box.
            _useExtraBoundBoxAsRoi = false;
            _roiExpandSize = 2;
            _useContoursAsMask = true;
            _contourMaskKernelSize = 2;
            // Output classes 1 to 4 each map to a focal RoiLabel.
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                { 1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 1, 0, 0.1f,0.1f,0.1f)}, // 壁息肉
                { 2, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 2, 0, 0.1f,0.1f,0.1f)}, // 壁结石
                { 3, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 3, 0, 0.1f,0.1f,0.1f)}, // 壁囊肿
                { 4, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 4, 0, 0.1f,0.1f,0.1f)}, // 壁轮廓不清
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 0, 0, 0.1f, 0.05f, 0.1f);
            // Per-class area filters keyed like _labelInfos; the absolute thresholds are 10 for
            // classes 1 and 2, then 15 and 30 for classes 3 and 4.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsoluteValue, 10, -1), },20)},
                { 2,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsoluteValue, 10, -1), },20)},
                { 3,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsoluteValue, 15, -1), },20)},
                { 4,new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>(){ new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsoluteValue, 30, -1), },20)}
            };
        }

        // Model instance intermediate variables construction
        // Construct each molded image instance and configure mold paramerters
        protected override void ConstructIntermediateVariables()
        {
            // The base builds its variables first, then the priority table is filled; Add cannot
            // meet a duplicate because the keys come from a dictionary.
            base.ConstructIntermediateVariables();
            _labelPriorityLevel = new Dictionary<int, int>();
            foreach (int id in _labelInfos.Keys)
            {
                int priority = _labelInfos[id].PriorityLevel;
                _labelPriorityLevel.Add(id, priority);
            }

        }

        #endregion
    }
}
