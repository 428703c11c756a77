/*
 * Runs two thyroid sub-networks on the same image, a focal lesion detector and a diffuse
 * classifier, and merges their results into one list of findings. LoadNetwork splits one packed
 * blob into the two sub-models by size, and the constructor that takes sub-networks marks the
 * instance loaded directly. PreProcess, RunModel and PostProcess forward to both sub-networks in
 * that order. PostProcessRemoveBasedDiffuseAndFocal then uses a native contour-overlap call to
 * drop focal findings with labels 3–6 that overlap the diffuse finding. When nothing survives, a
 * single default "no obvious abnormality" lesion is returned instead.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AI.Common;
using AI.Common.Tools;
using AI.DiagSystem.Workers.TaskResults;
using static AI.Common.InferenceNetworkUtils;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    ///     Used for diffuseThyroid detection and lesion detectThyroid.
    /// </summary>
    public class InferNetOnnxLesionDetectThyroidYolo : IInferenceNetwork, IDisposable
    {
        /// <summary>
        /// Set once both sub-networks are loaded, or by the constructor that receives sub-networks.
        /// PreProcess and Clone check it, and DoDispose clears it.
        /// </summary>
        private volatile bool _modelLoaded;
        /// <summary>
        /// The blob size is the only thing that tells the two sub-models apart. With true, the
        /// larger blob goes to the focal sub-network.
        /// </summary>
        private readonly bool _focalModelBiggerThanDiffuseModel = true;

        public string HashCode => "7316c7b4be74122f5cb341fabb14e952";

        public string NetworkName => "OutputHead-Thyroid-DetectorAndClassifier.emd";

        public bool ModelLoaded => _modelLoaded;

        /// <summary>
        /// Both sub-networks belong to this instance. DoDispose disposes them, including those
        /// passed in by the cloning constructor.
        /// </summary>
        private InferNetOnnxThyroidTIRadsFocalObd _thyroidFocal;
        private InferNetOnnxThyroidDiffuseClr _thyroidDiffuse;

        /// <summary>
        /// Serves two roles. Its Label marks "no finding" in both sub-networks' outputs, and its
        /// fields build the fallback lesion in PostProcess.
        /// </summary>
        private LabelInfo _defaultLabelInfo;
        private ConfidenceInfo _defaultConfidenceInfo;

        /// <summary>
        /// Native call that fills contourIouIosDistanceInfos in place and reports success as a
        /// one-byte bool. The point arrays are passed as raw pointers, so the caller must keep them
        /// pinned for the whole call.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore",
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessContourShortestDistanceAndIouIos(
            int numContourSrc1,
            IntPtr contourPointsSrc1,
            int[] contourLen1,
            IntPtr contourPointsSrc2,
            int oneContourLen2,
            int imgWidth,
            int imgHeight,
            bool contours1AsGroup,
            [In, Out]
            StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos
        );

        /// <summary>
        /// Sequential layout with Pack = 1 fixes the field order and packing: four floats followed
        /// by two ints, 24 bytes in all. Changing a field's order or type breaks marshalling of the
        /// array the native call fills.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StructCppContourIouIosDistanceInfo
        {
            public float iouRatio;
            public float ios1Ratio;
            public float ios2Ratio;
            public float shortestDistance;
            public int xDirectionDistance;
            public int yDirectionDistance;
        };

        #region IDisposable

        /// <summary>
        /// Releases both sub-networks and then suppresses finalization.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Constructors & Load & Clone

        /// <summary>
        /// Creates unloaded sub-networks, so LoadNetwork must run before PreProcess.
        /// </summary>
        public InferNetOnnxLesionDetectThyroidYolo()
        {
            ModelParamsAssign();
            _thyroidFocal = new InferNetOnnxThyroidTIRadsFocalObd();
            _thyroidDiffuse = new InferNetOnnxThyroidDiffuseClr();
        }

        /// <summary>
        /// Marks the instance loaded without any check, so the caller must pass sub-networks that
        /// are already loaded. Clone relies on this.
        /// </summary>
        public InferNetOnnxLesionDetectThyroidYolo(InferNetOnnxThyroidTIRadsFocalObd netFocal,
            InferNetOnnxThyroidDiffuseClr netDiffuse)
        {
            ModelParamsAssign();
            _thyroidFocal = netFocal;
            _thyroidDiffuse = netDiffuse;
            _modelLoaded = true;
        }

        /// <summary>
        /// Accepts CPU only and needs a blob that deserializes into exactly two models of different
        /// byte lengths. The larger one becomes the focal model because
        /// _focalModelBiggerThanDiffuseModel is true.
        /// </summary>
        public void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException(nameof(device),
                    "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" +
                    device.ToString() + ".");
            }
            var models = ModelFileHelper.DeserializeModelDatas(trainedNetwork);
            if (models.Count != 2)
            {
                throw new ArgumentException(
                    "The expected trainedNetwork is a combination of 2 subNet, but got " + models.Count.ToString() +
                    ".", nameof(trainedNetwork));
            }
            // Equal sizes are rejected because size is the only rule used to tell which blob is
            // which.
            if (models[0].Length == models[1].Length)
            {
                throw new ArgumentException("The subNet size should be diffrent from each other.", "modelSize");
            }

            byte[] focalModel, diffuseModel;
            // Example: lengths 900 and 300 send models[0] to focal and models[1] to diffuse;
            // lengths 300 and 900 take the else branch and swap them.
            if ((_focalModelBiggerThanDiffuseModel && models[0].Length > models[1].Length) ||
                (!_focalModelBiggerThanDiffuseModel && models[0].Length < models[1].Length))
            {
                // Each blob is copied into its own new array before it is handed to a sub-network.
                focalModel = new byte[models[0].Length];
                Buffer.BlockCopy(models[0], 0, focalModel, 0, models[0].Length);
                diffuseModel = new byte[models[1].Length];
                Buffer.BlockCopy(models[1], 0, diffuseModel, 0, models[1].Length);
            }
            else
            {
                focalModel = new byte[models[1].Length];
                Buffer.BlockCopy(models[1], 0, focalModel, 0, models[1].Length);
                diffuseModel = new byte[models[0].Length];
                Buffer.BlockCopy(models[0], 0, diffuseModel, 0, models[0].Length);
            }
            _thyroidFocal.LoadNetwork(core, device, focalModel);
            _thyroidDiffuse.LoadNetwork(core, device, diffuseModel);
            // Set only after both loads return. If either load throws, the flag keeps its previous
            // value.
            _modelLoaded = true;
        }

        #endregion

        #region Infer

        /// <summary>
        /// Throws if not loaded, then prepares the same image for both sub-networks.
        /// </summary>
        public void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                throw new ArgumentNullException("_inferSession",
                    "The model should be successfully loaded before use.");
            }
            _thyroidFocal.PreProcess(image);
            _thyroidDiffuse.PreProcess(image);
        }

        public void RunModel()
        {
            _thyroidFocal.RunModel();
            _thyroidDiffuse.RunModel();
        }

        /// <summary>
        /// Fixed thresholds are passed to the merge step: a focal finding is dropped at IoU ≥ 0.5
        /// or ios1 &gt; 0.6. The diffuse result must contain at least one entry, because the merge
        /// reads element 0.
        /// </summary>
        public IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            var detectedLesionsFocal = _thyroidFocal.PostProcess(image);
            var detectedLesionsDiffuse = _thyroidDiffuse.PostProcess(image);
            List<IDetectedObject> detectedLesionsFocalNormal = new List<IDetectedObject>(detectedLesionsFocal);
            List<IDetectedObject> detectedLesionsDiffuseNormal = new List<IDetectedObject>(detectedLesionsDiffuse);
            float ios1Threshold = 0.6f;
            float iouThreshold = 0.5f;
            var res = PostProcessRemoveBasedDiffuseAndFocal(detectedLesionsFocalNormal, detectedLesionsDiffuseNormal,
                _defaultLabelInfo,
                image.Image.Width, image.Image.Height, ios1Threshold, iouThreshold);
            // An empty merge result becomes one default lesion. Its confidence is the input
            // image's Confidence mapped through _defaultConfidenceInfo, its priority is
            // PriorityWeight times that confidence, and it carries the input's ROI and contours.
            if (res.Count <= 0)
            {
                var confidence = _defaultConfidenceInfo.CalculateMappedConfidence(image.Confidence);
                res.Add(new DetectedLesion(_defaultLabelInfo.ScanPart,
                    _defaultLabelInfo.Organ,
                    _defaultLabelInfo.LesionType,
                    _defaultLabelInfo.Label,
                    confidence,
                    _defaultLabelInfo.PriorityWeight * confidence,
                    _defaultLabelInfo.PriorityLevelMin,
                    _defaultLabelInfo.PriorityLevelMax,
                    image.ROI,
                    image.Contours
                ));
            }
            return res.ToArray();
        }

        /// <summary>
        /// Runs the three stages in the order they require: PreProcess, RunModel, PostProcess.
        /// </summary>
        public IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            PreProcess(image);
            RunModel();
            return PostProcess(image);
        }

        #endregion

        #region Clone

        /// <summary>
        /// An unloaded instance yields a fresh unloaded one. Otherwise each sub-network is cloned
        /// with the same method and the clones are wrapped through the loaded-state constructor.
        /// </summary>
        public IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                return new InferNetOnnxLesionDetectThyroidYolo();
            }
            InferNetOnnxThyroidTIRadsFocalObd thyroidFocalObd =
                (InferNetOnnxThyroidTIRadsFocalObd)_thyroidFocal.Clone(cloneMethod);
            InferNetOnnxThyroidDiffuseClr thyroidDiffuseClr =
                (InferNetOnnxThyroidDiffuseClr)_thyroidDiffuse.Clone(cloneMethod);
            return new InferNetOnnxLesionDetectThyroidYolo(thyroidFocalObd, thyroidDiffuseClr);
        }

        #endregion

        #region Iou

        /// <summary>
        /// Only the first diffuse entry is considered. If its label is not the default, it is kept,
        /// and each non-default focal finding with label 3–6 is tested against all of its contours.
        /// Other non-default focal labels are kept as they are. If the diffuse label is the
        /// default, the diffuse entry is omitted and every non-default focal finding is kept.
        /// </summary>
        public static List<IDetectedObject> PostProcessRemoveBasedDiffuseAndFocal(List<IDetectedObject> detectedLesionsFocal, List<IDetectedObject> detectedLesionsDiffuse, LabelInfo defaultLabelInfo, int origWidth, int origHeight, float ios1Threshold=0.6f, float iouThreshold=0.5f)
        {
            List<IDetectedObject> res = new List<IDetectedObject>();
            var detectedLesionDiffuse = detectedLesionsDiffuse[0];
            if (detectedLesionDiffuse.Label != defaultLabelInfo.Label)
            {
                res.Add(detectedLesionDiffuse);
                // Flattens the diffuse contours into one point array plus a per-contour length
                // array for the native call. Example: contours of 3 and 5 points give
                // contourLenDiffuse {3, 5} and n = 8.
                int numContourDiffuse = detectedLesionDiffuse.Contours.Length;
                int[] contourLenDiffuse = new int[numContourDiffuse];
                int n = 0;
                for (int i = 0; i < numContourDiffuse; ++i)
                {
                    int tmpLen = detectedLesionDiffuse.Contours[i].Length;
                    contourLenDiffuse[i] = tmpLen;
                    n += tmpLen;
                }
                StructMyPoint[] contourDiffuse = new StructMyPoint[n];
                int index = 0;
                for (int i = 0; i < numContourDiffuse; ++i)
                {
                    int tmpLen = detectedLesionDiffuse.Contours[i].Length;
                    for (int j = 0; j < tmpLen; ++j)
                    {
                        contourDiffuse[index] = new StructMyPoint
                        {
                            X = detectedLesionDiffuse.Contours[i][j].X,
                            Y = detectedLesionDiffuse.Contours[i][j].Y
                        };
                        ++index;
                    }
                }

                foreach (var d in detectedLesionsFocal)
                {
                    if (d.Label != defaultLabelInfo.Label)
                    {
                        // Only these four labels are checked for overlap with the diffuse region.
                        // Any other non-default focal label goes straight to the result.
                        if (d.Label == 3 || d.Label == 4 || d.Label == 5 || d.Label == 6)
                        {
                            //calculate iou of this two contour
                            bool contours1AsGroup = true;
                            StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos;
                            // contours1AsGroup is fixed true, so a single info entry covers all
                            // diffuse contours as one group. The per-contour branch is never taken
                            // here.
                            if (contours1AsGroup)
                            {
                                contourIouIosDistanceInfos = new StructCppContourIouIosDistanceInfo[1];
                            }
                            else
                            {
                                contourIouIosDistanceInfos = new StructCppContourIouIosDistanceInfo[numContourDiffuse];
                            }
                            // Entries start at zero ratios and maximal distances before the native
                            // call writes into them.
                            for (int i = 0; i < contourIouIosDistanceInfos.Length; ++i)
                            {
                                contourIouIosDistanceInfos[i] = new StructCppContourIouIosDistanceInfo
                                {
                                    iouRatio = 0.0f,
                                    ios1Ratio = 0.0f,
                                    ios2Ratio = 0.0f,
                                    shortestDistance = float.MaxValue,
                                    xDirectionDistance = int.MaxValue,
                                    yDirectionDistance = int.MaxValue,
                                };
                            }

                            StructMyPoint[] pFocal;
                            int numContourPointFocal;
                            // A focal finding with no contours is represented by its bounding box
                            // corners, in order top-left, top-right, bottom-right, bottom-left.
                            // Otherwise only its first contour is used.
                            if (d.Contours.Length == 0)
                            {
                                numContourPointFocal = 4;
                                pFocal = new StructMyPoint[]
                                {
                                    new StructMyPoint{X=d.BoundingBox.Left,Y=d.BoundingBox.Top},
                                    new StructMyPoint{X=d.BoundingBox.Right,Y=d.BoundingBox.Top},
                                    new StructMyPoint{X=d.BoundingBox.Right,Y=d.BoundingBox.Bottom},
                                    new StructMyPoint{X=d.BoundingBox.Left,Y=d.BoundingBox.Bottom}
                                };
                            }
                            else
                            {
                                var numArrayDatas = d.Contours[0].Length;
                                numContourPointFocal = numArrayDatas;
                                pFocal = new StructMyPoint[numArrayDatas];
                                for (int j = 0; j < numArrayDatas; ++j)
                                {
                                    pFocal[j] = new StructMyPoint
                                    {
                                        X = d.Contours[0][j].X,
                                        Y = d.Contours[0][j].Y
                                    };
                                }
                            }

                            // Pinning managed memory
                            GCHandle gcHandleDiffuse = GCHandle.Alloc(contourDiffuse, GCHandleType.Pinned);
                            // The pinned addresses stay valid only until Free, so both handles are
                            // released right after the native call returns.
                            IntPtr intPtrDiffuse = gcHandleDiffuse.AddrOfPinnedObject();

                            GCHandle gcHandleFocal = GCHandle.Alloc(pFocal, GCHandleType.Pinned);
                            IntPtr intPtrFocal = gcHandleFocal.AddrOfPinnedObject();

                            var calRes = PostProcessContourShortestDistanceAndIouIos(numContourDiffuse,
                                intPtrDiffuse, contourLenDiffuse, intPtrFocal, numContourPointFocal,
                                origWidth, origHeight, contours1AsGroup, contourIouIosDistanceInfos);
                            if (gcHandleDiffuse.IsAllocated)
                            {
                                gcHandleDiffuse.Free();
                            }
                            if (gcHandleFocal.IsAllocated)
                            {
                                gcHandleFocal.Free();
                            }
                            // A failed native call throws and aborts the whole post-process
                            // instead of skipping this finding.
                            if (!calRes)
                            {
                                throw new Exception(
                                    "Failed at calling " + nameof(PostProcessContourShortestDistanceAndIouIos) + ".");
                            }

                            // Note the different comparisons: IoU uses ≥ and ios1 uses >. Example:
                            // IoU 0.3 with ios1 0.7 drops the finding, while IoU 0.3 with ios1 0.6
                            // keeps it.
                            if (contourIouIosDistanceInfos[0].iouRatio >= iouThreshold)
                            {
                                continue;
                            }
                            else if (contourIouIosDistanceInfos[0].ios1Ratio > ios1Threshold)
                            {
                                continue;
                            }
                            else
                            {
                                res.Add(d);
                            }
                        }
                        else
                        {
                            res.Add(d);
                        }
                    }
                }
            }
            else
            {
                // With no diffuse finding, overlap is irrelevant, so every non-default focal
                // finding passes.
                foreach (var d in detectedLesionsFocal)
                {
                    if (d.Label != defaultLabelInfo.Label)
                    {
                        res.Add(d);
                    }
                }
            }
            return res;
        }

        #endregion

        /// <summary>
        /// Null-conditional calls let this run even if a sub-network was never assigned. Clearing
        /// the flag makes later PreProcess calls throw.
        /// </summary>
        private void DoDispose()
        {
            _thyroidFocal?.Dispose();
            _thyroidDiffuse?.Dispose();
            _modelLoaded = false;
        }

        /// <summary>
        /// Fixes the default label as an image-level "no obvious abnormality" on the thyroid in the
        /// neck scan part. The same label info is compared against in PostProcess.
        /// </summary>
        private void ModelParamsAssign()
        {
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality,
                EnumScanParts.Neck, EnumOrgans.Thyroid, 0, 0, 0.1f, 0.05f, 0.1f);
            _defaultConfidenceInfo = new ConfidenceInfo(0.5f, 1.0f, 0.5f, 0.9f);
        }
    }
}
