/*
 * Turns a 256x256 neck segmentation into thyroid and carotid artery findings. ModelParamsAssign
 * fixes the model shapes, the label table and the per-class contour filters. PostProcess runs the
 * generic segmentation post-process directly on the raw output buffer _detectedResultData instead
 * of going through the base PostProcess. It then wraps each result that has a known label as a
 * DetectedOrgan. Two labels map to each organ, so one image can yield several results for the same
 * organ, and an image with nothing found yields an empty array.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxOrganDetectorThyroidCarotidArtery : InferNetOnnxSemanticSegBasic
    {
        /// <summary>
        /// Labels 1 and 2 both map to the thyroid, and labels 3 and 4 both map to the carotid
        /// artery; PostProcess reads only ScanPart and Organ from each entry.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;

        #region IInferenceNetwork
        public override string HashCode => "bf857c4988c8330ac93105a92be31a4e";
        public override string NetworkName => "OrganDetector-Thyroid-CarotidArtery.emd";
        /// <summary>
        /// The image argument is not read here. Results come only from state held by the instance:
        /// the raw output in _detectedResultData and the _imageMetas.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            // The axis order and channel count tell the generic routine how to index the flat raw
            // buffer, and _segPostProcessParam supplies the per-class filters.
            var objects             = InferenceNetworkUtils.GenericSemanticSegmentationPostProcess(_detectedResultData, _outputAxisOrder, _imageMetas, _modelOutputC, _segPostProcessParam, true);
            var results = new List<IDetectedObject>();
            foreach (var dobj in objects)
            {
                var label       = dobj.Label;
                var confidence  = dobj.Confidence;
                var bbox        = dobj.BoundingBox;
                var contours    = dobj.Contours;
                if (_labelInfos.ContainsKey(label))
                {
                    var labelInfo = _labelInfos[label];
                    var result = new DetectedOrgan(labelInfo.ScanPart, labelInfo.Organ, confidence, bbox, contours);
                    results.Add(result);
                }
            }
            return results.ToArray();
        }
        /// <summary>
        /// When a model is loaded, the copy shares the model bytes and session options; otherwise
        /// it is a fresh parameter-only instance.
        /// </summary>
        public override IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxOrganDetectorThyroidCarotidArtery();
            }
            else
            {
                return new InferNetOnnxOrganDetectorThyroidCarotidArtery(_trainedModel, _sessionOption);
            }
        }
        #endregion IInferenceNetwork


        #region ORT
        // Default Constructor
        public InferNetOnnxOrganDetectorThyroidCarotidArtery()
        {
            // Parameters are assigned first so that ConstructIntermediateVariables sees this
            // network's shapes and settings.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        // call this constructor when cloning
        public InferNetOnnxOrganDetectorThyroidCarotidArtery(byte[] trainedModel, SessionOptions sessionOption)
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
            _modelInputH        = 256;
            _modelInputW        = 256;
            _modelInputC        = 3;
            // The output is selected by its graph node name, so this value must match the exported
            // model exactly.
            _outputVariableName = "755";
            _outputAxisOrder    = EnumAxisOrder.NCHW;
            // Six output channels against four labels, so at least two channel indices have no
            // _labelInfos entry and are never reported.
            _modelOutputC       = 6;  // the total output number
            _modelOutputH       = 256;  
            _modelOutputW       = 256; 
            #endregion ONNX Model Related

            #region Model Parameters
            _resizeMode         = EnumResizeMode.Pad;
            _meanValueType      = EnumMeanValueType.OnlyImage;
            // Each RGB channel is scaled by 255 using the per-channel values below.
            _scaleType          = EnumScaleValueType.RGB;
            _scaleR             = 255.0f;
            _scaleG             = 255.0f;
            _scaleB             = 255.0f;
            _normType           = EnumNormalizationType.MinMax;
            _reverseInputChannels = true;
            _labelInfos = new Dictionary<int, LabelInfo> {
                {1, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck,        EnumOrgans.Thyroid,        (int)EnumOrgans.Thyroid, 0, 0.1f, 0.05f, 0.1f)},
                {2, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck,        EnumOrgans.Thyroid,        (int)EnumOrgans.Thyroid, 0, 0.1f, 0.05f, 0.1f)},
                {3, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck,        EnumOrgans.CarotidArtery,  (int)EnumOrgans.CarotidArtery, 0, 0.1f, 0.05f, 0.1f)},
                {4, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Neck,        EnumOrgans.CarotidArtery,  (int)EnumOrgans.CarotidArtery, 0, 0.1f, 0.05f, 0.1f)}                
            };
            // Thyroid labels use an AreaPortion first value of 0.04 and carotid labels 0.01, all
            // with a second value of 1.0. Labels 1 and 3 require a minimum contour area of 2
            // pixels at net output size, while labels 2 and 4 accept 1.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>(){
                {1, new SemanticSegmentationPostProcessParams(// THYROID               
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.04f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    2)},// THYROID
                {2, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.04f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)},// CAROTID AND&ARTERY
                {3, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.01f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    2)},// CAROTID AND&ARTERY
                {4, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.01f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)}
            };
            #endregion Model Parameters
        }
    }
}
