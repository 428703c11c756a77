/*
 * Detects focal thyroid nodules with a YOLO-style network and reports each one as a lesion with
 * one of six class labels. PostProcess takes the base detector's boxes, removes those far from the
 * image contour and those overlapping the extra contour, maps each remaining box's confidence and
 * builds a DetectedLesion. If no box remains, it returns one default result. Construction assigns
 * fixed model and filtering settings before building the intermediate variables, and Clone
 * rebuilds an instance from the stored model bytes.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxThyroidTIRadsFocalObd : InferNetOnnxObjectDetectorYOLOBasic
    {
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _confidenceInfo;
        public override string HashCode => "d316de31bff3d9b53332712cf9b8a54a";

        public override string NetworkName => "Thyroid-TIRads-FocalObd.emd";

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // The filters run in sequence, each on the previous step's output: first by distance
            // from the image contour, then by overlap with the extra contour.
            var detectedObjectsPre = new List<IDetectedObject>(base.PostProcess(image));

            //去除远离contour部分的检测结果
            var preResult = InferenceNetworkUtils.PostProcessRemoveObjectsFarawayFromContour(image, detectedObjectsPre, _imageMetas, 0.3f, 0.3f, 0.4f);

            //去除和extraBoundBox重叠度大的张冠李戴的病灶目标
            var detectedObjectsValid = InferenceNetworkUtils.PostProcessRemoveObjectsOverlappedWithExtraContour(image, preResult, _imageMetas, false, 0.5f);
            List<IDetectedObject> resList = new List<IDetectedObject>();
            foreach (var detectedObject in detectedObjectsValid)
            {
                var labelClass = detectedObject.Label;
                // Confidence passes through the mapping built from (0.6, 1, 0.6, 0.95); the
                // default result's confidence goes through the same mapping.
                var confidence = _confidenceInfo.CalculateMappedConfidence(detectedObject.Confidence);
                var bbox = detectedObject.BoundingBox;
                // For example, a 32 × 32 box in a 320 × 320 image gives sqrt(1024 / 102400) = 0.1.
                float sizeFactor = (float)Math.Sqrt(detectedObject.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));
                // Labels outside 1–6 are dropped; all six table entries are ROI labels, so every
                // kept result carries its box and a size-scaled priority, without contours.
                if (_labelInfos.ContainsKey(labelClass))
                {
                    var labelInfo = _labelInfos[labelClass];
                    IDetectedObject result;
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel)
                    {
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                         confidence, labelInfo.PriorityWeight * sizeFactor, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox);
                    }
                    else
                    {
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                         confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                    }
                    resList.Add(result);
                }
            }

            // The default result uses the DefaultLabel type and the mapped image confidence, so
            // the array always has at least one entry.
            if (resList.Count <= 0)
            {
                var labelInfo = _defaultLabelInfo;
                float defaultConf = _confidenceInfo.CalculateMappedConfidence(image.Confidence);
                IDetectedObject resDefault = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                     defaultConf, labelInfo.PriorityWeight * defaultConf, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                resList.Add(resDefault);
            }
            return resList.ToArray();
        }

        /// <summary>
        /// An unloaded instance yields a fresh unloaded one; a loaded one gets a new session from
        /// the stored model bytes and session options.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!this._modelLoaded)
            {
                return new InferNetOnnxThyroidTIRadsFocalObd();
            }

            return new InferNetOnnxThyroidTIRadsFocalObd(_trainedModel, _sessionOption);
        }

        #region 构造函数

        public InferNetOnnxThyroidTIRadsFocalObd() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        public InferNetOnnxThyroidTIRadsFocalObd(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        #endregion

        #region 模型参数赋值

        /// <summary>
        /// Input "images" is 320 × 320 RGB divided by 255 into [0, 1], with channels not reversed.
        /// The output is 6300 candidates of 11 values each, which the inline comment describes as
        /// four box values, an object confidence and six class scores.
        /// </summary>
        private void ModelParamsAssign()
        {
            //模型输入参数
            _inputVariableName = "images";//默认输入变量名称
            _inputAxisOrder = EnumAxisOrder.CHW;//输入数据维度顺序
            _modelInputH = 320;//模型输入高度
            _modelInputW = 320;//模型输入宽度
            _modelInputC = 3;//模型输入通道：图像的预处理均是针对RGB三通道的

            //模型输出参数
            _outputVariableName = "output";//默认输出变量名称
            _outputAxisOrder = EnumAxisOrder.CHW;//输出数据的维度顺序
            _modelOutputC = 6300;//  输出结果的数量
            _modelOutputH = 11;//模型输出高度   预测框坐标x,y,w,h,cond(object confidence), class=6
            _modelOutputW = 0;//模型输出宽度



            //模型图像处理参数： 以下参数主要供图像预处理类MoldedImage使用
            _resizeMode = EnumResizeMode.PartialResize;// 图像拉伸方式
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.MapTo01;
            _scaleR = 255;
            _scaleG = 255;
            _scaleB = 255;
            _normType = EnumNormalizationType.None;
            _reverseInputChannels = false;//输入图像是否翻转      

            //后处理使用的模型输出解释参数
            _resultDataLength = 6;//四个位置信息+置信度+类别

            // The extra bounding box serves as the ROI for molding the input.
            _useExtraBoundBoxAsRoi = true;










            //YOLO结果后处理参数
            _allBoxesNums = 6300;//    结果的数量
            _classesNums = 6;//类别数
            // At most five detections are output; box and class confidence thresholds are both
            // 0.6, and the top-K limit is 640.
            _maxDet = 5;//最大允许检测输出数量     
            _boxConfThres = 0.6F;//检测框的置信度阈值  
            _clsConfThres = 0.6f;//类别的置信度阈值
            _postProcessTopK = 640;//前处理是，最大允许参与输出的数量
            //相邻框过滤
            _enableIouFilt = true;//是否启动iou膨胀相邻框过滤＋过滤
            _enableIosFilt = true;//是否启动重叠区域占比过滤＋过滤
            _iouFltth = 0.3f;//iou膨胀相邻框过滤＋iou膨胀过滤的处理阈值
            _iosFltth = 0.3f;//重叠区域占比过滤的处理阈值
            _enableUnion = false;//是否启动多类框融合
            //相邻不同类框过滤
            _enableIouFiltDiffCls = true;//是否启动iou膨胀相邻不同类框过
            _enableIosFiltDiffCls = true;//是否启动重叠区域占比过滤＋不同类间过滤
            _iouFltthDiffCls = 0.3f;//iou膨胀相邻不同类框过滤 的处理阈值
            // Overlap filtering between different classes uses 0.9 for the overlap-ratio
            // threshold, against 0.3 within a class; both use an IoU threshold of 0.3.
            _iosFltthDiffCls = 0.9f;// 重叠区域占比不同类间过滤的处理阈值

            // Keys 1 to 6 each describe a focal thyroid lesion in the neck scan part, differing
            // only in their numeric parameters.
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                //结节
                 { 1, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 1, 1, 0.21f, 0.105f, 0.799f) },
                 { 2, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 2, 2, 0.43f, 0.8f, 2.499f) },
                 { 3, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 3, 3, 0.87f, 2.5f, 5.499f) },
                 { 4, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 4, 4, 1.75f, 5.5f,10.999f) },
                 { 5, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 5, 5, 3.51f, 11, 21.999f)},
                 { 6, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 6, 6, 7.03f, 22, 43.999f)},
            };
            //没检测出病灶时的默认标签
            _defaultLabelInfo = new LabelInfo(EnumLabelType.DefaultLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck, EnumOrgans.Thyroid, 0, 0, 0.1f, 0.05f, 0.1f);
            //置信度映射参数
            _confidenceInfo = new ConfidenceInfo(0.6f, 1f, 0.6f, 0.95f);

        }

        #endregion
    }
}
