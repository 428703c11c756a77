/*
 * Classifies a 224x224 image into a scan body part. PostProcess takes the first result from the
 * base classifier and maps its label 0, 1 or 2 to breast, abdomen or neck, carrying over the
 * confidence and the input ROI. Any other label becomes EnumScanParts.Null with zero confidence,
 * and exactly one result is always returned.
 */
using System;
using Microsoft.ML.OnnxRuntime;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxScanPartClrBreastAbdomenNeck : InferNetOnnxClassifierBasic
    {
        #region IInferenceNetwork
        public override string HashCode => "20375d7171837c2a303770edbb7ba41e";
        public override string NetworkName => "ScanBodyPartsFiveClassifier-Breast-Abdomen-Neck.emd";
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // Assumes the base classifier returns at least one item and that the first is a
            // DetectedObject; otherwise the indexing or the cast throws.
            var currentResult = (DetectedObject)base.PostProcess(image)[0];
            DetectedScanPart detectedScanPart; 
            switch (currentResult.Label)
            {
                case 0: // breast
                    detectedScanPart = new DetectedScanPart(EnumScanParts.Breast, currentResult.Confidence, image.ROI);
                break;
                case 1: // abdomen
                    detectedScanPart = new DetectedScanPart(EnumScanParts.Abdomen, currentResult.Confidence, image.ROI);
                break;
                case 2: // neck
                    detectedScanPart = new DetectedScanPart(EnumScanParts.Neck, currentResult.Confidence, image.ROI);
                break;
                // Labels 3 and 4 of the five outputs land here; their confidence is discarded and
                // replaced with 0.
                default: // some wrong part, such as leg/cardiac/fetus/chest etc.
                    detectedScanPart = new DetectedScanPart(EnumScanParts.Null, 0.0f, image.ROI);
                break;
            }
            return new IDetectedObject[]{detectedScanPart};
        }
        /// <summary>
        /// When a model is loaded, the copy shares the model bytes and session options; otherwise
        /// it is a fresh parameter-only instance.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxScanPartClrBreastAbdomenNeck();
            }
            else
            {
                return new InferNetOnnxScanPartClrBreastAbdomenNeck(_trainedModel, _sessionOption);
            }
        }
        #endregion IInferenceNetwork


        #region ORT
        // Default Constructor
        public InferNetOnnxScanPartClrBreastAbdomenNeck()
        {
            // Parameters are assigned first so that ConstructIntermediateVariables sees this
            // network's shapes and settings.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        // call this constructor when cloning
        public InferNetOnnxScanPartClrBreastAbdomenNeck(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Runs last to attach the given model bytes and session options.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }
        #endregion ORT

        private void ModelParamsAssign()
        {
            #region ONNX Model Related
            _inputVariableName  = "input.1";
            _inputAxisOrder     = EnumAxisOrder.NCHW;
            _modelInputH        = 224;
            _modelInputW        = 224;
            _modelInputC        = 3;
            _outputVariableName = "532";
            _outputAxisOrder    = EnumAxisOrder.NCHW;
            // Five classes, of which PostProcess maps only the first three to a body part; the
            // rest are reported as Null.
            _modelOutputC       = 5;  // the total output number
            _modelOutputH       = 0;  // not used
            _modelOutputW       = 0;  // not used
            #endregion ONNX Model Related

            #region Model Parameters
            _resizeMode         = EnumResizeMode.Pad;
            _meanValueType      = EnumMeanValueType.OnlyImage;
            _scaleType          = EnumScaleValueType.RGB;
            _scaleR             = 255.0f;
            _scaleG             = 255.0f;
            _scaleB             = 255.0f;
            _normType           = EnumNormalizationType.MinMax; // ToTensor
            _reverseInputChannels = true; // BGR2RGB
            #endregion Model Parameters
        }
    }
}
