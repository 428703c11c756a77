/*
 * Runs a two-class ONNX segmentation model on breast images, on the CPU only. LoadNetwork, or the
 * cloning constructor, creates the session and binds fixed input and output buffers. PreProcess
 * molds the image into _inputDataBuffer, and inference fills _detectedResultData in place.
 * PostProcess then lets the base class turn the mask into objects, keeps those with label 1 as
 * focal lesions whose priority scales with their size, and returns a single default "no obvious
 * abnormality" result when none survive. PostProcess depends on the metas from the preceding
 * PreProcess of the same image.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxBreastCalcificationDescription : InferNetOnnxSemanticSegBasic
    {
        private MoldedImage _moldedImageRGB;
        /// <summary>
        /// Holds H*W*C floats, here 256*256*3 = 196608. The array is wrapped by the bound input
        /// tensor, so PreProcess must write into this same array and must never replace it.
        /// </summary>
        protected float[] _inputDataBuffer;
        private bool _useExtraBoundBoxAsRoiRGB;
        private int _roiExpandSizeRGB;
        private bool _useContoursAsMaskRGB;
        private int _contourMaskKernelSizeRGB;
        private bool _useExtraBoundBoxAsRoiGray;
        private int _roiExpandSizeGray;
        private bool _useContoursAsMaskGray;
        private int _contourMaskKernelSizeGray;
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private Dictionary<int, int> _labelPriorityLevel;
        /// <summary>
        /// Set by PreProcess and copied into the base _imageMetas at the start of PostProcess, so
        /// both calls must be made for the same image and in that order.
        /// </summary>
        protected MoldedImageMetas _imageMetasRGB;
        protected MoldedImageMetas _imageMetaGray;

        public override string HashCode => "5423bb26c7767bab1e139c1b305684af";
        public override string NetworkName => "BreastCalcificationDescription.emd";

        /// <summary>
        /// Accepts only EnumDeviceType.Cpu. The same configured thread count is used for both
        /// inter-op and intra-op parallelism.
        /// </summary>
        public override void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            if (device != EnumDeviceType.Cpu)
            {
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:" + EnumDeviceType.Cpu.ToString() + ",but got:" + device.ToString() + ".");
            }

            int threadNum = System.Convert.ToInt32(core.GetConfig(EnumInferCoreConfigKey.OnnxRuntimeNumThreads, device));
            // Disposes the options left from an earlier load before they are replaced, so
            // reloading does not leak them.
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions
            {
                InterOpNumThreads = threadNum,
                IntraOpNumThreads = threadNum
            };

            // Holds the lock while swapping sessions. On a reload, the old session and the old
            // bound values are disposed before the new session is created.
            lock (_modelLocker)
            {
                if (_modelLoaded)
                {
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }

                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);

                List<int[]> inputShape = new List<int[]> { _inputVariableShape };
                List<int[]> outputShape = new List<int[]> { _outputVariableShape };
                _inputTensorNames = new string[] { _inputVariableName };
                _outputTensorNames = new string[] { _outputVariableName };
                // Checks the session against the expected tensor names and shapes, here input
                // [1,3,256,256] and output [1,2,256,256].
                AI.Common.InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputShape, outputShape);
            }

            // The output element count is the product of the shape, 1*2*256*256 = 131072, and
            // _detectedResultData is sized to match.
            int outputLength = 1;
            foreach (var e in _outputVariableShape)
            {
                outputLength *= e;
            }
            _detectedResultData = new float[outputLength];
            DenseTensor<float> inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);
            // Fixed buffers let the session read _inputDataBuffer and write _detectedResultData
            // directly, with no per-call copies.
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            // Keeps its own copy of the model bytes so that Clone can build independent sessions
            // even if the caller later changes its array.
            _trainedModel = new byte[trainedNetwork.Length];
            System.Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
            _modelLoaded = true;
        }

        public override void PreProcess(InferenceNetworkInputImage image)
        {
            // Calling this before any successful load throws, even though the message names a
            // session field.
            if (!_modelLoaded)
            {
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }

            _imageMetasRGB = _moldedImageRGB.Process(image);
            int pixelNum = _modelInputH * _modelInputW;
            if (_inputAxisOrder == EnumAxisOrder.Hwc)
            {
                for (int i = 0; i < pixelNum; ++i)
                {
                    _inputDataBuffer[i * 4] = _moldedImageRGB.DataBuffer[i * 3];
                    _inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1];
                    _inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2];
                }
            }
            else
            {
                // This model uses Chw order, so this branch runs. BlockCopy counts bytes, which is
                // why the element count is multiplied by 4; for example, 196608 floats is 786432
                // bytes.
                int memoryCopyScale = 4; //模型输入数据的类型为float。
                System.Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length * memoryCopyScale);
            }
        }

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // The base post-processing reads _imageMetas, so the RGB metas and the model channel
            // count are installed before it runs.
            this._imageMetas = this._imageMetasRGB;
            this._imageMetas.NetImgInputChannels = _modelInputC;
            IDetectedObject[] detectedObjects = base.PostProcess(image);
            List<IDetectedObject> results = new List<IDetectedObject>();
            foreach (var detectedObject in detectedObjects)
            {
                int label = detectedObject.Label;
                float confidence = detectedObject.Confidence;
                Rect bbox = detectedObject.BoundingBox;
                Point2D[][] contours = detectedObject.Contours;

                // The square root of the box area as a fraction of the image area. A 64x64 box in
                // a 512x512 image gives 4096/262144 = 0.015625, whose square root is 0.125, so
                // label 1's priority is 0.21*0.125 = 0.02625.
                var sizeFactor = (float)System.Math.Sqrt(detectedObject.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));
                // Labels not in _labelInfos are dropped, such as any background label the base
                // class may emit.
                if (_labelInfos.ContainsKey(label))
                {
                    LabelInfo labelInfo = _labelInfos[label];
                    IDetectedObject result;
                    // Only label 1 is configured, as a RoiLabel, so it keeps its own box and a
                    // size-scaled priority. The else branch would use the confidence-scaled
                    // priority and the whole image ROI instead.
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel)
                    {
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence,
                         labelInfo.PriorityWeight * sizeFactor, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox, contours);
                    }
                    else
                    {
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence,
                         labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, contours);
                    }
                    results.Add(result);
                }
            }
            // With no lesion kept, the result is one image-level entry that uses the input image's
            // confidence, a priority of 0.1*confidence, the image ROI, and no contours.
            if (results.Count <= 0)
            {
                LabelInfo labelInfo = _defaultLabelInfo;
                float conf = image.Confidence;
                IDetectedObject result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, conf,
                    labelInfo.PriorityWeight * conf, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                results.Add(result);
            }
            return results.ToArray();
        }

        /// <summary>
        /// An unloaded instance clones to a fresh, unloaded one. A loaded instance clones to one
        /// with its own session, built from the copied model bytes and the same thread settings.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxBreastCalcificationDescription();
            }
            return new InferNetOnnxBreastCalcificationDescription(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// ModelParamsAssign must run first, because ConstructIntermediateVariables sizes its
        /// buffers and shapes from the values it sets.
        /// </summary>
        public InferNetOnnxBreastCalcificationDescription() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Produces an instance that is ready for inference without calling LoadNetwork.
        /// </summary>
        public InferNetOnnxBreastCalcificationDescription(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        private void ModelParamsAssign()
        {
            this._inputVariableName = "input.1";
            this._inputAxisOrder = EnumAxisOrder.Chw;
            this._modelInputH = 256;
            this._modelInputW = 256;
            this._modelInputC = 3;
            this._outputVariableName = "644";
            this._outputAxisOrder = EnumAxisOrder.Chw;
            this._modelOutputC = 2;
            this._modelOutputH = 256;
            this._modelOutputW = 256;
            this._resizeMode = EnumResizeMode.Resize;
            this._meanValueType = EnumMeanValueType.MeanValue;
            this._scaleType = EnumScaleValueType.No;
            this._normType = EnumNormalizationType.PerChannel;
            this._reverseInputChannels = true;
            this._useExtraBoundBoxAsRoiRGB = false;
            this._roiExpandSizeRGB = 0;
            this._useContoursAsMaskRGB = true;
            this._contourMaskKernelSizeRGB = 0;
            this._useExtraBoundBoxAsRoiGray = false;
            this._roiExpandSizeGray = 0;
            this._useContoursAsMaskGray = false;
            this._contourMaskKernelSizeGray = 0;

            // Label 1 is the only lesion label this network reports.
            this._labelInfos = new Dictionary<int, LabelInfo>
            {
                //calcification
                { 1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Breast, EnumOrgans.Breast, 1, 1, 0.21f, 0.105f, 0.799f) },
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Breast, EnumOrgans.Breast, 0, 0, 0.1f, 0.05f, 0.1f);
            // Keyed by the same label 1 as _labelInfos, so the base segmentation post-processing
            // and the label mapping agree.
            this._segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>
            {   
                //calcification
                { 1, new SemanticSegmentationPostProcessParams(
                        new List<LesionAreaSelectInfo >{
                            new LesionAreaSelectInfo(EnumLesionAreaThresholdType.ThresholdType_Ratio, 15, -1),
                        },
                    40)
                }
            };
        }

        /// <summary>
        /// Builds the molded image and the input buffer, then the tensor shapes in the chosen axis
        /// order. Any output dimension set to 0 is left out, so the output rank can drop below 4;
        /// here all are set, giving [1,2,256,256].
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            _moldedImageRGB = new MoldedImage(_modelInputH, _modelInputW, 3, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG,
                _scaleB, _normType, _reverseInputChannels, _inputAxisOrder, _useExtraBoundBoxAsRoiRGB, _roiExpandSizeRGB, _useContoursAsMaskRGB, _contourMaskKernelSizeRGB);
            _inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];
            if (_inputAxisOrder == EnumAxisOrder.Chw)
            {
                _inputVariableShape = new int[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new int[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }

            List<int> outputShape = new List<int>();
            outputShape.Add(1);
            if (_outputAxisOrder == EnumAxisOrder.Chw)
            {
                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }
                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }
            }
            else
            {
                if (_modelOutputH != 0)
                {
                    outputShape.Add(_modelOutputH);
                }
                if (_modelOutputW != 0)
                {
                    outputShape.Add(_modelOutputW);
                }
                if (_modelOutputC != 0)
                {
                    outputShape.Add(_modelOutputC);
                }
            }
            _outputVariableShape = outputShape.ToArray();
        }

        /// <summary>
        /// Does the same buffer binding as LoadNetwork, for a clone. The thread counts are copied
        /// into SessionOptions owned by this instance, which later Clone calls pass on, while the
        /// session itself is created with the options passed in.
        /// </summary>
        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            _sessionOption = new SessionOptions
            {
                InterOpNumThreads = sessionOption.InterOpNumThreads,
                IntraOpNumThreads = sessionOption.IntraOpNumThreads
            };

            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, sessionOption);
            }

            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };

            int outputLength = 1;
            foreach (var e in _outputVariableShape)
            {
                outputLength *= e;
            }
            _detectedResultData = new float[outputLength];
            DenseTensor<float> inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape);
            DenseTensor<float> outputTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };

            // The clone keeps its own byte copy, so it can be cloned again on its own.
            _trainedModel = new byte[trainedModel.Length];
            System.Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
            _modelLoaded = true;
        }
    }
}
