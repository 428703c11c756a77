/*
 * Segments the carotid artery from a single-channel 256x256 input and reports it as an organ.
 * Loading, pre-processing and inference are inherited from InferNetOnnxSemanticSegBasic.
 * PostProcess turns each base object with label 0 into a DetectedOrgan carrying its box and
 * contours, and drops every other label. There is no fallback result, so the returned array can be
 * empty.
 */
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;
using Microsoft.ML.OnnxRuntime;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxCarotidArterySeg : InferNetOnnxSemanticSegBasic
    {
        private Dictionary<int, LabelInfo> _labelInfos;
        public override string HashCode => "0e4d656e0ede791eb97ee9c905f0f3af";
        public override string NetworkName => "OrganDetector-Neck-CarotidArterySeg.emd";

        /// <summary>
        /// The result keeps the base object's confidence, box and contours. Only the scan part and
        /// organ come from the label table.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            IDetectedObject[] detectedObjects = base.PostProcess(image);
            List<IDetectedObject> results = new List<IDetectedObject>();
            foreach (var detectedObject in detectedObjects)
            {
                int label = detectedObject.Label;
                float confidence = detectedObject.Confidence;
                Rect bbox = detectedObject.BoundingBox;
                Point2D[][] contours = detectedObject.Contours;
                if (_labelInfos.ContainsKey(label))
                {
                    LabelInfo labelInfo = _labelInfos[label];
                    IDetectedObject result = new DetectedOrgan(labelInfo.ScanPart, labelInfo.Organ, confidence, bbox, contours);
                    results.Add(result);
                }
            }
            return results.ToArray();
        }

        /// <summary>
        /// An unloaded instance clones to a fresh one. A loaded instance clones to one that builds
        /// its own session from the stored model bytes and session options.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxCarotidArterySeg();
            }
            return new InferNetOnnxCarotidArterySeg(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// ModelParamsAssign must precede ConstructIntermediateVariables, because the buffer sizes
        /// and shapes depend on it.
        /// </summary>
        public InferNetOnnxCarotidArterySeg() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        public InferNetOnnxCarotidArterySeg(byte[] trainedModel, SessionOptions sessionOption) : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }

        /// <summary>
        /// Single-channel input and output, both 256x256, resized and mean-subtracted with no
        /// scaling.
        /// </summary>
        private void ModelParamsAssign()
        {
            this._inputVariableName = "Input3";
            this._inputAxisOrder = EnumAxisOrder.Chw;
            this._modelInputH = 256;
            this._modelInputW = 256;
            this._modelInputC = 1;
            this._outputVariableName = "StableSigmoid2537_Output_0";
            this._outputAxisOrder = EnumAxisOrder.Chw;
            this._modelOutputC = 1;
            this._modelOutputH = 256;
            this._modelOutputW = 256;
            this._resizeMode = EnumResizeMode.Resize;
            this._meanValueType = EnumMeanValueType.MeanValue;
            this._scaleType = EnumScaleValueType.No;
            this._normType = EnumNormalizationType.PerChannel;

            // The one output label is 0, mapped to the carotid artery organ in the neck. The label
            // value stored in it is the numeric value of EnumOrgans.CarotidArtery.
            this._labelInfos = new Dictionary<int, LabelInfo>
            {
                { 0, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck, EnumOrgans.CarotidArtery, (int)EnumOrgans.CarotidArtery, 0, 0.1f, 0.05f, 0.1f) },
            };
            // Keyed by label 0 to match _labelInfos, so the base post-processing applies these
            // parameters to the organ mask.
            this._segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>
            {
                { 0, new SemanticSegmentationPostProcessParams(
                        new List<LesionAreaSelectInfo >{
                            new LesionAreaSelectInfo(EnumLesionAreaThresholdType.ThresholdType_Ratio, 500, -1),
                        },
                    1)
                }
            };
        }
    }
}
