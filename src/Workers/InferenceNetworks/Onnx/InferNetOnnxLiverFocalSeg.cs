/*
 * Turns a 256x256 semantic segmentation output into liver lesion findings with contours.
 * ModelParamsAssign sets the model shapes, per-label lesion descriptions and per-class contour
 * filters in _segPostProcessParam. The overridden ConstructIntermediateVariables then derives
 * _labelPriorityLevel from _labelInfos, which is why the constructors call the two in that order.
 * PostProcess merges overlapping same-class contours using those priority levels, drops
 * out-of-range contours and converts each known label into a DetectedLesion. When nothing is left,
 * it falls back to a single no-abnormality result over the input ROI and contours.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxLiverFocalSeg : InferNetOnnxSemanticSegBasic
    {
        private Dictionary<int, LabelInfo> _labelInfos;
        private LabelInfo _defaultLabelInfo;

        /// <summary>
        /// Maps each label to its priority level. It is copied from _labelInfos at construction and
        /// passed to the contour merge step in PostProcess.
        /// </summary>
        private Dictionary<int, int> _labelPriorityLevel;

        #region IInferenceNetwork
        public override string HashCode => "8c96681f16c5c83a404669d43a48284d";
        public override string NetworkName => "Liver-FocalSeg.emd";
        /// <summary>
        /// Unlike the detector network, this method uses confidences as the segmentation step
        /// reports them, without any remapping.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // if one confirmed lesion area is totally covered by a lesion area of the same class, but with different lesion mask size, replace the contours with the larger one.
            var objects = InferenceNetworkUtils.SemanticSegmentationPostProcessForFocalContourMerge(new List<IDetectedObject>(base.PostProcess(image)), _modelOutputC, _imageMetas, _labelPriorityLevel);
            
            // remove contours if there are too many out-of-range area
            var detectedObjects = InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, objects, _imageMetas, 0.6f);
            var results = new List<IDetectedObject>();
            foreach (var dobj in detectedObjects)
            {
                var label       = dobj.Label;
                var confidence  = dobj.Confidence;
                var bbox        = dobj.BoundingBox;
                var contours    = dobj.Contours;
                // Same size factor as the detector: the square root of the contour box's share of
                // the image. For example, a 64x64 box in a 256x256 image gives sqrt(4096/65536) =
                // 0.25.
                var factor      = (float)Math.Sqrt(dobj.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));
                // A contour whose label has no entry in _labelInfos is dropped here.
                if (_labelInfos.ContainsKey(label))
                {
                    var labelInfo = _labelInfos[label];
                    IDetectedObject result;
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel) // the lesion type is confirmed by this network, i.e. "RoiLabel"
                    {
                        // All four table entries are RoiLabel, so currently every kept contour
                        // takes this branch. It keeps its own box and contours, and its priority
                        // scales with the size factor.
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * factor, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox, contours);
                    }
                    else // the lesion type is defined by the previous network, thus extract its contour and mix it with the "confidence measure", i.e. "BbxLabel"+"ReliableXXX"
                    {
                        // Replaces the contour's geometry with the input ROI and contours, and
                        // weights priority by confidence instead of by size.
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);
                    }
                    results.Add(result);
                }
            }
            // Guarantees a non-empty result; the fallback takes its confidence and geometry from
            // the input image.
            if (results.Count <= 0)
            {
                var labelInfo = _defaultLabelInfo;
                var confidence = image.Confidence;
                IDetectedObject result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI, image.Contours);
                results.Add(result);
            }
            return results.ToArray();
        }
        /// <summary>
        /// When a model is loaded, the copy shares the model bytes and session options; otherwise
        /// it is a fresh instance holding only parameters.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxLiverFocalSeg();
            }
            else
            {
                return new InferNetOnnxLiverFocalSeg(_trainedModel, _sessionOption);
            }
        }
        #endregion IInferenceNetwork


        #region ORT
        // Default Constructor
        public InferNetOnnxLiverFocalSeg()
        {
            // Must precede ConstructIntermediateVariables, whose override enumerates _labelInfos;
            // reversing them would hit a null dictionary and throw.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        // call this constructor when cloning
        public InferNetOnnxLiverFocalSeg(byte[] trainedModel, SessionOptions sessionOption)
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
            _inputVariableName  = "input_1:0";
            _inputAxisOrder     = EnumAxisOrder.NCHW;
            _modelInputH        = 256;
            _modelInputW        = 256;
            _modelInputC        = 3;
            _outputVariableName = "output_1:0";
            // The output is read channel-last, while the input is fed channel-first.
            _outputAxisOrder    = EnumAxisOrder.NHWC;
            // Five output channels against four lesion labels, so at least one channel index has
            // no _labelInfos entry and is never reported.
            _modelOutputC       = 5;  // the total output number
            _modelOutputH       = 256;  
            _modelOutputW       = 256; 
            #endregion ONNX Model Related

            #region Model Parameters
            _resizeMode         = EnumResizeMode.Pad;
            _meanValueType      = EnumMeanValueType.OnlyImage;
            // FixScaler is used without setting per-channel scale values, unlike the detector,
            // which sets _scaleR, _scaleG and _scaleB.
            _scaleType          = EnumScaleValueType.FixScaler;
            _normType           = EnumNormalizationType.MinMax;
            _reverseInputChannels = true;
            _useExtraBoundBoxAsRoi  = false;
            _roiExpandSize          = 0;
            _useContoursAsMask      = true;   // draw segmentation contours on Roi mask(equivalent to dilated convolution)
            _contourMaskKernelSize  = 0;      // dilate convolution kernel size
            #endregion Model Parameters

            #region Post-process Parameters
            // Same label table as the detector network; label 4 carries the larger priority
            // settings.
            _labelInfos = new Dictionary<int, LabelInfo> {
                {1, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,            1, 1, 0.21f, 0.105f, 0.799f)},
                {2, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,            2, 1, 0.21f, 0.105f, 0.799f)},
                {3, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,            3, 1, 0.21f, 0.105f, 0.799f)},
                {4, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,            4, 2, 0.43f, 0.80f,  2.499f)},
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Liver, 0, 0, 0.1f, 0.05f, 0.1f);

            // Per-class contour filters keyed like _labelInfos. Label 1 uses an Unconfirmed area
            // threshold of 50, labels 2 and 3 use 100 and label 4 uses 300. Every class drops
            // contours under 20 pixels, measured at the 256x256 net output size.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>(){
                {1, new SemanticSegmentationPostProcessParams(// CLASS FOCUS 1
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.Unconfirmed,    50.0f, -1.0f)
                }, minimumContourAreaAtNetOutputSize:    20)},// CLASS FOCUS 2
                {2, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.Unconfirmed,   100.0f, -1.0f)
                }, minimumContourAreaAtNetOutputSize:    20)},// CLASS FOCUS 3
                {3, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.Unconfirmed,   100.0f, -1.0f)
                }, minimumContourAreaAtNetOutputSize:    20)},// CLASS HEMANGIOMAHEVE
                {4, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.Unconfirmed,   300.0f, -1.0f)
                }, minimumContourAreaAtNetOutputSize:    20)}, // total 256X256 image
            };
            #endregion Post-process Parameters
        }

        /// <summary>
        /// Calls the base first so its buffers exist, then copies each label's PriorityLevel.
        /// Dictionary.Add would throw on a duplicate key, but the keys come from another
        /// dictionary, so each one is unique.
        /// </summary>
        protected override void ConstructIntermediateVariables()
        {
            base.ConstructIntermediateVariables();
            _labelPriorityLevel = new Dictionary<int, int>();
            foreach (int label in _labelInfos.Keys)
            {
                int priorityLevel = _labelInfos[label].PriorityLevel;
                _labelPriorityLevel.Add(label, priorityLevel);
            }
        }
    }
}
