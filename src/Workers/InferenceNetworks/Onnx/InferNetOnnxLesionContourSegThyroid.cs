/*
 * Configures an ONNX semantic segmentation network for thyroid lesion contours by setting the
 * protected fields of InferNetOnnxSemanticSegBasic: tensor names and shapes, input preprocessing
 * options, one lesion label and its area-selection rule. Every constructor runs ModelParamsAssign
 * before ConstructIntermediateVariables, because the latter reads _labelInfos to build the
 * label-to-priority map. Clone either returns a bare instance or rebuilds one from the stored
 * model bytes and session options.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using Microsoft.ML.OnnxRuntime;
using System;
using System.Collections.Generic;
using System.Linq;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// 基于onnx的甲状腺轮廓分割模型
    /// </summary>
    public class InferNetOnnxLesionContourSegThyroid : InferNetOnnxSemanticSegBasic
    {
        #region 私有成员声明
        //标签类型,类别ID到优先级的映射
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private Dictionary<int, int> _labelPriorityLevel;
        #endregion

        #region 基本信息
        /// <summary>
        /// 哈希码
        /// </summary>
        public override string HashCode { get { return "78bf7630bc710e1016b87b3c8c25b5fe"; } }
        /// <summary>
        /// 网络名称
        /// </summary>
        public override string NetworkName { get { return "Thyroid-LesionContourSeg.emd"; } }
        #endregion

        #region 公共方法
        /// <summary>
        /// 克隆模型
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            // Without a loaded model there are no stored bytes to rebuild from, so the clone
            // carries only the parameters set in its constructor.
            if (!_modelLoaded)
            {
                return new InferNetOnnxLesionContourSegThyroid();
            }

            // A loaded model is cloned by passing the same _trainedModel bytes and _sessionOption
            // to the second constructor, which hands them to ConstructClonedModelRelatedVariables.
            return new InferNetOnnxLesionContourSegThyroid(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        public InferNetOnnxLesionContourSegThyroid()
        {
            // Order matters here: _labelInfos must already exist when
            // ConstructIntermediateVariables iterates it, or the loop would dereference null.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="trainedModel">已经训练好的的模型,即.emd文件</param>
        /// <param name="sessionOption">已指定的全局参数</param>
        public InferNetOnnxLesionContourSegThyroid(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Runs only after parameters and intermediate variables are in place, so the
            // cloned-model setup sees the finished configuration.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }
        #endregion

        #region 私有方法
        //模型的参数设置
        private void ModelParamsAssign()
        {
            //神经网络输入
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            // Input is one 3-channel 256x256 image in NCHW order, fed to the tensor named by
            // _inputVariableName.
            _modelInputH = 256;
            _modelInputW = 256;
            _modelInputC = 3;

            //神经网络输出
            _outputVariableName = "634";
            _outputAxisOrder = EnumAxisOrder.NCHW;
            // Output is two channels over the same 256x256 grid as the input, read from the tensor
            // named by _outputVariableName.
            _modelOutputC = 2;
            _modelOutputH = 256;
            _modelOutputW = 256;

            //输出后处理相关参数
            _resizeMode = EnumResizeMode.AffineMapping;
            _meanValueType = EnumMeanValueType.Zero;
            _scaleType = EnumScaleValueType.Single;
            _scaleR = 255;
            _scaleG = 255;
            _scaleB = 255;
            _normType = EnumNormalizationType.None;
            _reverseInputChannels = true;
            _useExtraBoundBoxAsRoi = false;
            _roiExpandSize = 15;

            _useContoursAsMask = false;
            _contourMaskKernelSize = 0;
            //标签信息
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                { 1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Neck, EnumOrgans.Thyroid, 1, 1, 0.21f, 0.105f, 0.799f)}
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck, EnumOrgans.Thyroid, 0, 0, 0.1f, 0.05f, 0.1f);

            //病灶选取参数
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                { 1, new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>()
                    {
                        new LesionAreaSelectInfo(EnumLesionAreaThresholdType.Percentage, 0.005f, 1)
                    }, 1)
                }
            };

        }
        /// <summary>
        /// Extends the base setup with _labelPriorityLevel, mapping each label ID in _labelInfos to
        /// that label's PriorityLevel; with the current table it holds a single entry, keyed 1.
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            base.ConstructIntermediateVariables();
            // The map is recreated on every call, so running this again never hits a duplicate key
            // in Add.
            _labelPriorityLevel = new Dictionary<int, int>();
            foreach (int labelID in _labelInfos.Keys)
            {
                int priLevel = _labelInfos[labelID].PriorityLevel;
                _labelPriorityLevel.Add(labelID, priLevel);
            }
        }
        #endregion
    }
}
