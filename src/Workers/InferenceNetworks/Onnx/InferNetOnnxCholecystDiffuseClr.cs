/*
 * Runs a four-channel ONNX classifier on the CPU that puts a cholecyst image into one of three
 * classes and reports one lesion result for the whole image. ModelParamsAssign fixes the sizes and
 * mold options. ConstructIntermediateVariables then builds two molded images, the input buffer and
 * the tensor shapes from those values. LoadNetwork or the cloning constructor creates the session
 * and wraps _inputDataBuffer and _detectedResultData in fixed ONNX buffers. PreProcess writes RGB
 * planes followed by a gray plane into _inputDataBuffer, an inference run between the two steps is
 * expected to fill _detectedResultData through the bound output buffer, and PostProcess picks the
 * top score. The order is load, PreProcess, run, PostProcess, because the same arrays are reused
 * in place each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// Network: Cholecyst-DiffuseClr.emd
    /// Input (NCHW): (1, 4, 128, 128)
    /// Output: (1, 3)
    /// 胆囊弥漫性颜色分类网络
    /// </summary>
    public class InferNetOnnxCholecystDiffuseClr : InferNetOnnxClassifierBasic
    {
        public override string HashCode => "66a2801731b3d6ec7d2399079898d102";
        public override string NetworkName => "Cholecyst-DiffuseClr.emd";

        #region Intermediate variables for loaded model's configuration

        /// <summary>
        /// Mold for the three-channel colour image; its DataBuffer supplies the first three input
        /// channels.
        /// </summary>
        private MoldedImage _moldedImageRGB;
        /// <summary>
        /// Mold for the single gray plane that becomes the fourth input channel.
        /// </summary>
        private MoldedImage _moldedImageGray;

        /// <summary>
        /// Backing memory of the ONNX input tensor, 128*128*4 = 65536 floats. The tensor wraps this
        /// array rather than copying it, so PreProcess writes straight into what the session reads.
        /// Replacing the array after loading would leave the tensor pointing at the old one.
        /// </summary>
        protected float[] _inputDataBuffer;

        // RGB mold params
        private bool _useExtraBoundBoxAsRoiRGB;
        private int _roiExpandSizeRGB;
        private bool _useContoursAsMaskRGB;
        private int _contourMaskKernelSizeRGB;

        // Gray mold params
        private bool _useExtraBoundBoxAsRoiGray;
        private int _roiExpandSizeGray;
        private bool _useContoursAsMaskGray;
        private int _contourMaskKernelSizeGray;

        /// <summary>
        /// Maps a network output index to the label it reports; index 0 has no entry, so
        /// PostProcess falls back to _defaultLabelInfo for it.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;

        private LabelInfo _defaultLabelInfo;

        #endregion

        #region Override methods

        // 模型加载（或载入）接口, 将内存中的模型文件载入至本地运行库
        public override void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            // Only CPU is accepted, and the check throws before anything is disposed, so a model
            // loaded earlier is left as it was.
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device), "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }

            // 构建新会话对象，配置运行参数（CPU多核运行）
            int cpuNumThreads = Convert.ToInt32(core.GetConfig(EnumInferCoreConfigKey.CPUMultiThreadsNumber, device));
            // The previous options are disposed and replaced; both inter-op and intra-op thread
            // counts take the configured core count.
            this._sessionOption?.Dispose();
            this._sessionOption = new SessionOptions();
            this._sessionOption.InterOpNumThreads = cpuNumThreads;
            this._sessionOption.IntraOpNumThreads = cpuNumThreads;

            // 结合已经构建好的会话对象，由模型数组创建新的网络推理会话
            lock (_modelLocker)
            {
                // On a reload, the old session and the fixed buffers bound to it are released
                // under the same lock that guards session creation.
                if (this._modelLoaded)
                {
                    this._inferSession.Dispose();
                    this._inputValue?.Dispose();
                    this._outputValue?.Dispose();
                }
                this._inferSession = new InferenceSession(trainedNetwork, _sessionOption);

                // 检查模型结构是否符合要求
                List<int[]> inputShapes = new List<int[]>() { this._inputVariableShape };
                List<int[]> outputShapes = new List<int[]>() { this._outputVariableShape };
                _inputTensorNames = new string[] { this._inputVariableName };
                _outputTensorNames = new string[] { this._outputVariableName };
                // Compares the new session's tensor names and shapes with the configured ones:
                // input {1, 4, 128, 128}, output {1, 3}.
                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, inputShapes, outputShapes);
            }

            // 重新构建运行时变量
            int outputDataLength = 1;
            // The output length is the product of the output shape, here 1*3 = 3 floats.
            foreach (int n in this._outputVariableShape)
            {
                outputDataLength = outputDataLength * n;
            }
            this._detectedResultData = new float[outputDataLength];

            // Both tensors view the existing arrays, so the fixed values tie those plain float
            // arrays to the session; PreProcess and PostProcess work only on the arrays.
            var inputTensor = new DenseTensor<float>(this._inputDataBuffer.AsMemory(), this._inputVariableShape, false);
            var outputTensor = new DenseTensor<float>(this._detectedResultData.AsMemory(), this._outputVariableShape, false);
            this._inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            this._outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);

            _inputValues = new FixedBufferOnnxValue[1] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[1] { _outputValue };

            // 保存已经载入的模型数据，在OnnxRuntime中没有模型的内存数组导出接口，需要保留下载入的模型数组
            this._trainedModel = new byte[trainedNetwork.Length];
            // A private copy of the model bytes is kept so that Clone can build a new session from
            // it; later changes to the caller's array have no effect here.
            Buffer.BlockCopy(trainedNetwork, 0, _trainedModel, 0, trainedNetwork.Length);

            // Set only after the buffers and the model copy are in place; PreProcess and Clone
            // test this flag.
            this._modelLoaded = true;
        }
		// 输入数据前处理接口, 将输入图像组合为网络所需的数据格式
        public override void PreProcess(InferenceNetworkInputImage image)
        {
            // The input buffer exists from construction, but it is not bound to any session until
            // a model is loaded.
            if (!this._modelLoaded)
            {
                throw new ArgumentNullException(nameof(_inferSession), "The model should be successfully loaded before use.");
            }

            // 标准图像预处理操作
            this._moldedImageRGB.Process(image);
            // Both molds process the same input image; the gray mold applies its own ROI and
            // contour settings.
            this._moldedImageGray.Process(image);

            // 将模型输入转换为网络所需的数据排列顺序
            int msize = this._modelInputH * this._modelInputW;
            if (this._inputAxisOrder == EnumAxisOrder.NHWC)
            {
                // Interleaved layout: pixel i fills slots 4i to 4i+3 as R, G, B, gray, each
                // divided by 255. For example, pixel 2's gray value lands at index 11.
                for (int i = 0; i < msize; ++i)
                {
                    this._inputDataBuffer[i * 4] = this._moldedImageRGB.DataBuffer[i * 3] / 255f;
                    this._inputDataBuffer[i * 4 + 1] = this._moldedImageRGB.DataBuffer[i * 3 + 1] / 255f;
                    this._inputDataBuffer[i * 4 + 2] = this._moldedImageRGB.DataBuffer[i * 3 + 2] / 255f;
                    this._inputDataBuffer[i * 4 + 3] = this._moldedImageGray.DataBuffer[i] / 255f;
                }
            }
            else
            {
                // Planar layout, which ModelParamsAssign selects. The RGB planes (49152 floats,
                // 196608 bytes) are copied first and the gray plane (16384 floats) follows
                // directly, so channels 0 to 2 are colour and channel 3 is gray. BlockCopy counts
                // bytes, which is why sizeof(float) appears.
                int datesize = sizeof(float);
                Buffer.BlockCopy(this._moldedImageRGB.DataBuffer, 0, this._inputDataBuffer, 0, this._moldedImageRGB.DataBuffer.Length * datesize);
                Buffer.BlockCopy(this._moldedImageGray.DataBuffer, 0, this._inputDataBuffer, this._moldedImageRGB.DataBuffer.Length * datesize, this._moldedImageGray.DataBuffer.Length * datesize);
                // Division by 255 is applied after the copy, across all 65536 values.
                for (int i = 0; i < this._inputDataBuffer.Length; ++i)
                {
                    this._inputDataBuffer[i] = this._inputDataBuffer[i] / 255f;
                }
            }
        }

        // 网络运行结果输出接口，输出识别出来的病灶数据
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // Argmax over the three scores. Array.IndexOf returns the first match, so on a tie the
            // lower index wins. For example, scores {0.2, 0.7, 0.1} give index 1 with confidence
            // 0.7.
            float maxConfidence = this._detectedResultData.Max();
            int labelIndex = Array.IndexOf(this._detectedResultData, maxConfidence);

            LabelInfo labelInfo;
            // Index 0, or any index missing from the table, maps to the no-abnormality default;
            // indices 1 and 2 map to their diffuse lesion labels.
            if (_labelInfos.ContainsKey(labelIndex))
            {
                labelInfo = _labelInfos[labelIndex];
            }
            else
            {
                labelInfo = _defaultLabelInfo;
            }

            // Priority is PriorityWeight times the winning score. The box and contours come from
            // the input image because the class describes the whole image.
            IDetectedObject detectedObject = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, maxConfidence, labelInfo.PriorityWeight * maxConfidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);

            // Always exactly one result.
            return new IDetectedObject[1] { detectedObject };
        }

        // Model cloning interface, create a new network instance for current model
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            // A loaded instance is cloned from a copy of its model bytes and thread settings, so
            // each clone owns its own session and buffers; an unloaded instance yields a fresh one
            // that still needs LoadNetwork.
            return _modelLoaded ? new InferNetOnnxCholecystDiffuseClr(_trainedModel, _sessionOption) : new InferNetOnnxCholecystDiffuseClr();
        }
        #endregion

        #region Construct and initialize methods

        // Network instance construct (for an existed model or a new model)
        public InferNetOnnxCholecystDiffuseClr()
        {
            // ModelParamsAssign must run first, because ConstructIntermediateVariables sizes the
            // molds and buffers from the values it sets.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        public InferNetOnnxCholecystDiffuseClr(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Builds the session immediately, so the new instance can be used without calling
            // LoadNetwork.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        // Model paramerters assignment, use as needed
        private void ModelParamsAssign()
        {
            // These names are what LoadNetwork checks against the model and binds the fixed
            // buffers to.
            _inputVariableName = "input_1:0";
            _inputAxisOrder = EnumAxisOrder.NCHW;
            _modelInputH = 128;
            _modelInputW = 128;
            // Four channels: three from the RGB mold and one from the gray mold.
            _modelInputC = 4;

            _outputVariableName = "output_1:0";
            _outputAxisOrder = EnumAxisOrder.NCHW;
            _modelOutputC = 3;
            // Zero height and width are left out of the output shape, which gives {1, 3}.
            _modelOutputH = 0;
            _modelOutputW = 0;

            _resizeMode = EnumResizeMode.SquareCutout;
            _meanValueType = EnumMeanValueType.Zero;
            _scaleType = EnumScaleValueType.Zero;
            _normType = EnumNormalizationType.NONE;
            _reverseInputChannels = true;

            // The RGB mold uses neither the extra bounding box nor contour masking. The gray mold
            // below uses both, with an ROI expansion of 12 and a mask kernel of 7; the expansion
            // is 12 for both molds.
            _useExtraBoundBoxAsRoiRGB = false;
            _roiExpandSizeRGB = 12;
            _useContoursAsMaskRGB = false;
            _contourMaskKernelSizeRGB = 0;

            _useExtraBoundBoxAsRoiGray = true;
            _roiExpandSizeGray = 12;
            _useContoursAsMaskGray = true;
            _contourMaskKernelSizeGray = 7;

            // Keys are network output indices 1 and 2.
            _labelInfos = new Dictionary<int, LabelInfo>()
            {
                { 1, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 5, 0, 0.1f,0.1f,0.1f) }, // 细小光点
                { 2, new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 6, 0, 0.1f,0.1f,0.1f) }, // 粗大回声光点
            };
            // Used for index 0 and for any index without an entry.
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Cholecyst, 0, 0, 0.1f, 0.05f, 0.1f);
        }

        // Model instance intermediate variables construction
        // Construct each molded image instance and configure mold paramerters
        protected override void ConstructIntermediateVariables()
        {
            // The two molds share size, resize, mean, scale, normalization, channel order and axis
            // order, and differ only in channel count and in the ROI and contour options.
            this._moldedImageRGB = new MoldedImage(this._modelInputH, this._modelInputW, 3, this._resizeMode, this._meanValueType, this._meanR, this._meanG, this._meanB,
                                                    this._scaleType, this._scaleR, this._scaleG, this._scaleB, this._normType, this._reverseInputChannels, this._inputAxisOrder,
                                                    this._useExtraBoundBoxAsRoiRGB, this._roiExpandSizeRGB, this._useContoursAsMaskRGB, this._contourMaskKernelSizeRGB);
            this._moldedImageGray = new MoldedImage(this._modelInputH, this._modelInputW, 1, this._resizeMode, this._meanValueType, this._meanR, this._meanG, this._meanB,
                                                    this._scaleType, this._scaleR, this._scaleG, this._scaleB, this._normType, this._reverseInputChannels, this._inputAxisOrder,
                                                    this._useExtraBoundBoxAsRoiGray, this._roiExpandSizeGray, this._useContoursAsMaskGray, this._contourMaskKernelSizeGray);
            // The RGB and gray bands are concatenated into a single stack of 4 channels
            this._inputDataBuffer = new float[this._modelInputH * this._modelInputW * this._modelInputC];
            // The shape follows the axis order: {1, 4, 128, 128} for NCHW, otherwise {1, 128, 128,
            // 4}.
            if (this._inputAxisOrder == EnumAxisOrder.NCHW)
            {
                this._inputVariableShape = new int[] { 1, this._modelInputC, this._modelInputH, this._modelInputW };
            }
            else
            {
                this._inputVariableShape = new int[] { 1, this._modelInputH, this._modelInputW, this._modelInputC };
            }

            // Zero dimensions are skipped, so a classifier with only C set gets {1, 3}, while an
            // output with H, W and C all set would get four dimensions.
            List<int> outputShape = new List<int>();
            outputShape.Add(1);
            if (_outputAxisOrder == EnumAxisOrder.NCHW)
            {
                if (_modelOutputC != 0)
                    outputShape.Add(_modelOutputC);
                if (_modelOutputH != 0)
                    outputShape.Add(_modelOutputH);
                if (_modelOutputW != 0)
                    outputShape.Add(_modelOutputW);
            }
            else
            {
                if (_modelOutputH != 0)
                    outputShape.Add(_modelOutputH);
                if (_modelOutputW != 0)
                    outputShape.Add(_modelOutputW);
                if (_modelOutputC != 0)
                    outputShape.Add(_modelOutputC);
            }
            this._outputVariableShape = outputShape.ToArray();
        }

        protected override void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            // The thread counts are copied into a new SessionOptions owned by this instance, which
            // Clone later passes on.
            this._sessionOption = new SessionOptions();
            this._sessionOption.InterOpNumThreads = sessionOption.InterOpNumThreads;
            this._sessionOption.IntraOpNumThreads = sessionOption.IntraOpNumThreads;
            lock (_modelLocker)
            {
                this._inferSession = new InferenceSession(trainedModel, sessionOption);
            }
            
            // Names and buffers are rebuilt the same way as in LoadNetwork, so the clone binds its
            // own arrays and not those of its source.
            _inputTensorNames = new string[] { _inputVariableName };
            _outputTensorNames = new string[] { _outputVariableName };
            // 重新构建运行时变量
            int outputDataLength = 1;
            foreach (int n in this._outputVariableShape)
            {
                outputDataLength = outputDataLength * n;
            }
            // Three floats for the {1, 3} output.
            this._detectedResultData = new float[outputDataLength];

            var inputTensor = new DenseTensor<float>(this._inputDataBuffer.AsMemory(), this._inputVariableShape, false);
            var outputTensor = new DenseTensor<float>(this._detectedResultData.AsMemory(), this._outputVariableShape, false);
            this._inputValue = FixedBufferOnnxValue.CreateFromTensor(inputTensor);
            this._outputValue = FixedBufferOnnxValue.CreateFromTensor(outputTensor);

            _inputValues = new FixedBufferOnnxValue[1] { _inputValue };
            _outputValues = new FixedBufferOnnxValue[1] { _outputValue };

            // 保存已经载入的模型数据，在OnnxRuntime中没有模型的内存数组导出接口，需要保留下载入的模型数组
            this._trainedModel = new byte[trainedModel.Length];
            // The copy lets this clone be cloned in turn.
            Buffer.BlockCopy(trainedModel, 0, _trainedModel, 0, trainedModel.Length);

            // Marks the clone as ready for PreProcess.
            this._modelLoaded = true;
        }
        #endregion
    }
}
