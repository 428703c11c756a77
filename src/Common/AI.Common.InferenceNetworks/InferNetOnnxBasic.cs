/*
 * Wraps one ONNX Runtime session for a model with one float input and one float output, and runs
 * it over two buffers that are bound once per load. A derived class fills the model-description
 * and preprocessing fields and calls ConstructIntermediateVariables, which builds the MoldedImage,
 * the input array and the tensor shapes. Only then can LoadNetwork create the session and bind
 * _netInputData and _detectedResultData to it. Each image then goes through PreProcess, which
 * molds it and copies it into the input array, RunModel, which fills the output array in place,
 * and the derived PostProcess, which reads that array. _modelLocker keeps runs, reloads and
 * disposal from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// What the classifier, segmentation and detector networks share: the settings a network
    /// class gives its model, loading the model into an ONNX Runtime session over fixed input and
    /// output buffers, molding the input, running, cloning and disposing. A derived class sets the
    /// fields, then calls ConstructIntermediateVariables, and for a clone
    /// ConstructClonedModelRelatedVariables.
    /// </summary>
    public abstract class InferNetOnnxBasic : IInferenceNetwork
    {
        #region model description

        protected string _inputVariableName;
        protected EnumAxisOrder _inputAxisOrder;
        protected int _modelInputH;
        protected int _modelInputW;
        protected int _modelInputC;
        protected string _outputVariableName;
        protected EnumAxisOrder _outputAxisOrder;
        /// <summary>
        /// An output dimension left at 0 is dropped from the output shape, so a classifier can give
        /// only its class count.
        /// </summary>
        protected int _modelOutputC;
        protected int _modelOutputH;
        protected int _modelOutputW;

        #endregion

        #region preprocessing

        protected EnumResizeMode _resizeMode;
        protected EnumMeanValueType _meanValueType;
        protected float _meanR;
        protected float _meanG;
        protected float _meanB;
        protected EnumScaleValueType _scaleType;
        /// <summary>
        /// The scales start at 1, so an unset scale under the Divide scale type leaves values
        /// undivided instead of dividing by zero.
        /// </summary>
        protected float _scaleR = 1;
        protected float _scaleG = 1;
        protected float _scaleB = 1;
        protected EnumNormalizationType _normType;
        protected bool _reverseInputChannels;
        protected bool _useExtraBoundBoxAsRoi;
        protected int _roiExpandSize;
        protected bool _useContoursAsMask;
        protected int _contourMaskKernelSize;
        protected MoldedImageMetas _imageMetas;

        #endregion

        #region ONNX Runtime state

        /// <summary>
        /// PreProcess reads this flag outside the lock, which is why it is volatile. It turns true
        /// only after the session and buffers are bound.
        /// </summary>
        protected volatile bool _modelLoaded;
        protected readonly object _modelLocker = new object();
        /// <summary>
        /// A private copy of the model bytes, kept so a clone can build its own session from them.
        /// </summary>
        protected byte[] _trainedModel;
        protected SessionOptions _sessionOption;
        protected InferenceSession _inferSession;
        protected string[] _inputTensorNames;
        protected string[] _outputTensorNames;
        protected int[] _inputVariableShape;
        protected int[] _outputVariableShape;
        protected FixedBufferOnnxValue _inputValue;
        protected FixedBufferOnnxValue _outputValue;
        protected FixedBufferOnnxValue[] _inputValues;
        protected FixedBufferOnnxValue[] _outputValues;
        /// <summary>
        /// The output tensor wraps this array, so after RunModel it holds the model's output for
        /// PostProcess to read.
        /// </summary>
        protected float[] _detectedResultData;

        private MoldedImage _moldedImage;
        /// <summary>
        /// The input tensor wraps this array. PreProcess therefore copies into it instead of
        /// replacing it, so the bound buffer sees the new values.
        /// </summary>
        private float[] _netInputData;

        #endregion

        public abstract string HashCode { get; }
        public abstract string NetworkName { get; }
        public bool ModelLoaded => _modelLoaded;
        public abstract IInferenceNetwork Clone(EnumCloneMethod cloneMethod);
        public abstract IDetectedObject[] PostProcess(InferenceNetworkInputImage image);

        /// <summary>
        /// Loads the model on the CPU with the thread count the core holds, checks its input and
        /// output names and shapes against the class's settings and binds the buffers.
        /// </summary>
        public virtual void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device), "The expected type of device is:" + EnumDeviceType.CPU + ",but got:" + device + ".");
            }
            // The core's NumThreads setting sizes both the inter-op and the intra-op thread pools.
            int numThreads = Convert.ToInt32(core.GetConfig(EnumInferCoreConfigKey.NumThreads, device));
            // Options from an earlier load are disposed before they are replaced.
            _sessionOption?.Dispose();
            _sessionOption = new SessionOptions { InterOpNumThreads = numThreads, IntraOpNumThreads = numThreads };
            lock (_modelLocker)
            {
                // On a reload, the old session and its pinned buffers are released before new ones
                // are made.
                if (_modelLoaded)
                {
                    DisposeSession();
                }
                _inferSession = new InferenceSession(trainedNetwork, _sessionOption);
                _inputTensorNames = new[] { _inputVariableName };
                _outputTensorNames = new[] { _outputVariableName };
                // Compares the model's names and shapes with those built by
                // ConstructIntermediateVariables, which must therefore have run before this call.
                InferenceNetworkUtils.CheckOnnxModel(_inferSession, _inputTensorNames, _outputTensorNames, new List<int[]> { _inputVariableShape }, new List<int[]> { _outputVariableShape });
                BindBuffers();
            }
            _trainedModel = (byte[])trainedNetwork.Clone();
            // The flag is set only after the session and buffers are bound.
            _modelLoaded = true;
        }

        /// <summary>
        /// Molds the image into the bound input buffer.
        /// </summary>
        public virtual void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }
            _imageMetas = _moldedImage.Process(image);
            Array.Copy(_moldedImage.DataBuffer, _netInputData, _netInputData.Length);
        }

        /// <summary>
        /// Runs the model; the output lands in _detectedResultData.
        /// </summary>
        public virtual void RunModel()
        {
            // The lock keeps a run from overlapping a reload or Dispose, either of which would
            // swap or free the session and buffers.
            lock (_modelLocker)
            {
                _inferSession.Run(_inputTensorNames, _inputValues, _outputTensorNames, _outputValues);
            }
        }

        public virtual IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            // The order matters: PostProcess reads the output array that RunModel filled, and
            // detectors also read the metas that PreProcess stored.
            PreProcess(image);
            RunModel();
            return PostProcess(image);
        }

        public void Dispose()
        {
            lock (_modelLocker)
            {
                // A second Dispose finds the flag false and frees nothing.
                if (_modelLoaded)
                {
                    DisposeSession();
                }
                _modelLoaded = false;
            }
        }

        /// <summary>
        /// Builds the input mold, the input buffer and the tensor shapes: [1,C,H,W] or [1,H,W,C]
        /// by the axis order, output dimensions that are 0 left out.
        /// </summary>
        protected virtual void ConstructIntermediateVariables()
        {
            _moldedImage = new MoldedImage(_modelInputH, _modelInputW, _modelInputC, _resizeMode, _meanValueType, _meanR, _meanG, _meanB, _scaleType, _scaleR, _scaleG, _scaleB,
                _normType, _reverseInputChannels, _inputAxisOrder, _useExtraBoundBoxAsRoi, _roiExpandSize, _useContoursAsMask, _contourMaskKernelSize);
            _netInputData = new float[_modelInputH * _modelInputW * _modelInputC];
            // For NCHW with a 3-channel 224 by 224 input this gives [1, 3, 224, 224].
            _inputVariableShape = _inputAxisOrder == EnumAxisOrder.NCHW
                ? new[] { 1, _modelInputC, _modelInputH, _modelInputW }
                : new[] { 1, _modelInputH, _modelInputW, _modelInputC };
            var outputDims = _outputAxisOrder == EnumAxisOrder.NCHW
                ? new[] { _modelOutputC, _modelOutputH, _modelOutputW }
                : new[] { _modelOutputH, _modelOutputW, _modelOutputC };
            // Example: an NCHW output with C = 4 and H = W = 0 becomes [1, 4]. One with C = 2 and
            // H = W = 128 becomes [1, 2, 128, 128].
            _outputVariableShape = new[] { 1 }.Concat(outputDims.Where(d => d != 0)).ToArray();
        }

        /// <summary>
        /// Makes a loaded clone: a session of its own over the given model bytes.
        /// </summary>
        protected virtual void ConstructClonedModelRelatedVariables(byte[] trainedModel, SessionOptions sessionOption)
        {
            _sessionOption = new SessionOptions { InterOpNumThreads = sessionOption.InterOpNumThreads, IntraOpNumThreads = sessionOption.IntraOpNumThreads };
            lock (_modelLocker)
            {
                // The clone gets a session of its own built from the source's bytes, so its runs
                // use its own buffers and lock.
                _inferSession = new InferenceSession(trainedModel, sessionOption);
                _inputTensorNames = new[] { _inputVariableName };
                _outputTensorNames = new[] { _outputVariableName };
                BindBuffers();
            }
            _trainedModel = (byte[])trainedModel.Clone();
            _modelLoaded = true;
        }

        private void BindBuffers()
        {
            // Sized by the product of the output shape; for example, [1, 4] gives 4 floats.
            _detectedResultData = new float[_outputVariableShape.Aggregate(1, (a, b) => a * b)];
            // The fixed values are made over the arrays themselves, so the model reads
            // _netInputData and writes _detectedResultData without any copy.
            _inputValue = FixedBufferOnnxValue.CreateFromTensor(new DenseTensor<float>(_netInputData, _inputVariableShape));
            _outputValue = FixedBufferOnnxValue.CreateFromTensor(new DenseTensor<float>(_detectedResultData, _outputVariableShape));
            _inputValues = new[] { _inputValue };
            _outputValues = new[] { _outputValue };
        }

        private void DisposeSession()
        {
            // Frees the session and the two pinned values. The arrays remain and are bound again
            // by the next BindBuffers.
            _inferSession?.Dispose();
            _inputValue?.Dispose();
            _outputValue?.Dispose();
        }
    }
}
