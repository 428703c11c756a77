/*
 * Turns raw detections from a YOLO-style ONNX breast lesion detector into DetectedLesion results.
 * ModelParamsAssign hands the base class InferNetOnnxObjectDetectorYOLOBasic its tensor shapes,
 * thresholds and overlap-filter settings, and the base PostProcess supplies the raw detections.
 * The override keeps only detections whose class is a key of _labelInfos, maps each confidence
 * through _confidenceInfo and derives a priority from box area or confidence. When nothing
 * survives, one image-wide default result is returned instead, so the result array is never empty.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxLesionDetectBreastBIRads : InferNetOnnxObjectDetectorYOLOBasic
    {

        #region 私有成员声明
        //标签类型,类别ID到优先级的映射
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _confidenceInfo;

        #endregion

        #region 基本信息
        /// <summary>
        /// 哈希码:vNetwork-TrainParams-Target-Input
        /// </summary>
        public override string HashCode { get { return "d2fc8ba930dc20c9c9755922ccca071c"; } }
        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName { get { return "OutputHead-Breast-BIRads-ObjectDetection-Onnx.emd"; } }
        #endregion

        #region 保护函数
        /// <summary>
        /// Each raw detection becomes a new DetectedLesion carrying the label's scan part, organ,
        /// lesion type and priority bounds; class IDs not in _labelInfos are dropped without
        /// notice.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            IDetectedObject[] rawDetectRet = base.PostProcess(image);
            List<IDetectedObject> detectedObjs = new List<IDetectedObject>();
            foreach (var detect in rawDetectRet)
            {
                int clsLabel = detect.Label;
                //0、映射得到优化后的置信度
                float mappedConfidence = _confidenceInfo.CalculateMappedConfidence(detect.Confidence);

                //计算优先级
                Rect box = detect.BoundingBox;
                // Box priority grows with the square root of the box's share of the whole source
                // image, not of the 320x320 model input. Example: a 96x80 box (7680 px) on a
                // 640x480 image (307200 px) gives 7680/307200 = 0.025, and sqrt gives about 0.158.
                // The 1f factor keeps the division in floating point.
                float areaRatio = (float)Math.Sqrt(detect.BoundingBox.Area * 1f / (image.Image.Width * image.Image.Height));
                // Any class ID outside the keys 1 to 7 is skipped here; if every detection is
                // skipped, the default result below takes their place.
                if (_labelInfos.ContainsKey(clsLabel))
                {
                    LabelInfo labelInfo = _labelInfos[clsLabel];
                    IDetectedObject newDetect;
                    // Every entry in _labelInfos is a RoiLabel, so with this table only this
                    // branch runs: it keeps the detected box and weights priority by areaRatio.
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel)
                    {
                        newDetect = new DetectedLesion(
                            labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                            mappedConfidence, labelInfo.PriorityWeight * areaRatio,
                            labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, box);
                    }
                    else
                    {
                        // A non-ROI label would cover image.ROI instead of the box and weight
                        // priority by the mapped confidence rather than by area.
                        newDetect = new DetectedLesion(
                            labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                            mappedConfidence, labelInfo.PriorityWeight * mappedConfidence,
                            labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                    }
                    detectedObjs.Add(newDetect);
                }
            }
            // The fallback uses the image's own Confidence, passed through the same
            // _confidenceInfo mapping, and spans image.ROI instead of any box.
            if (detectedObjs.Count <= 0)
            {
                // 缺省时设置为全局分类
                LabelInfo labelInfo = _defaultLabelInfo;
                float mappedConfidence = _confidenceInfo.CalculateMappedConfidence(image.Confidence);
                IDetectedObject newDetect = new DetectedLesion(
                    labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                    mappedConfidence, labelInfo.PriorityWeight * mappedConfidence,
                    labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                detectedObjs.Add(newDetect);
            }
            return detectedObjs.ToArray();
        }
        #endregion

        #region 公共方法
        /// <summary>
        /// 克隆模型
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxLesionDetectBreastBIRads();
            }
            // A loaded model is cloned from the retained bytes and session options through the
            // second constructor.
            return new InferNetOnnxLesionDetectBreastBIRads(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public InferNetOnnxLesionDetectBreastBIRads()
        {
            ModelParamsAssign();
            // ModelParamsAssign runs first so shapes and thresholds are set before the
            // intermediate variables are built from them.
            this.ConstructIntermediateVariables();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="trainedModel">已经训练好的的模型,即.emd文件</param>
        /// <param name="sessionOption">已指定的全局参数</param>
        public InferNetOnnxLesionDetectBreastBIRads(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            this.ConstructIntermediateVariables();
            this.ConstructClonedModelRelatedVariables(trainedModel, sessionOption);

        }
        #endregion
        #region 私有函数
        //模型的参数设置
        private void ModelParamsAssign()
        {
            //神经网络输入相关参数
            _inputVariableName = "images";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            // Input is a 320x320 three-channel image in NCHW order, with channel order left as is.
            _modelInputH = 320;
            _modelInputW = 320;
            _modelInputC = 3;

            //神经网络输出相关参数
            _outputVariableName = "output";
            _outputAxisOrder = EnumAxisOrder.NCHW;
            // _modelOutputC and _allBoxesNums are both 6300; they describe the same box count and
            // should be changed together.
            _modelOutputC = 6300;
            _modelOutputH = 12;
            _modelOutputW = 0;


            //输出后处理相关参数
            _resizeMode = EnumResizeMode.AffineMapping;
            _meanValueType = EnumMeanValueType.Zero;
            _scaleType = EnumScaleValueType.Single;
            _scaleR = 255f;
            _scaleG = 255f;
            _scaleB = 255f;
            _normType = EnumNormalizationType.None;
            _reverseInputChannels = false;
            _resultDataLength = 6;
            _allBoxesNums = 6300;
            // _classesNums is 7, matching the seven label IDs 1 to 7 in _labelInfos.
            _classesNums = 7;
            _maxDet = 5;
            _boxConfThres = 0.65f;
            _clsConfThres = 0.45f;
            _postProcessTopK = 160;
            // IoU and IoS overlap filtering are both on, within one class and across different
            // classes, all with a threshold of 0.3.
            _enableIouFilt = true;
            _enableIosFilt = true;
            _iouFltth = 0.3f;
            _iosFltth = 0.3f;
            _enableUnion = false;
            _enableIouFiltDiffCls = true;
            _enableIosFiltDiffCls = true;
            _iouFltthDiffCls = 0.3f;
            _iosFltthDiffCls = 0.3f;
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                { 1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 1, 1, 0.21f, 0.105f, 0.799f) },
                { 2, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 2, 2, 0.43f, 0.8f, 2.499f )},
                { 3, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 3, 3, 0.87f, 2.5f, 5.499f)  },
                { 4, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 4, 4, 1.75f, 5.5f, 10.999f)  },
                { 5, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 5, 5, 3.51f, 11.0f, 21.999f) },
                { 6, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 6, 6, 7.03f, 22.0f, 43.999f) },
                { 7, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 7, 7, 14.07f, 44.0f, 86.999f) }

            };

            _defaultLabelInfo = new LabelInfo(EnumLabelType.DefaultLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Breast, EnumOrgans.Breast, 0, 0, 0.1f, 0.05f, 0.1f);

            // This single mapping serves both the per-detection confidences and the fallback's
            // image confidence.
            _confidenceInfo = new ConfidenceInfo(0.45f, 1f, 0.5f, 0.95f);
        }
        #endregion

    }
}
