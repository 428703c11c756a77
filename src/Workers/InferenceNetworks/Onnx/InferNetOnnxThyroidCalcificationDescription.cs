/*
 * Runs a four-channel semantic segmentation network on the CPU and reports its single foreground
 * class as a focal thyroid lesion. Construction first fills the fixed model parameters. It then
 * builds two image moldings (an RGB one and a contour-masked gray one), the shared input buffer
 * and the tensor shapes. LoadNetwork, or the cloning constructor, then creates the ONNX session
 * over those preallocated arrays. For each frame, PreProcess packs both moldings into one input
 * buffer before PostProcess hands the RGB metadata to the base segmentation step and maps each
 * kept label to a DetectedLesion, falling back to one default result.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// EMD图像内钙化描述
    /// </summary>
    public class InferNetOnnxThyroidCalcificationDescription : InferNetOnnxSemanticSegBasic
    {
        #region 图像数据

        /// <summary>
        /// Molds the input image into three channels; PreProcess copies its data into the first
        /// three planes of the network input.
        /// </summary>
        MoldedImage _moldedImageRGB;//RGB图像数据转换
        /// <summary>
        /// Molds the same image into one channel with the contours applied as a mask; its data
        /// becomes the fourth input plane.
        /// </summary>
        MoldedImage _moldedImageGray;//灰度图像数据转换
        /// <summary>
        /// Holds all four channels, 320 × 320 × 4 = 409600 floats; the input tensor wraps this
        /// array, so PreProcess writes directly into the session's input storage.
        /// </summary>
        protected float[] _inputDataBuffer;//网络输入缓存数据

        #endregion

        #region 网络参数

        /// <summary>
        /// ROI options for the RGB molding; ModelParamsAssign turns all of them off, so the RGB
        /// channels get neither a bounding-box crop nor a contour mask.
        /// </summary>
        private bool _useExtraBoundBoxAsRoiRGB;
        private int _roiExpandSizeRGB;
        private bool _useContoursAsMaskRGB;
        private int _contourMaskKernelSizeRGB;

        /// <summary>
        /// ROI options for the gray molding; only contour masking is enabled here, which is what
        /// sets the fourth channel apart from the RGB ones.
        /// </summary>
        private bool _useExtraBoundBoxAsRoiGray;
        private int _roiExpandSizeGray;
        private bool _useContoursAsMaskGray;
        private int _contourMaskKernelSizeGray;

        /// <summary>
        /// Maps a segmentation label to how it is reported; PostProcess drops any label that is
        /// absent here.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;
        /// <summary>
        /// Reported only when PostProcess keeps no label at all.
        /// </summary>
        private LabelInfo _defaultLabelInfo;
        private Dictionary<int, int> _labelPriorityLevel;

        #endregion       

        #region 返回网络Hash值

        /// <summary>
        /// Metadata of the RGB molding from the last PreProcess, which PostProcess passes to the
        /// base segmentation step.
        /// </summary>
        protected MoldedImageMetas _imageMetasRGB;
        protected MoldedImageMetas _imageMetaGray;
        public override string HashCode => "30787a5ed48ad794c4f9aafbd2990740";
        #endregion

        #region 返回网络训练文件名称

        public override string NetworkName => "ThyroidCalcificationDescription.emd";

        #endregion

        #region 加载网络

        /// <summary>
        /// Builds a CPU-only ONNX session from the trained bytes; any other device throws
        /// ArgumentOutOfRangeException before any state changes.
        /// </summary>
        public override void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device), "The expected type of device is:" + EnumDeviceType.CPU.ToString()
                    + ",but got:" + device.ToString() + ".");
            }

            // The configured core count sets both the inter-op and intra-op thread counts; the
            // previous options are disposed first so a reload doesn't keep them alive.
            int num_threads = Convert.ToInt32(core.GetConfig(EnumInferCoreConfigKey.CPUCoreNums, device));
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions();
            _sessionOption.InterOpNumThreads = num_threads;
            _sessionOption.IntraOpNumThreads = num_threads;

            // Under the model lock, a reload disposes the old session and bound values, then
            // checks the new model's input and output names and shapes against the ones built at
            // construction.
            lock (_modelLocker)
            {
                if (_modelLoaded)
                {
                    _inferSession.Dispose();
                    _inputValue?.Dispose();
                    _outputValue?.Dispose();
                }

                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);
                var inputShapes = new List<int[]>() { _inputVariableShape };//复用Shape
                var outputShapes = new List<int[]>() { _outputVariableShape };
                _inputTensorNames = new string[] { _inputVariableName };
                _outputTensorNames = new string[] { _outputVariableName };
                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputShapes, outputShapes);
            }

            // The output element count is the product of the shape: 1 × 2 × 320 × 320 = 204800
            // floats.
            int length = 1;
            foreach (var axis in _outputVariableShape)
            {
                length *= axis;
            }
            _detectedResultData = new float[length];

            // The tensors wrap the preallocated arrays rather than copying them, so these arrays
            // serve as the bound input and output storage.
            var inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape, false);
            var resultTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape);
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(resultTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };
            // A private copy of the model bytes is kept so that Clone can build new sessions; the
            // loaded flag is set last.
            _trainedModel = new byte[trainedNetwork.Length];
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);
            _modelLoaded = true;
        }

        #endregion

        #region 预处理

        /// <summary>
        /// Requires a loaded model, otherwise throws ArgumentNullException.
        /// </summary>
        public override void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException(nameof(_inferSession), "The model should be successfully loaded before use.");
            }

            // Molds the same image twice; both moldings share size and axis order, so their
            // buffers line up pixel by pixel.
            _imageMetasRGB = _moldedImageRGB.Process(image);
            _imageMetaGray = _moldedImageGray.Process(image);
            int length = _modelInputH * _modelInputW;

            // HWC interleaves per pixel: for pixel i, the RGB values go to 4i..4i+2 and the gray
            // value goes to 4i+3.
            if (_inputAxisOrder == EnumAxisOrder.HWC)
            {
                for (int i = 0; i < length; i++)
                {
                    _inputDataBuffer[i * 4] = _moldedImageRGB.DataBuffer[i * 3];
                    _inputDataBuffer[i * 4 + 1] = _moldedImageRGB.DataBuffer[i * 3 + 1];
                    _inputDataBuffer[i * 4 + 2] = _moldedImageRGB.DataBuffer[i * 3 + 2];
                    _inputDataBuffer[i * 4 + 3] = _moldedImageGray.DataBuffer[i];
                }
            }
            else
            {
                // CHW, the configured order, stacks planes: the three RGB planes fill the first
                // 307200 floats and the gray plane follows. BlockCopy counts in bytes, hence the
                // byte offset 307200 × 4 = 1228800.
                int bufferTypeLength = sizeof(float);
                Buffer.BlockCopy(_moldedImageRGB.DataBuffer, 0, _inputDataBuffer, 0, _moldedImageRGB.DataBuffer.Length * bufferTypeLength);
                Buffer.BlockCopy(_moldedImageGray.DataBuffer, 0, _inputDataBuffer, _moldedImageRGB.DataBuffer.Length * bufferTypeLength, _moldedImageGray.DataBuffer.Length * bufferTypeLength);
            }
        }

        #endregion

        #region 结果后处理

        /// <summary>
        /// Must follow PreProcess for the same image, because it uses the metadata that run stored.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // The base step works from the RGB metadata, but is told the network took four
            // channels.
            _imageMetas = _imageMetasRGB;
            _imageMetas.NetImgInputChannels = _modelInputC;
            IDetectedObject[] detectedObjectsPre = base.PostProcess(image);
            List<IDetectedObject> resList = new List<IDetectedObject>();

            foreach (var detectedObject in detectedObjectsPre)
            {
                var labelClass = detectedObject.Label;
                var confidence = detectedObject.Confidence;
                var bbox = detectedObject.BoundingBox;
                var contours = detectedObject.Contours;
                // Square root of the box's share of the image area; for example, a 64 × 64 box in
                // a 640 × 480 image gives sqrt(4096 / 307200) ≈ 0.115, so larger regions get a
                // higher priority.
                float sizeFactor = (float)Math.Sqrt(detectedObject.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));

                // Only labels in the table are reported; with the current table, only label 1
                // qualifies.
                if (_labelInfos.ContainsKey(labelClass))
                {
                    var labelInfo = _labelInfos[labelClass];
                    IDetectedObject result;
                    // ROI labels keep their own box and contours and scale priority by size; other
                    // labels span the whole input ROI and scale priority by confidence.
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel)
                    {
                        result = new TaskResults.DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                               confidence, labelInfo.PriorityWeight * sizeFactor, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox, contours);
                    }
                    else
                    {
                        result = new TaskResults.DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                             confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, contours);
                    }
                    resList.Add(result);
                }
            }

            // When nothing is kept, one default result carries the image's own confidence and ROI,
            // so the returned array is never empty.
            if (resList.Count <= 0)
            {
                var labelInfo = _defaultLabelInfo;
                float defaultConf = image.Confidence;
                IDetectedObject resDefault = new TaskResults.DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label,
                     defaultConf, labelInfo.PriorityWeight * defaultConf, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                resList.Add(resDefault);
            }

            return resList.ToArray();
        }

        #endregion

        #region 克隆

        /// <summary>
        /// cloneMethod isn't consulted; an unloaded instance yields a fresh unloaded one, and a
        /// loaded one yields an instance with its own session built from the stored bytes and
        /// thread settings.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!this._modelLoaded)
            {
                return new InferNetOnnxThyroidCalcificationDescription();
            }

            return new InferNetOnnxThyroidCalcificationDescription(_trainedModel, _sessionOption);
        }

        #endregion

        #region 构造函数

        /// <summary>
        /// Parameters must be assigned before ConstructIntermediateVariables, which sizes the
        /// buffers and shapes from them.
        /// </summary>
        public InferNetOnnxThyroidCalcificationDescription() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        /// <summary>
        /// Used by Clone; the new instance comes out already loaded.
        /// </summary>
        public InferNetOnnxThyroidCalcificationDescription(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        #endregion

        #region 模型参数赋值

        /// <summary>
        /// Fixes this network's input, output, preprocessing, ROI and label settings; the names and
        /// shapes must match the model file, because LoadNetwork checks them.
        /// </summary>
        private void ModelParamsAssign()
        {
            //模型输入参数
            _inputVariableName = "input.1";//默认输入变量名称
            _inputAxisOrder = EnumAxisOrder.CHW;//输入数据维度顺序
            _modelInputH = 320;//模型输入高度
            _modelInputW = 320;//模型输入宽度
            _modelInputC = 4;//模型输入通道：RGB三通道加灰度通道

            //模型输出参数
            _outputVariableName = "644";//默认输出变量名称
            _outputAxisOrder = EnumAxisOrder.CHW;//输出数据的维度顺序
            _modelOutputC = 2;// 单类别分割模型(只包含背景和分割目标)             
            _modelOutputH = 320;//模型输出高度
            _modelOutputW = 320;//模型输出宽度

            //模型图像处理参数： 以下参数主要供图像预处理类MoldedImage使用
            _resizeMode = EnumResizeMode.PartialResize;// 图像拉伸方式
            // No mean subtraction, scaling or normalization is configured, and both moldings
            // receive these same settings.
            _meanValueType = EnumMeanValueType.None;
            _scaleType = EnumScaleValueType.None;
            _normType = EnumNormalizationType.None;
            _reverseInputChannels = true;//输入图像是否翻转   

            //ROI处理参数
            _useExtraBoundBoxAsRoiRGB = false;
            _roiExpandSizeRGB = 0;
            _useContoursAsMaskRGB = false;
            _contourMaskKernelSizeRGB = 0;

            _useExtraBoundBoxAsRoiGray = false;
            _roiExpandSizeGray = 0;
            // Only the gray molding masks the image with contours.
            _useContoursAsMaskGray = true;
            _contourMaskKernelSizeGray = 0;

            //输出标签解释
            _labelInfos = new Dictionary<int, LabelInfo>()//语义分割图像
            {
                //roi 2 * 0.105
                { 1, new  LabelInfo(EnumLabelType.RoiLabel,EnumLesionType.FocalLesion,EnumScanParts.Neck,EnumOrgans.Thyroid, 1, 1, 0.21f, 0.105f,0.799f) },
            };

            //没检测出病灶时的默认标签
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Thyroid, EnumOrgans.Thyroid, 0, 0, 0.1f, 0.05f, 0.1f);

            //语义分割后处理参数：分割面积范围列表，按照降序排序
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>()
            {
                {1, new SemanticSegmentationPostProcessParams(new List<LesionAreaSelectInfo>()
                    {
                        new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AbsolutePixels, 15, -1)
                    }, 40)
                }
            };
        }

        #endregion

        #region 构建中间变量

        /// <summary>
        /// Creates both moldings, the input buffer and the tensor shapes from the assigned
        /// parameters; for this model, the input shape is [1, 4, 320, 320] and the output shape is
        /// [1, 2, 320, 320].
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            //初始化图像数据转换相关对象
            _moldedImageRGB = new MoldedImage(_modelInputH, _modelInputW, 3, _resizeMode,
                _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _reverseInputChannels, _inputAxisOrder,
                _useExtraBoundBoxAsRoiRGB, _roiExpandSizeRGB, _useContoursAsMaskRGB, _contourMaskKernelSizeRGB);
            _moldedImageGray = new MoldedImage(_modelInputH, _modelInputW, 1, _resizeMode,
                _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB, _normType, _reverseInputChannels, _inputAxisOrder,
                _useExtraBoundBoxAsRoiGray, _roiExpandSizeGray, _useContoursAsMaskGray, _contourMaskKernelSizeGray);

            _inputDataBuffer = new float[_modelInputH * _modelInputW * _modelInputC];

            //根据指定的数据对齐格式构造网络输入输出的形状
            if (_inputAxisOrder == EnumAxisOrder.CHW)
            {
                _inputVariableShape = new[] { 1, _modelInputC, _modelInputH, _modelInputW };
            }
            else
            {
                _inputVariableShape = new[] { 1, _modelInputH, _modelInputW, _modelInputC };
            }

            // The output shape starts with the batch axis and appends only non-zero dimensions, in
            // the configured order; a model with zero height and width would get [1, C].
            var outputShape = new List<int>();
            outputShape.Add(1);
            if (_outputAxisOrder == EnumAxisOrder.CHW)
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

        #endregion

        #region 构造克隆实例变量

        /// <summary>
        /// Sets up a clone's session from another instance's model bytes, copying only the two
        /// thread counts into new options, then binds fresh buffers as LoadNetwork does.
        /// </summary>
        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            _sessionOption = new SessionOptions();
            _sessionOption.InterOpNumThreads = sessionOption.InterOpNumThreads;
            _sessionOption.IntraOpNumThreads = sessionOption.IntraOpNumThreads;

            lock (_modelLocker)
            {
                _inferSession = new InferenceSession(trainedModel, _sessionOption);
            }

            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };


            // Same product of output dimensions as in LoadNetwork; each instance gets its own
            // result array, so clones share no output storage.
            int size = 1;
            foreach (var length in _outputVariableShape)
            {
                size *= length;
            }
            _detectedResultData = new float[size];

            var inputTensor = new DenseTensor<float>(_inputDataBuffer, _inputVariableShape, false);
            var resultTensor = new DenseTensor<float>(_detectedResultData, _outputVariableShape, false);
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(resultTensor);
            _inputValues = new FixedBufferOnnxValue[] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[] { _outputValue };
            _trainedModel = new byte[trainedModel.Length];
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);
            _modelLoaded = true;
        }

        #endregion
    }
}
