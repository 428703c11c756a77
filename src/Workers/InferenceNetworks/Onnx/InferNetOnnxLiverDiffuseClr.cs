/*
 * Classifies a liver image into one of five classes with an ONNX Runtime session, using a
 * four-channel input. Each image is molded twice, once as a three-channel crop by the contours'
 * bounding box and once as a one-channel crop masked by the contours. The two are joined into one
 * 224×224×4 float buffer divided by 255. The input and output tensors are bound once to
 * _inputDataBuffer and _detectedResultData, so PostProcess reads the scores straight from that
 * array. The highest score picks a label, and a single lesion is returned for the input's ROI and
 * contours.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.Common.Tools;
using AI.DiagSystem.Workers.TaskResults;
using Microsoft.ML.OnnxRuntime;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxLiverDiffuseClr : InferNetOnnxClassifierBasic
    {
        public override string HashCode => "737ec50f62dad40a691a08c2912bb57d";

        public override string NetworkName => "Liver-DiffuseClr.emd";

        #region 有中间缓存变量的超参数

        /// <summary>
        /// Produces the three-channel part of the input. Its ROI is the contours' bounding box,
        /// with no mask applied.
        /// </summary>
        private MoldedImage _moldedImageRGB;
        /// <summary>
        /// Produces the fourth, single-channel part of the input. Pixels outside the contours are
        /// set to zero.
        /// </summary>
        private MoldedImage _moldedImageGray;

        #endregion

        #region 无中间缓存变量的超参数

        #region 手动加载的超参数

        /// <summary>
        /// Sized H×W×C = 224×224×4 = 200704 floats in ConstructIntermediateVariables. PreProcess
        /// fills it in place because the input tensor is bound to this array.
        /// </summary>
        protected float[] _inputDataBuffer;
        private bool _useExtraBoundBoxAsRoiRGB; //Use the external rectangle of input contours as the ROI or not.
        private int _roiExpandSizeRGB; //Roi expand size.

        private bool
            _useContoursAsMaskRGB; //Use contours as mask.If true,the region out of the input contours' area will be set as 0s.

        private int _contourMaskKernelSizeRGB;

        private bool _useExtraBoundBoxAsRoiGray; //Use the external rectangle of input contours as the ROI or not.
        private int _roiExpandSizeGray; //Roi expand size.

        private bool
            _useContoursAsMaskGray; //Use contours as mask.If true,the region out of the input contours' area will be set as 0s.

        private int _contourMaskKernelSizeGray;

        #region 输出解析相关

        /// <summary>
        /// Maps classes 1–4 to diffuse liver labels. Class 0 and any unmapped index fall back to
        /// _defaultLabelInfo.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _confidenceInfo;

        #endregion

        #endregion

        #endregion

        #region Load & Clone

        /// <summary>
        /// Accepts CPU only. Under _modelLocker it replaces any previous session and buffer values,
        /// builds a session from the bytes, and checks the input/output names and shapes with
        /// CheckOnnxModel. It then rebinds the tensors and stores a copy of the bytes for Clone.
        /// </summary>
        public override void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device),
                    "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" +
                    device.ToString() + ".");
            }
            // The configured thread count is applied to both inter-op and intra-op threading.
            int numThreads = Convert.ToInt32(core.GetConfig(EnumInferCoreConfigKey.NumThreads, device));
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions();
            _sessionOption.InterOpNumThreads = numThreads;
            _sessionOption.IntraOpNumThreads = numThreads;
            lock (_modelLocker)
            {
                if (_modelLoaded)
                {
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }
                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);
                var inputsShape = new List<int[]> { _inputVariableShape };
                var outputsShape = new List<int[]> { _outputVariableShape };
                _inputTensorNames = new[] { _inputVariableName };
                _outputTensorNames = new[] { _outputVariableName };

                // check the model is following the configuration.
                InferenceNetworkUtils.CheckOnnxModel(
                    _inferSession,
                    _inputTensorNames, _outputTensorNames,
                    inputsShape, outputsShape
                );
            }
            // The getting inference result is a process of reference copy,so we should keep the reference of detectedResultData in memory
            int detectedResultDataLen = 1;
            // The output buffer length is the product of the output shape. Here {1, 5} gives 5
            // floats.
            foreach (int len in _outputVariableShape)
            {
                detectedResultDataLen = detectedResultDataLen * len;
            }
            _detectedResultData = new float[detectedResultDataLen];
            // The tensors are built over _inputDataBuffer and _detectedResultData, so those arrays
            // must not be reallocated after this point.
            var inputTensors = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_inputDataBuffer
                , _inputVariableShape, false);
            var outputTensors = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_detectedResultData,
                _outputVariableShape, false);
            _inputValue =
                FixedBufferOnnxValue.CreateFromTensor<float>(inputTensors);
            _outputValue =
                FixedBufferOnnxValue.CreateFromTensor<float>(outputTensors);
            _inputValues = new[] { _inputValue };
            _outputValues = new[] { _outputValue };
            //clone the trainedModel
            _trainedModel = new byte[trainedNetwork.Length];
            // The stored copy lets Clone build an independent session without the caller's array.
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
            _modelLoaded = true;
        }

        /// <summary>
        /// An unloaded instance yields a fresh unloaded one. Otherwise a new instance is built from
        /// the stored model bytes and session options, which creates a session of its own.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxLiverDiffuseClr();
            }
            return new InferNetOnnxLiverDiffuseClr(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// The order matters: ModelParamsAssign sets the sizes that ConstructIntermediateVariables
        /// uses to allocate buffers and shapes.
        /// </summary>
        public InferNetOnnxLiverDiffuseClr()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// The buffers and shapes must exist before ConstructClonedModelRelatedVariables binds
        /// tensors to them.
        /// </summary>
        public InferNetOnnxLiverDiffuseClr(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        #endregion

        #region 主要供内部调用的方法

        /// <summary>
        /// Assign the default values of model parameters for Construct function.
        /// </summary>
        private void ModelParamsAssign()
        {
            _inputVariableName = "input.1";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            _modelInputH = 224;
            _modelInputW = 224;
            // Four channels: three from _moldedImageRGB plus one from _moldedImageGray.
            _modelInputC = 4;
            _outputVariableName = "564";
            _outputAxisOrder = EnumAxisOrder.NCHW;
            _modelOutputC = 5;
            // Zero output height and width are left out of the output shape, which reduces it to
            // {1, 5}.
            _modelOutputH = 0;
            _modelOutputW = 0;
            _resizeMode = EnumResizeMode.Crop;
            _meanValueType = EnumMeanValueType.ModelPremeanRGB;
            _scaleType = EnumScaleValueType.DefaultScaleRGB;
            _normType = EnumNormalizationType.DefaultNormalization;
            _reverseInputChannels = true;
            _useExtraBoundBoxAsRoiRGB = true;
            _roiExpandSizeRGB = 0;
            _useContoursAsMaskRGB = false;
            _contourMaskKernelSizeRGB = 0;
            _useExtraBoundBoxAsRoiGray = true; //Use the external rectangle of input contours as the ROI or not.
            _roiExpandSizeGray = 0; //Roi expand size.
            _useContoursAsMaskGray = true; //Use contours as mask.If true,the region out of the input contours' area will be set as 0s.
            _contourMaskKernelSizeGray = 0;
            _labelInfos = new Dictionary<int, LabelInfo>
            {
                {
                    1, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen,
                    EnumOrgans.Liver, 5, 1, 0.21f, 0.105f, 0.799f)
                },
                {
                    2, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen,
                    EnumOrgans.Liver, 6, 1, 0.21f, 0.105f, 0.799f)
                },
                {
                    3, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen,
                    EnumOrgans.Liver, 7, 1, 0.21f, 0.105f, 0.799f)
                },
                {
                    4, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen,
                    EnumOrgans.Liver, 8, 1, 0.21f, 0.105f, 0.799f)
                }
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel,
                EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Liver, 0, 0, 0.1f, 0.05f, 0.1f);
            _confidenceInfo = new ConfidenceInfo(0.5f, 1.0f, 0.5f, 0.9f);
        }

        /// <summary>
        /// The method for construct intermediate variables in Construct function.
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            // Both molded images share size, resize, mean, scale and channel-order settings. They
            // differ only in channel count and ROI/mask options.
            _moldedImageRGB = new MoldedImage(
                _modelInputH, _modelInputW, 3,
                _resizeMode, _meanValueType, _meanR, _meanG, _meanB,
                _scaleType, _scaleR, _scaleG, _scaleB,
                _normType, _reverseInputChannels, _inputAxisOrder,
                _useExtraBoundBoxAsRoiRGB, _roiExpandSizeRGB, _useContoursAsMaskRGB, _contourMaskKernelSizeRGB
            );
            _moldedImageGray = new MoldedImage(
                 _modelInputH, _modelInputW, 1,
                _resizeMode, _meanValueType, _meanR, _meanG, _meanB,
                _scaleType, _scaleR, _scaleG, _scaleB,
                _normType, _reverseInputChannels, _inputAxisOrder,
                _useExtraBoundBoxAsRoiGray, _roiExpandSizeGray, _useContoursAsMaskGray, _contourMaskKernelSizeGray
            );

            _inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];
            // NCHW gives {1, 4, 224, 224}; otherwise the shape is {1, 224, 224, 4}.
            if (_inputAxisOrder == EnumAxisOrder.NCHW)
            {
                _inputVariableShape = new[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }
            var outShape = new List<int>();
            outShape.Add(1);
            // The output axes follow the output axis order, and any dimension set to 0 is skipped.
            if (_outputAxisOrder == EnumAxisOrder.NCHW)
            {
                if (_modelOutputC != 0)
                {
                    outShape.Add(_modelOutputC);
                }
                if (_modelOutputH != 0)
                {
                    outShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outShape.Add(_modelOutputW);
                }
            }
            else
            {
                if (_modelOutputH != 0)
                {
                    outShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outShape.Add(_modelOutputW);
                }
                if (_modelOutputC != 0)
                {
                    outShape.Add(_modelOutputC);
                }
            }
            _outputVariableShape = outShape.ToArray();

        }

        /// <summary>
        /// The method for construct model related variables in Construct function or in Clone method.
        /// </summary>
        /// <param name="trainedModel"></param>
        /// <param name="sessionOption"></param>
        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {

            // Copies the thread counts into a new SessionOptions that this instance owns. The
            // session itself is created under _modelLocker from the given options.
            _sessionOption = new SessionOptions();
            _sessionOption.InterOpNumThreads = sessionOption.InterOpNumThreads;
            _sessionOption.IntraOpNumThreads = sessionOption.IntraOpNumThreads;
            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, sessionOption);
            }
            _inputTensorNames = new[] { _inputVariableName };
            _outputTensorNames = new[] { _outputVariableName };
            // The getting inference result is a process of reference copy,so we should keep the reference of detectedResultData in memory
            int detectedResultDataLen = 1;
            foreach (int len in _outputVariableShape)
            {
                detectedResultDataLen = detectedResultDataLen * len;
            }
            _detectedResultData = new float[detectedResultDataLen];
            var inputTensors = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_inputDataBuffer
                , _inputVariableShape, false);
            var outputTensors = new Microsoft.ML.OnnxRuntime.Tensors.DenseTensor<float>(_detectedResultData,
                _outputVariableShape, false);
            _inputValue =
                FixedBufferOnnxValue.CreateFromTensor<float>(inputTensors);
            _outputValue =
                FixedBufferOnnxValue.CreateFromTensor<float>(outputTensors);
            _inputValues = new[] { _inputValue };
            _outputValues = new[] { _outputValue };
            //clone the trainedModel
            _trainedModel = new byte[trainedModel.Length];
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
            _modelLoaded = true;
        }


        #endregion

        #region Infer

        /// <summary>
        /// Throws if not loaded. Molds both images, then packs them into _inputDataBuffer scaled to
        /// 0–1 by dividing by 255.
        /// </summary>
        public override void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException(nameof(_inferSession),
                    "The model should be successfully loaded before use.");
            }
            _moldedImageRGB.Process(image);
            _moldedImageGray.Process(image);
            int oneImageLen = _modelInputH * _modelInputW;
            if (_inputAxisOrder == EnumAxisOrder.NHWC)
            {
                // NHWC interleaves per pixel: RGB values at i*3..i*3+2 go to i*4..i*4+2, and the
                // gray value goes to i*4+3.
                for (int i = 0; i < oneImageLen; ++i)
                {
                    _inputDataBuffer[i * 4] = _moldedImageRGB.DataBuffer[i * 3] / 255.0f;
                    _inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1] / 255.0f;
                    _inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2] / 255.0f;
                    _inputDataBuffer[i * 4 + 3] = _moldedImageGray.DataBuffer[i] / 255.0f;
                }
            }
            else
            {
                // Buffer.BlockCopy counts bytes, 4 per element. Example: the RGB buffer holds
                // 3×224×224 = 150528 values, so the gray plane starts at byte 602112, right after
                // the three RGB planes.
                int sizeOf = 4;
                Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length * sizeOf);
                Buffer.BlockCopy(_moldedImageGray.DataBuffer, 0, _inputDataBuffer, _moldedImageRGB.DataBuffer.Length * sizeOf, _moldedImageGray.DataBuffer.Length * sizeOf);
                for (int i = 0; i < _inputDataBuffer.Length; ++i)
                {
                    _inputDataBuffer[i] = _inputDataBuffer[i]/255.0f;
                }
            }

        }

        /// <summary>
        /// Takes the highest score; Array.IndexOf returns its first occurrence on ties. A non-zero
        /// winner under 0.5 is replaced by class 0 and its score. Example: scores {0.2, 0.3, 0.1,
        /// 0.25, 0.15} give class 1 at 0.3, which becomes class 0 at 0.2 and so the default label.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            float maxOut = _detectedResultData.Max();
            int detectedLabel = Array.IndexOf(_detectedResultData, maxOut);
            float confidenceThreshold = 0.5f;
            if (maxOut < confidenceThreshold && detectedLabel != 0)
            {
                detectedLabel = 0;
                maxOut = _detectedResultData[detectedLabel];
            }

            LabelInfo labelInfo;
            // Class 0 has no entry in the map, so it always resolves to the default label.
            if (_labelInfos.ContainsKey(detectedLabel))
            {
                labelInfo = _labelInfos[detectedLabel];
            }
            else
            {
                labelInfo = _defaultLabelInfo;
            }
            // The raw score is mapped through _confidenceInfo, and the priority is PriorityWeight
            // times the mapped confidence.
            var confidence = _confidenceInfo.CalculateMappedConfidence(maxOut);
            DetectedLesion detectedLesion = new DetectedLesion(labelInfo.ScanPart,
                labelInfo.Organ,
                labelInfo.LesionType,
                labelInfo.Label,
                confidence,
                labelInfo.PriorityWeight * confidence,
                labelInfo.PriorityLevelMin,
                labelInfo.PriorityLevelMax,
                image.ROI,
                image.Contours
            );
            // Always returns exactly one lesion, carrying the input's ROI and contours.
            return new IDetectedObject[] { detectedLesion };
        }

        #endregion

    }
}
