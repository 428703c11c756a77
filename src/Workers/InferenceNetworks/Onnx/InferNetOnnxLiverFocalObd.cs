/*
 * Turns raw detections from a 320x320 object-detection model into liver lesion findings. Each
 * constructor first fills the model and post-processing settings in ModelParamsAssign and then
 * builds the base class's working buffers. PostProcess runs the base detector decoding and drops
 * detections that fall too far outside the image metadata range. It then remaps each confidence
 * and looks each label up in _labelInfos. When nothing survives, it returns a single
 * no-abnormality result covering the input ROI, so the output array always has at least one
 * element.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxLiverFocalObd : InferNetOnnxObjectDetectorYOLOBasic
    {
        /// <summary>
        /// Maps a model label to the lesion description attached to it; PostProcess drops any
        /// detection whose label has no entry here.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;
        /// <summary>
        /// Used only when no labelled detection survives, to report the whole input ROI as showing
        /// no obvious abnormality.
        /// </summary>
        private LabelInfo _defaultLabelInfo;
        /// <summary>
        /// Remaps raw model confidences before they are reported; both kept detections and the
        /// fallback result pass through it.
        /// </summary>
        private ConfidenceInfo _confidenceInfo;

        #region IInferenceNetwork
        public override string HashCode => "6465d52112997cad10c720e2fcf6ecb3";
        public override string NetworkName => "Liver-FocalObd.emd";
        /// <summary>
        /// Out-of-range removal runs on the base results before any label lookup, so a detection
        /// removed there never reaches the output, even when its label is known.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            var detectedObjects = new List<IDetectedObject>(base.PostProcess(image));
            // Keeps only detections that pass the out-of-range check against _imageMetas with a
            // 0.6 ratio, the same value the segmentation network passes.
            var keptObjects = InferenceNetworkUtils.PostProcessRemoveOutOfRangeContours(image, detectedObjects, _imageMetas, 0.6f);
            var results = new List<IDetectedObject>();
            foreach (var dobj in keptObjects)
            {
                var label       = dobj.Label;
                var confidence  = _confidenceInfo.CalculateMappedConfidence(dobj.Confidence);
                var bbox        = dobj.BoundingBox;
                // Square root of the box's share of the image area, so the weight follows side
                // length rather than area. For a 100x100 box in a 400x400 image the ratio is
                // 10000/160000 = 0.0625, giving a factor of 0.25. The 1.0f makes the integer area
                // division a float division.
                var factor      = (float)Math.Sqrt(dobj.BoundingBox.Area * 1.0f / (image.Image.Width * image.Image.Height));
                if (_labelInfos.ContainsKey(label))
                {
                    var labelInfo = _labelInfos[label];
                    IDetectedObject result;
                    if (labelInfo.LabelType == EnumLabelType.RoiLabel) // the lesion type is confirmed by this network, i.e. "RoiLabel"
                    {
                        // Priority scales with lesion size: with a factor of 0.25 the result gets
                        // a quarter of the label's PriorityWeight. Every entry in _labelInfos is a
                        // RoiLabel, so with the current table this branch handles all kept
                        // detections.
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * factor, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, bbox);
                    }
                    else // the lesion type is defined by the previous network, thus extract its contour and mix it with the "confidence measure", i.e. "BbxLabel"+"ReliableXXX"
                    {
                        // Reports the whole input ROI instead of the detection box, and weights
                        // priority by the mapped confidence instead of by size.
                        result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                    }
                    results.Add(result);
                }
            }
            // Fallback so callers always receive one result; its confidence is the input image's
            // own confidence, remapped the same way as detections.
            if (results.Count <= 0)
            {
                var labelInfo = _defaultLabelInfo;
                var confidence  = _confidenceInfo.CalculateMappedConfidence(image.Confidence);
                IDetectedObject result = new DetectedLesion(labelInfo.ScanPart, labelInfo.Organ, labelInfo.LesionType, labelInfo.Label, confidence, labelInfo.PriorityWeight * confidence, labelInfo.PriorityLevelMin, labelInfo.PriorityLevelMax, image.ROI);
                results.Add(result);
            }
            return results.ToArray();
        }
        /// <summary>
        /// When a model is loaded, the copy shares the model bytes and session options through the
        /// second constructor; otherwise it is a fresh instance holding only parameters.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxLiverFocalObd();
            }
            else
            {
                return new InferNetOnnxLiverFocalObd(_trainedModel, _sessionOption);
            }
        }
        #endregion IInferenceNetwork


        #region ORT
        // Default Constructor
        public InferNetOnnxLiverFocalObd()
        {
            // Parameters are assigned first so that ConstructIntermediateVariables sees this
            // network's shapes and settings.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        // call this constructor when cloning
        public InferNetOnnxLiverFocalObd(byte[] trainedModel, SessionOptions sessionOption)
        {
            ModelParamsAssign();
            ConstructIntermediateVariables();
            // Runs last, after the buffers exist, to attach the given model bytes and session
            // options.
            ConstructClonedModelRelatedVariables(trainedModel, sessionOption);
        }
        #endregion ORT

        private void ModelParamsAssign()
        {
            #region ONNX Model Related
            _inputVariableName  = "images";
            _inputAxisOrder     = EnumAxisOrder.NCHW;
            _modelInputH        = 320;
            _modelInputW        = 320;
            _modelInputC        = 3;
            _outputVariableName = "output";
            _outputAxisOrder    = EnumAxisOrder.NCHW;
            // Holds the same count as _allBoxesNums below.
            _modelOutputC       = 6375; // the total output number
            _modelOutputH       = 9; // net output h
            _modelOutputW       = 0; // not used
            #endregion ONNX Model Related

            #region Model Parameters
            _resizeMode         = EnumResizeMode.Pad; // pad
            _meanValueType      = EnumMeanValueType.OnlyImage; // ToTensor
            _scaleType          = EnumScaleValueType.RGB; // ToTensor
            _scaleR             = 255.0f;
            _scaleG             = 255.0f;
            _scaleB             = 255.0f;
            _normType           = EnumNormalizationType.MinMax; // ToTensor
            _reverseInputChannels = false; // BGR2RGB

            _resultDataLength   = 6; // The length of output value array for each sample, i.e. the combination number of "BoundingBox + Class Vector/Class Label + Presence Confidence"
            _useExtraBoundBoxAsRoi  = false;
            _roiExpandSize          = 0;
            _useContoursAsMask      = true;
            _contourMaskKernelSize  = 0;

            // Decoder filtering settings: box and class confidence cut-offs of 0.8 and 0.55, a
            // top-K limit of 300 candidates, at most 5 kept detections, and 0.3 overlap thresholds
            // applied both within one class and across different classes.
            _allBoxesNums       = 6375;
            _classesNums        = 4;
            _maxDet             = 5;
            _boxConfThres       = 0.8f;
            _clsConfThres       = 0.55f;
            _postProcessTopK    = 300;
            _enableIouFilt      = true;
            _enableIosFilt      = true;
            _iouFltth           = 0.3f;
            _iosFltth           = 0.3f;
            _enableUnion        = false;
            _enableIouFiltDiffCls   = true;
            _enableIosFiltDiffCls   = true;
            _iouFltthDiffCls        = 0.3f;
            _iosFltthDiffCls        = 0.3f;
            #endregion Model Parameters

            #region Post-process Parameters
            // Four entries, matching the _classesNums count. Labels 1 to 3 share one priority
            // setting, and label 4 carries larger values.
            _labelInfos = new Dictionary<int, LabelInfo> {
                {1, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,          1, 1, 0.210f, 0.105f, 0.799f)},
                {2, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,          2, 1, 0.210f, 0.105f, 0.799f)},
                {3, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,          3, 1, 0.210f, 0.105f, 0.799f)},
                {4, new LabelInfo(EnumLabelType.RoiLabel,       EnumLesionType.FocalLesion,         EnumScanParts.Abdomen, EnumOrgans.Liver,          4, 2, 0.430f, 0.800f, 2.499f)},
            };
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Liver, 0, 0, 0.1f, 0.05f, 0.1f);
            // The same mapping applies to detection confidences and to the fallback's image
            // confidence.
            _confidenceInfo = new ConfidenceInfo(0.5f, 1.0f, 0.5f, 0.9f);
            #endregion Post-process Parameters
        }
    }
}
