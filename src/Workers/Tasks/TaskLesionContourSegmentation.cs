/*
 * Adds contours to detected lesions that arrive without one, for each image of a batch. Process
 * checks every image entry against its lesion and sends each focal lesion with no contour to its
 * organ's deep network, its organ's edge-detection method, or both. Lesions with no route are
 * passed through unchanged. Results are collected into per-batch, per-organ output lists. The
 * constructor builds one network instance per distinct network name and the two organ lookup maps
 * that Process reads. Clone duplicates that state, and Dispose releases it. Edge detection pins
 * the image buffer and hands an ROI, widened by CorrectRoi, to a native routine.
 */
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace AI.DiagSystem.Workers.Tasks
{
    public class TaskLesionContourSegmentation : ITask
    {
        /// <summary>
        /// Native edge-detection entry point. It reads the pinned pixel buffer inside roi_vec,
        /// writes points into the StructCppPoint array at contour_points, and returns the point
        /// count that the managed wrapper below reads back.
        /// </summary>
        [DllImport("BreastLesionSeg", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ContourDetectBLS(
            IntPtr img_data,
            int channels,
            int img_width,
            int img_height,
            StructCppRoiRect roi_vec,
            IntPtr contour_points);

        #region private member
        private ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> _inferNetworks = null; // the inference network.
        private ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames> _netNames = null; // the name of net to inference the smart contour of the lesion image. The net is specific for the image organ.
        private ConcurrentDictionary<EnumOrgans, EnumLesionSegMethodNames> _segMethodNames = null; // the name of the segmentation method to get the contour of the lesion image. The method is specific for the image organ.

        private int _numThreads = 1; // number of threads, default setting is 1.
        private int _boundBoxOffsetMin = 0; // the minimum pixel offset of the lesion ROI to the underlying image and would be used to correct the ROI. Default value is 0.
        private int _boundBoxOffsetMax = 0; // the maximum pixel offset of the lesion ROI to the underlying image and would be used to correct the ROI. Default value is 0.
        /// <summary>
        /// Set in the constructor to the integer midpoint of min and max. It is read only when min
        /// equals max, so it then equals both, e.g. 6 and 6 give 6.
        /// </summary>
        private int _boundBoxOffsetConst = 0; // the constant offset of the lesion ROI to the underlying image and would be used to correct the ROI. Default value is 0.
        private double _boundBoxOffsetRatio = 0.0; // the ratio of the offset to the lesion ROI size, would be used to correct the ROI. Default value is 0.
        private bool _useConstBoundBox = true; // whether use the const boundbox.
        #endregion

        #region public properties
        // The type of the task.
        public EnumTaskType TaskType
        {
            get { return EnumTaskType.LesionContourSegmentation; }
        }
        #endregion


        #region public methods
        /// <summary>
        /// Raised for the thread-count change in SetCalCore and for exceptions caught in the native
        /// contour wrapper.
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;
        /// <summary>
        /// Releases every network and clears the maps, so Process, Clone and the network accessors
        /// can't run on this instance afterwards.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("TaskLesionContourSegmentation.Dispose");
        }
        /// <summary>
        /// Runs in three passes: route each image entry, run the deep networks, then run edge
        /// detection. Outputs are appended per batch and organ in that order.
        /// </summary>
        public ITaskResult Process(ITaskInput taskInput)
        {
            // The check is on the exact runtime type, so a subclass of the expected input is
            // rejected too.
            if (taskInput.GetType() != typeof(TaskInputLesionContourSegmentation))
            {
                throw new Exception("The expected taskInput type of TaskInputLesionDetect is:" + typeof(TaskInputLesionContourSegmentation).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
            }

            TaskInputLesionContourSegmentation localTaskInput = (TaskInputLesionContourSegmentation)taskInput;

            // When this flag is false, no lesion is routed and every lesion is returned as it
            // came.
            var enableLesionSeg = localTaskInput.EnableLesionSeg;

            // output lesions
            var outLesions = new Dictionary<int, Dictionary<DetectedOrgan, List<DetectedLesion>>>(); // the output lesions.
            // Output slots are created for every batch index and organ key up front, so the later
            // appends by index never meet a missing key.
            for (int iBatch = 0; iBatch < localTaskInput.Lesions.Count; ++iBatch)
            {
                outLesions.Add(iBatch, new Dictionary<DetectedOrgan, List<DetectedLesion>>());
                foreach (DetectedOrgan detectedOrgan in localTaskInput.Lesions[iBatch].Keys)
                {
                    outLesions[iBatch].Add(detectedOrgan, new List<DetectedLesion>());
                }
            }

            //
            // process lesions with deep contour seg method
            //
            // the input contour image
            var deepContourImages = new Dictionary<EnumInferenceNetworkNames, List<TaskLesionContourSegInputImageExtraInfo>>(); // the input contour image.
            var edgeDetectContourImages = new Dictionary<EnumLesionSegMethodNames, List<TaskLesionContourSegInputImageExtraInfo>>(); // the input contour image.
            for (int iImageInfo = 0; iImageInfo < localTaskInput.ImageInfos.Count; ++iImageInfo)
            {
                var imageInfo = localTaskInput.ImageInfos[iImageInfo];
                var iBatch = imageInfo.ImageIndex;
                var detectedOrgan = imageInfo.Organ;
                var iLesion = imageInfo.LesionIndex;
                // ImageIndex, Organ and LesionIndex must point at an existing lesion in Lesions,
                // or this lookup throws before any processing.
                var lesionGt = localTaskInput.Lesions[iBatch][detectedOrgan][iLesion];
                bool isLesionAdded = false;
                // Only focal lesions that have no contour yet are routed. Lesions that already
                // carry contours, and other lesion types, fall through to the unchanged output
                // below.
                if (lesionGt.Contours.Length == 0 && lesionGt.LesionType == EnumLesionType.FocalLesion && enableLesionSeg)
                {
                    EnumInferenceNetworkNames netName;
                    if (_netNames.TryGetValue(detectedOrgan.Organ, out netName))
                    {
                        if (!deepContourImages.ContainsKey(netName)) deepContourImages.Add(netName, new List<TaskLesionContourSegInputImageExtraInfo>());
                        deepContourImages[netName].Add(localTaskInput.ImageInfos[iImageInfo]);
                        isLesionAdded = true;
                    }

                    EnumLesionSegMethodNames segMethodName;
                    // This is checked independently of the network map, so an organ present in
                    // both maps sends the same image entry down both paths, and both paths append
                    // their own output lesions.
                    if (_segMethodNames.TryGetValue(detectedOrgan.Organ, out segMethodName))
                    {
                        if (!edgeDetectContourImages.ContainsKey(segMethodName)) edgeDetectContourImages.Add(segMethodName, new List<TaskLesionContourSegInputImageExtraInfo>());
                        edgeDetectContourImages[segMethodName].Add(localTaskInput.ImageInfos[iImageInfo]);
                        isLesionAdded = true;
                    }
                }

                // Covers entries that were not eligible and eligible entries whose organ appears
                // in neither map.
                if (!isLesionAdded)
                {
                    // add lesion without deep segmentation.
                    outLesions[iBatch][detectedOrgan].Add(lesionGt);
                }
            }

            // (1): process images with deep segmentation network
            foreach (EnumInferenceNetworkNames netName in deepContourImages.Keys)
            {
                var localInputs = deepContourImages[netName];
                IInferenceNetwork localInferNetwork;
                // A name can be in _netNames but missing from _inferNetworks after
                // SetInferNetAccordingToName or a clone. In that case the whole call fails rather
                // than skipping these lesions.
                if (!_inferNetworks.TryGetValue(netName, out localInferNetwork))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName is not in the dictionary of _inferNetworks.");
                }

                for (int iData = 0; iData < localInputs.Count; ++iData)
                {
                    var info = localInputs[iData];
                    var iBatch = info.ImageIndex;
                    var detectedOrgan = info.Organ;
                    var iLesion = info.LesionIndex;
                    var lesionGt = localTaskInput.Lesions[iBatch][detectedOrgan][iLesion];

                    // The network may return several objects for one lesion; each one becomes a
                    // separate output lesion that keeps the original lesion's labels and scores.
                    // A lesion it returns nothing for is output as it came, unless the edge
                    // detection below outputs it.
                    var iobjs = localInferNetwork.Process(info.Image);
                    // When the organ also has an edge-detection method, the lesion is not passed
                    // through here, because pass (2) always appends a lesion for it.
                    if (iobjs.Length == 0 && !_segMethodNames.ContainsKey(detectedOrgan.Organ))
                    {
                        outLesions[iBatch][detectedOrgan].Add(lesionGt);
                    }
                    // Each returned object takes its box and contours from the network. Everything
                    // else is copied from the original lesion.
                    foreach (var iobj in iobjs)
                    {
                        var smartLesion = new DetectedLesion(
                            lesionGt.Scanpart,
                            lesionGt.Organ,
                            lesionGt.LesionType,
                            lesionGt.Label,
                            lesionGt.Confidence,
                            lesionGt.PriorityScore,
                            lesionGt.PriorityLevelMin,
                            lesionGt.PriorityLevelMax,
                            iobj.BoundingBox,
                            iobj.Contours);
                        outLesions[iBatch][detectedOrgan].Add(smartLesion);
                    }
                }

            }

            // (2): process images with edge detection method.
            foreach (EnumLesionSegMethodNames segMethodName in edgeDetectContourImages.Keys)
            {
                var localInputs = edgeDetectContourImages[segMethodName];
                for (int iData = 0; iData < localInputs.Count; ++iData)
                {
                    var info = localInputs[iData];
                    var img = info.Image;
                    var iBatch = info.ImageIndex;
                    var detectedOrgan = info.Organ;
                    var iLesion = info.LesionIndex;
                    var lesionGt = localTaskInput.Lesions[iBatch][detectedOrgan][iLesion];
                    // The image's ExtraBoundingBox is the region the widened ROI is clamped to in
                    // CorrectRoi.
                    var imgRoi = img.ExtraBoundingBox;
                    var lesionRoi = lesionGt.BoundingBox;
                    var correctedRoi = CorrectRoi(imgRoi, lesionRoi);
                    // Starts as no contours, so a failed or empty native call still produces a
                    // lesion, with the original box.
                    Point2D[][] contours = new Point2D[0][];
                    // BreastLesionSegBLS is the only method with an implementation. Any other name
                    // stored for an organ aborts the whole call when its lesions are reached.
                    if (segMethodName == EnumLesionSegMethodNames.BreastLesionSegBLS)
                    {
                        this.ContourDetectBLS(
                            img.Image,
                            correctedRoi,
                            out contours);
                    }
                    else
                    {
                        throw new ArgumentOutOfRangeException("segMethodName", "unexpected segMethodName:" + segMethodName.ToString() + " in TaskLesionContourSegmentation.Process.");
                    }

                    Rect lesionRoiNew;
                    if (contours.Length > 0)
                    {
                        // The new box is the union of the contour's box and the original box, so
                        // it never shrinks. For example, contour box 12..90 × 5..60 with lesion
                        // box 10..80 × 8..70 gives 10..90 × 5..70.
                        var ctrRoi = InferenceNetworkUtils.ContourBoundingBox(contours);
                        var left = Math.Min(ctrRoi.Left, lesionGt.BoundingBox.Left);
                        var top = Math.Min(ctrRoi.Top, lesionGt.BoundingBox.Top);
                        var right = Math.Max(ctrRoi.Right, lesionGt.BoundingBox.Right);
                        var bottom = Math.Max(ctrRoi.Bottom, lesionGt.BoundingBox.Bottom);
                        lesionRoiNew = new Rect(left, top, right - left, bottom - top);
                    }
                    else
                    {
                        lesionRoiNew = lesionGt.BoundingBox;
                    }


                    var smartLesion = new DetectedLesion(
                        lesionGt.Scanpart,
                        lesionGt.Organ,
                        lesionGt.LesionType,
                        lesionGt.Label,
                        lesionGt.Confidence,
                        lesionGt.PriorityScore,
                        lesionGt.PriorityLevelMin,
                        lesionGt.PriorityLevelMax,
                        lesionRoiNew,
                        contours);
                    outLesions[iBatch][detectedOrgan].Add(smartLesion);
                }
            }

            //
            // prepare the result
            //
            var resultLesions = new List<Dictionary<DetectedOrgan, List<DetectedLesion>>>();
            // Returns batches 0 to BatchSize-1 in order. This needs Lesions.Count to be at least
            // BatchSize, because outLesions only has keys for the batches in Lesions.
            for (int i = 0; i < localTaskInput.BatchSize; ++i)
            {
                resultLesions.Add(outLesions[i]);
            }

            // The success flag is always true here. Failures surface as exceptions from the passes
            // above.
            return new TaskResultLesionContourSegmentation(true, resultLesions);

        }
        /// <summary>
        /// Network instances are cloned with the given method. The offsets, the thread count and
        /// the const-box flag are copied by value, so the two tasks share no mutable state.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            // Networks are cloned one by one, and the clone gets its own copies of the organ and
            // method maps, since Dispose clears them.
            ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> clonedNets = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
            foreach (EnumInferenceNetworkNames key in _inferNetworks.Keys)
            {
                IInferenceNetwork origNet;
                if (!_inferNetworks.TryGetValue(key, out origNet))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName " + key.ToString() + " is not in the dictionary of _inferNetworks.");
                }
                if (!clonedNets.TryAdd(key, origNet.Clone(cloneMethod)))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName " + key.ToString() + " is already in the dictionary of clonedNets.");
                }
            }

            // Passes the already-derived constant offset and flag straight through instead of
            // recomputing them from min and max.
            return new TaskLesionContourSegmentation(clonedNets, new ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames>(_netNames), new ConcurrentDictionary<EnumOrgans, EnumLesionSegMethodNames>(_segMethodNames), _numThreads, _boundBoxOffsetMin, _boundBoxOffsetMax, _boundBoxOffsetConst, _boundBoxOffsetRatio, _useConstBoundBox);
        }
        #endregion

        #region public functions
        /// <summary>
        /// Builds a new list from the network dictionary's keys on every read, so changing the list
        /// does not affect the task.
        /// </summary>
        public List<EnumInferenceNetworkNames> InferNetNames
        {
            get
            {
                List<EnumInferenceNetworkNames> inferNetNames = new List<EnumInferenceNetworkNames>();
                foreach (EnumInferenceNetworkNames key in _inferNetworks.Keys)
                {
                    if (!inferNetNames.Contains(key))
                    {
                        inferNetNames.Add(key);
                    }
                }
                return inferNetNames;
            }
        }
        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            if (!_inferNetworks.ContainsKey(netName))
            {
                throw new ArgumentOutOfRangeException("netName", "Unexpected netName:" + netName.ToString() + ".");
            }
            return _inferNetworks[netName];
        }
        /// <summary>
        /// The old net is disposed before the swap when asked. TryUpdate then replaces it only if
        /// the slot still holds the instance read above, and throws otherwise.
        /// </summary>
        public void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net)
        {
            // replace the specific net.
            IInferenceNetwork localInfernet;
            if (!_inferNetworks.TryGetValue(netName, out localInfernet))
            {
                throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
            }
            if (disposeOldNet)
            {
                if (localInfernet != null)
                {
                    localInfernet.Dispose();
                }
            }
            if (!_inferNetworks.TryUpdate(netName, net, localInfernet))
            {
                throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
            }

        }
        /// <summary>
        /// The value is stored and carried into clones.
        /// </summary>
        public void SetCalCore(int calCPU)
        {
            _numThreads = calCPU;
            NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Info, "Set number of thread:" + calCPU.ToString() + " at TaskLesionContourSegmentation."));
        }
        #endregion

        #region construction
        /// <summary>
        /// Builds the networks and maps from plain dictionaries. Every organ with a network name
        /// gets a network, and organs can share one instance.
        /// </summary>
        public TaskLesionContourSegmentation(
            Dictionary<EnumOrgans, EnumInferenceNetworkNames> netNames,
            Dictionary<EnumOrgans, EnumLesionSegMethodNames> segMethodNames,
            int boundBoxOffsetMin,
            int boundBoxOffsetMax,
            double boundBoxOffsetRatio)
        {
            _boundBoxOffsetRatio = boundBoxOffsetRatio;
            _boundBoxOffsetMin = boundBoxOffsetMin;
            _boundBoxOffsetMax = boundBoxOffsetMax;
            // Integer division, e.g. min 5 and max 20 give 12. It only matters when the two are
            // equal.
            _boundBoxOffsetConst = (boundBoxOffsetMin + boundBoxOffsetMax) / 2;
            // Equal bounds mean a fixed margin. Otherwise CorrectRoi scales the margin with lesion
            // size.
            if (boundBoxOffsetMin == boundBoxOffsetMax)
            {
                _useConstBoundBox = true;
            }
            else
            {
                _useConstBoundBox = false;
            }

            // create instance of all networks which will be used.
            _inferNetworks = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
            _netNames = new ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames>();
            foreach (EnumOrgans organ in netNames.Keys)
            {
                EnumInferenceNetworkNames netName = netNames[organ];
                // A network already created for an earlier organ is reused, so several organs
                // mapped to the same name share one instance.
                if (!_inferNetworks.TryGetValue(netName, out IInferenceNetwork net))
                {
                    // create the instance.
                    switch (netName)
                    {
                        case EnumInferenceNetworkNames.InferNetONNXLesionContourSegLiver:
                            net = new Workers.InferenceNetworks.Onnx.InferNetOnnxLesionContourSegLiver();

                            break;
                        case EnumInferenceNetworkNames.InferNetONNXLesionContourSegBreast:
                            net = new Workers.InferenceNetworks.Onnx.InferNetOnnxLesionContourSegBreast();

                            break;
                        case EnumInferenceNetworkNames.InferNetONNXLesionContourSegThyroid:
                            net = new Workers.InferenceNetworks.Onnx.InferNetOnnxLesionContourSegThyroid();

                            break;
                        // Only the three ONNX contour networks are accepted. Any other name fails
                        // construction before later organs are handled.
                        default:
                            throw new ArgumentOutOfRangeException("netNames", "Unexpected net name:" + netName.ToString() + " for TaskLesionContourSegmentation.");

                    }

                    // The second lookup keeps an existing instance in place instead of overwriting
                    // it.
                    if (!_inferNetworks.TryGetValue(netName, out _))
                    {
                        _inferNetworks.TryAdd(netName, net);
                    }
                }

                if (!_netNames.TryAdd(organ, netName))
                {
                    throw new ArgumentOutOfRangeException("organ", "the organ:" + organ.ToString() + " is already in the dictionary of _netNames.");
                }
            }

            // Edge-detection methods are copied as given. An unsupported method name only fails
            // later, inside Process.
            _segMethodNames = new ConcurrentDictionary<EnumOrgans, EnumLesionSegMethodNames>();
            foreach (EnumOrgans organ in segMethodNames.Keys)
            {
                if (!_segMethodNames.TryAdd(organ, segMethodNames[organ]))
                {
                    throw new ArgumentOutOfRangeException("organ", "the organ of " + organ.ToString() + " is already in the dictionary of conSegMethodNames.");
                }
            }
        }

        // clone
        public TaskLesionContourSegmentation(
            ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> inferNets,
            ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames> netNames,
            ConcurrentDictionary<EnumOrgans, EnumLesionSegMethodNames> segMethodNames,
            int numThreads,
            int boundBoxOffsetMin,
            int boundBoxOffsetMax,
            int boundBoxOffstConst,
            double boundBoxOffsetRatio,
            bool useConstBoundBox)
        {
            // The given dictionaries are stored directly, not copied. Clone passes freshly built
            // ones for this reason.
            _inferNetworks = inferNets;
            _netNames = netNames;
            _segMethodNames = segMethodNames;
            _numThreads = numThreads;
            _boundBoxOffsetMin = boundBoxOffsetMin;
            _boundBoxOffsetMax = boundBoxOffsetMax;
            _boundBoxOffsetConst = boundBoxOffstConst;
            _boundBoxOffsetRatio = boundBoxOffsetRatio;
            _useConstBoundBox = useConstBoundBox;
        }
        #endregion

        #region private functions
        /// <summary>
        /// Disposes every non-null network, then clears and drops all three maps. Null checks make
        /// a second call harmless.
        /// </summary>
        private void DoDispose()
        {
            if (_inferNetworks != null)
            {
                foreach (EnumInferenceNetworkNames key in _inferNetworks.Keys)
                {
                    if (_inferNetworks.TryGetValue(key, out IInferenceNetwork localinferNet))
                    {
                        if (localinferNet != null)
                        {
                            localinferNet.Dispose();
                        }
                    }
                }
                _inferNetworks.Clear();
                _inferNetworks = null;
            }
            _netNames?.Clear();
            _netNames = null;
            _segMethodNames?.Clear();
            _segMethodNames = null;
        }
        /// <summary>
        /// Widens the lesion box by a margin and clamps it inside the image's region. The margin is
        /// fixed, or based on size and bounded by min and max.
        /// </summary>
        private Rect CorrectRoi(
            Rect imgRoi,
            Rect lesionRoi)
        {
            int offSet;
            if (_useConstBoundBox)
            {
                offSet = _boundBoxOffsetConst;
            }
            else
            {
                // The margin is sqrt(area) × ratio, truncated and clamped to [min, max]. For
                // example, a 100×64 lesion with ratio 0.1 gives sqrt(6400)=80, so 8, and with min
                // 5 and max 20 it stays 8.
                offSet = Math.Min(_boundBoxOffsetMax, Math.Max(_boundBoxOffsetMin, (int)(Math.Sqrt(lesionRoi.Width * lesionRoi.Height) * _boundBoxOffsetRatio)));
            }
            
            // Each edge moves outward by the margin and is then clamped into the image region.
            // With margin 8, lesion left 3 and region left 0, the left edge becomes 0 rather than
            // -5.
            var left = Math.Min(Math.Max(lesionRoi.Left - offSet, imgRoi.Left), imgRoi.Right);
            var right = Math.Min(Math.Max(lesionRoi.Right + offSet, imgRoi.Left), imgRoi.Right);
            var top = Math.Min(Math.Max(lesionRoi.Top - offSet, imgRoi.Top), imgRoi.Bottom);
            var bottom = Math.Min(Math.Max(lesionRoi.Bottom + offSet, imgRoi.Top), imgRoi.Bottom);

            // Clamping a lesion that lies wholly outside the region can put right before left.
            // Collapsing it gives width 0, which the native wrapper treats as no contour.
            if (right < left)
            {
                right = left;
            }

            if (bottom < top)
            {
                bottom = top;
            }

            var w = right - left;
            var h = bottom - top;

            return new Rect(left, top, w, h);
        }

        /// <summary>
        /// Wraps the native call. It returns true with exactly one contour when points come back,
        /// and false with an empty array on an empty ROI, a non-positive count, or an exception.
        /// </summary>
        private bool ContourDetectBLS(
            RawImage image, 
            Rect lesionRoi, 
            out Point2D[][] contours)
        {
            try
            {
                // A zero or negative area skips the native call altogether.
                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    contours = new Point2D[0][];
                    return false;
                }

                var roiRect = new StructCppRoiRect();
                roiRect.x = lesionRoi.Left;
                roiRect.y = lesionRoi.Top;
                roiRect.width = lesionRoi.Width;
                roiRect.height = lesionRoi.Height;
                // The point buffer gets one slot per ROI pixel. Only the first ptSize slots are
                // read back afterwards.
                var contourSize = roiRect.width * roiRect.height;

                var contourPtsArray = new StructCppPoint[contourSize];

                // Both arrays are pinned so the garbage collector can't move them while native
                // code holds their addresses.
                var imageHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
                var dataptr = imageHandle.AddrOfPinnedObject();

                var contourHandle = GCHandle.Alloc(contourPtsArray, GCHandleType.Pinned);
                var contourptr = contourHandle.AddrOfPinnedObject();

                // The return value is the number of contour points written; zero or a negative
                // value means no contour was found. The handles are freed even if the call throws.
                int ptSize;
                try
                {
                    ptSize = ContourDetectBLS(
                        dataptr, 
                        image.BytesPerPixel, 
                        image.Width, 
                        image.Height,
                        roiRect,
                        contourptr);
                }
                finally
                {
                    if (imageHandle.IsAllocated)
                    {
                        imageHandle.Free();
                    }

                    if (contourHandle.IsAllocated)
                    {
                        contourHandle.Free();
                    }
                }

                if (ptSize <= 0)
                {
                    contours = new Point2D[0][];
                    return false;
                }
                else
                {
                    // All returned points form a single contour, in the order the native routine
                    // wrote them.
                    contours = new Point2D[1][];

                    contours[0] = new Point2D[ptSize];
                    for (int i = 0; i < ptSize; ++i)
                    {
                        contours[0][i] = new Point2D(contourPtsArray[i].x, contourPtsArray[i].y);
                    }

                    return true;
                }
            }
            catch (Exception e)
            {
                // The error is logged and swallowed, so Process still outputs the lesion with its
                // original box and no contour.
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Error, "Error at ContourDetect", e.Message));
                contours = new Point2D[0][];
                return false;
            }
        }
        #endregion

    }
}
