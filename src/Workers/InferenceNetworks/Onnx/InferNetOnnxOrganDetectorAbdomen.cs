/*
 * Turns a single-channel 256x256 abdominal segmentation into organ findings. ModelParamsAssign
 * fixes the model shapes, the label-to-organ table and per-organ contour filters. PostProcess
 * takes the base segmentation results and wraps each one whose label is in the table as a
 * DetectedOrgan for liver, cholecyst, kidney or spleen. Labels outside the table are dropped, and
 * there is no fallback, so an image with no organ found yields an empty array.
 */
using System;
using System.Collections.Generic;
using Microsoft.ML.OnnxRuntime;
using AI.Common;
using AI.Common.InferenceNetworks;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    public class InferNetOnnxOrganDetectorAbdomen : InferNetOnnxSemanticSegBasic
    {
        /// <summary>
        /// PostProcess reads only ScanPart and Organ from each entry; the lesion and priority
        /// values play no part for organs.
        /// </summary>
        private Dictionary<int, LabelInfo> _labelInfos;

        #region IInferenceNetwork
        public override string HashCode => "a62fa82fa722a03f14dd7f8307bcbd94";
        public override string NetworkName => "OrganDetector-Abdomen.emd";
        /// <summary>
        /// Confidence, box and contours pass through unchanged from the base segmentation result.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            var detectedObjects     = base.PostProcess(image);
            var results = new List<IDetectedObject>();
            foreach (var dobj in detectedObjects)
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
                return new InferNetOnnxOrganDetectorAbdomen();
            }
            else
            {
                return new InferNetOnnxOrganDetectorAbdomen(_trainedModel, _sessionOption);
            }
        }
        #endregion IInferenceNetwork


        #region ORT
        // Default Constructor
        public InferNetOnnxOrganDetectorAbdomen()
        {
            // Parameters are assigned first so that ConstructIntermediateVariables sees this
            // network's shapes and settings.
            ModelParamsAssign();
            ConstructIntermediateVariables();
        }

        // call this constructor when cloning
        public InferNetOnnxOrganDetectorAbdomen(byte[] trainedModel, SessionOptions sessionOption)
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
            // Single-channel input, whereas the other networks alongside this one take three
            // channels.
            _modelInputC        = 1;
            // The output is selected by its graph node name, so this value must match the exported
            // model exactly.
            _outputVariableName = "583";
            _outputAxisOrder    = EnumAxisOrder.NCHW;
            // Five output channels against four organ labels, so at least one channel index has no
            // _labelInfos entry and is never reported.
            _modelOutputC       = 5;  // the total output number
            _modelOutputH       = 256;  
            _modelOutputW       = 256; 
            #endregion ONNX Model Related

            #region Model Parameters
            _resizeMode         = EnumResizeMode.Pad;
            _meanValueType      = EnumMeanValueType.OnlyImage;
            _scaleType          = EnumScaleValueType.FixScaler;
            _normType           = EnumNormalizationType.MinMax; // NOT use imagenet "std" and "mean" values for normalization, just (src-min)/max
            _reverseInputChannels = true;
            // Keys 1 to 4 line up with the _segPostProcessParam keys below. The label number
            // stored in each entry is the organ enum value cast to int.
            _labelInfos = new Dictionary<int, LabelInfo> {
                {1, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen,       EnumOrgans.Liver,   (int)EnumOrgans.Liver, 0, 0.1f, 0.05f, 0.1f)},
                {2, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen,       EnumOrgans.Cholecyst,   (int)EnumOrgans.Cholecyst, 0, 0.1f, 0.05f, 0.1f)},
                {3, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen,       EnumOrgans.Kidney,   (int)EnumOrgans.Kidney, 0, 0.1f, 0.05f, 0.1f)},
                {4, new LabelInfo(EnumLabelType.OrganLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen,       EnumOrgans.Spleen,   (int)EnumOrgans.Spleen, 0, 0.1f, 0.05f, 0.1f)}                
            };
            // Every organ uses an AreaPortion threshold whose second value is 1.0 and a minimum
            // contour area of 1 pixel at net output size. For the first value, the cholecyst gets
            // the smallest (0.01), the kidney 0.02, and liver and spleen share the largest.
            _segPostProcessParam = new Dictionary<int, SemanticSegmentationPostProcessParams>(){
                {1, new SemanticSegmentationPostProcessParams(// LIVER               
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.033333335f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)},// CHOLECYST
                {2, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.01f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)},// KIDNEY               
                {3, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.02f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)},// SPLEEN      
                {4, new SemanticSegmentationPostProcessParams(
                segLesionAreaSelectInfoList:    new List<LesionAreaSelectInfo>
                {
                    new LesionAreaSelectInfo(EnumLesionAreaThresholdType.AreaPortion,    0.033333335f, 1.0f)
                }, minimumContourAreaAtNetOutputSize:    1)}
            };
            #endregion Model Parameters
        }
    }
}
