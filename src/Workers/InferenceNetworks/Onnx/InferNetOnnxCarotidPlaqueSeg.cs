/*
 * Segments carotid plaque and returns it as focal lesions in the neck. The base class produces the
 * objects, contours falling outside the allowed range are removed, and each label-1 object becomes
 * a DetectedLesion whose priority scales with its size. Each organ contour in the input image is
 * then reconciled with the lesion list, and the updated contours are written back into
 * image.Contours. When no lesion remains, one default result is returned, with a mapped confidence
 * and the image contours.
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
    public class InferNetOnnxCarotidPlaqueSeg : InferNetOnnxSemanticSegBasic
    {
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _defaultConfidenceInfo;
        public override string HashCode => "e760b695878f33f75beca296a5844954";
        public override string NetworkName => "OutputHead-Carotid-PlaqueSeg.emd";

        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            List<IDetectedObject> detectedObjectsList = new List<IDetectedObject>(base.PostProcess(image));
            // Uses the _imageMetas filled during base pre-processing, so PreProcess must have run
            // for this same image.
            List<IDetectedObject> detectedObjectsListNew = InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, detectedObjectsList, _imageMetas, 0.1f);
            List<IDetectedObject> results = new List<IDetectedObject>();
            foreach (var detectedObject in detectedObjectsListNew)
            {
                int label = detectedObject.Label;
                float confidence = detectedObject.Confidence;
                Rect bbox = detectedObject.BoundingBox;
                Point2D[][] contours = detectedObject.Contours;

                // Despite its name, this is the square root of the box's share of the image area.
                // For example, a 100x50 box in a 500x400 image gives sqrt(5000/200000) =
                // sqrt(0.025), about 0.158, so the priority is about 0.21*0.158 = 0.033.
                var detArea = (float)Math.Sqrt(detectedObject.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));
                if (_labelInfos.ContainsKey(label))
                {
                    LabelInfo labelInfo = _labelInfos[label];
                    IDetectedObject result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence,
                     labelInfo.PriorityWeight * detArea, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox, contours);
                    results.Add(result);
                }
            }

            // The helper receives the results both as input and by ref, so after each organ
            // contour it may replace or prune the list. Writing contoursNew back changes the
            // caller's image.Contours.
            for (int iObj = 0; iObj < image.Contours.Length; ++iObj)
            {
                int width = image.Image.Width;
                int height = image.Image.Height;
                var contoursNew = image.Contours[iObj];
                InferenceNetworkUtils.CompleteOrganOrPruneLesionContour(width, height, image.Contours[iObj], results, true, ref contoursNew, ref results);
                image.Contours[iObj] = contoursNew;
            }
            // The fallback runs only after the organ loop, so a list pruned to empty also gets the
            // default result. It uses the contours that may have just been rewritten.
            if (results.Count <= 0)
            {
                // The raw image confidence is passed through _defaultConfidenceInfo, and the
                // priority is then 0.1 times the mapped value.
                var conf = _defaultConfidenceInfo.CalculateMappedConfidence(image.Confidence);
                IDetectedObject result = new DetectedLesion(_defaultLabelInfo.ScanPart, _defaultLabelInfo.Organ, _defaultLabelInfo.LesionType, _defaultLabelInfo.Label, conf,
                    _defaultLabelInfo.PriorityWeight * conf, _defaultLabelInfo.PriorityLevelMin, _defaultLabelInfo.PriorityLevelMax, image.ROI, image.Contours);
                results.Add(result);
            }

            return results.ToArray();
        }

        /// <summary>
        /// An unloaded instance clones to a fresh one. A loaded instance clones to one with its own
        /// session, built from the stored model bytes.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxCarotidPlaqueSeg();
            }
            return new InferNetOnnxCarotidPlaqueSeg(_trainedModel, _sessionOption);
        }

        /// <summary>
        /// ModelParamsAssign must run before ConstructIntermediateVariables, because the buffer
        /// sizes come from it.
        /// </summary>
        public InferNetOnnxCarotidPlaqueSeg() : base()
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        public InferNetOnnxCarotidPlaqueSeg(byte[] trainedModel, SessionOptions sessionOption) : base()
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
            this._outputVariableName = "740";
            this._outputAxisOrder = EnumAxisOrder.Chw;
            this._modelOutputC = 2;
            this._modelOutputH = 256;
            this._modelOutputW = 256;
            // Three-channel 256x256 input, stretched, mean-subtracted and divided by 255 per
            // channel, with the channel order reversed. The output has 2 channels.
            this._resizeMode = EnumResizeMode.Stretch;
            this._meanValueType = EnumMeanValueType.MeanValue;
            this._scaleType = EnumScaleValueType.Divide;
            this._scaleR = 255;
            this._scaleG = 255;
            this._scaleB = 255;
            this._normType = EnumNormalizationType.PerChannel;
            this._reverseInputChannels = true;
            this._roiExpandSize = 40;
            this._useExtraBoundBoxAsRoi = false;
            // Label 1 is the only one mapped, as a focal plaque lesion.
            this._labelInfos = new Dictionary<int, LabelInfo>
            {
                // plaque
                { 1, new LabelInfo(EnumLabelType.RoiLabel, EnumLesionType.FocalLesion, EnumScanParts.Neck, EnumOrgans.CarotidArtery, 1, 1, 0.21f, 0.105f, 0.799f) },
            };
            // Keyed by label 1 to match _labelInfos.
            this._segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>
            {
                //plaque
                { 1, new SemanticSegmentationPostProcessParams(
                        new List<LesionAreaSelectInfo >{
                            new LesionAreaSelectInfo(EnumLesionAreaThresholdType.ThresholdType_Ratio, 50, -1),
                        },
                    5)
                }
            };

            // The default result's scan part is EnumScanParts.CarotiArtery, while the label-1
            // lesions use EnumScanParts.Neck.
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.CarotiArtery, EnumOrgans.CarotidArtery, 0, 0, 0.1f, 0.05f, 0.1f);
            _defaultConfidenceInfo = new ConfidenceInfo(0.5f, 1f, 0.5f, 0.9f);
        }
    }
}
