/*
 * Classifies a thyroid image into two classes and returns one result: the diffuse-lesion label for
 * class 1, or the default no-abnormality label otherwise. Construction assigns the fixed model
 * settings and builds the intermediate variables through the base class. After inference,
 * PostProcess reads the base class's output array and maps the winning probability through a
 * confidence mapping before building the lesion.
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
    public class InferNetOnnxThyroidDiffuseClr : InferNetOnnxClassifierBasic
    {
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _confidenceInfo;
        public override string HashCode => "22bb701a81f314788c075fe4cc7b477c";

        public override string NetworkName => "Thyroid-DiffuseClr.emd";

        /// <summary>
        /// Always returns exactly one lesion, carrying the input image's ROI and contours.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {

            // Arg-max over the two outputs; on a tie, Array.IndexOf picks the lower index.
            float maxProb = _detectedResultData.Max();
            int labelIndex = Array.IndexOf(_detectedResultData, maxProb);
            float threshold = 0.8f;
            // A non-zero class wins only with a probability of at least 0.8; for example, outputs
            // [0.3, 0.7] fall back to class 0 and report 0.3.
            if (maxProb < threshold && labelIndex != 0)//非正常类别的最大概率低于阈值时，判为正常
            {
                labelIndex = 0;
                maxProb = _detectedResultData[labelIndex];
            }

            LabelInfo labelInfo;
            // Class 0 has no table entry, so it maps to the default label.
            if (_labelInfos.ContainsKey(labelIndex))
            {
                labelInfo = _labelInfos[labelIndex];///得到诊断内容
            }
            else
            {
                labelInfo = _defaultLabelInfo;
            }
            // The priority weight is multiplied by the mapped confidence, not by the raw
            // probability.
            var confidence = _confidenceInfo.CalculateMappedConfidence(maxProb);
            var result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);
            return new IDetectedObject[] { result };
        }

        /// <summary>
        /// An unloaded instance yields a fresh unloaded one; a loaded one yields an instance built
        /// from the stored model bytes and session options.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!this._modelLoaded)
            {
                return new InferNetOnnxThyroidDiffuseClr();
            }

            return new InferNetOnnxThyroidDiffuseClr(_trainedModel, _sessionOption);
        }
        #region 构造函数

        public InferNetOnnxThyroidDiffuseClr() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        public InferNetOnnxThyroidDiffuseClr(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        #endregion

        #region 模型参数赋值

        /// <summary>
        /// 224 × 224 RGB input, each channel divided by 255 into [0, 1], with the extra bounding
        /// box used as ROI; the output is two class scores with zero height and width.
        /// </summary>
        private void ModelParamsAssign()
        {
            //模型输入参数
            _inputVariableName = "input.1";//默认输入变量名称
            _inputAxisOrder = EnumAxisOrder.CHW;//输入数据维度顺序
            _modelInputH = 224;//模型输入高度
            _modelInputW = 224;//模型输入宽度
            _modelInputC = 3;//模型输入通道：图像的预处理均是针对RGB三通道的

            //模型输出参数
            _outputVariableName = "543";//默认输出变量名称
            _outputAxisOrder = EnumAxisOrder.CHW;//输出数据的维度顺序
            _modelOutputC = 2;//甲状腺多分类——弥漫结节分类，2类：正常、结节             
            _modelOutputH = 0;//模型输出高度
            _modelOutputW = 0;//模型输出宽度



            //模型图像处理参数： 以下参数主要供图像预处理类MoldedImage使用
            _resizeMode = EnumResizeMode.PartialResize;// 图像拉伸方式
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.MapTo01;
            _scaleR = 255;
            _scaleG = 255;
            _scaleB = 255;
            _normType = EnumNormalizationType.None;
            _reverseInputChannels = true;//输入图像是否翻转        

            //ROI处理参数
            _useExtraBoundBoxAsRoi = true;
            _roiExpandSize = 0;
            _useContoursAsMask = false;
            _contourMaskKernelSize = 0;

            //输出标签解释
            _labelInfos = new Dictionary<int, LabelInfo>()//弥漫结节分类
            {
                {1, new  LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Thyroid, EnumOrgans.Thyroid,7, 1, 0.21f, 0.105f, 0.799f) },//弥漫病灶——弥漫结节分类为1
            };

            //没检测出病灶时的默认标签
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck, EnumOrgans.Thyroid, 0, 0, 0.1f, 0.05f, 0.1f);

            //置信度映射参数
            _confidenceInfo = new ConfidenceInfo(0, 1, 0.5f, 0.95f);
        }

        #endregion
    }
}
