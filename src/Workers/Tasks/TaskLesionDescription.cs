/*
 * Attaches organ-specific descriptions to the focal lesions of a batch. It does this by calling
 * native description routines for breast, liver, thyroid and carotid plaque lesions. Process walks
 * the image entries of the input and widens each lesion box with CorrectRoi. It may run the
 * calcification network mapped to the organ, then flattens contours into pinned point arrays for
 * the native call and maps the returned integer codes to description objects. Carotid results then
 * get one stenosis rate and measuring line from a batch-wide native computation. The network
 * dictionary and organ-to-network map are shared by every call, and Dispose releases the networks
 * and drops the dictionary.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.Runtime.InteropServices;
    using AI.Common;
    using AI.Common.Log;
    using AI.DiagSystem.Workers.InferenceNetworks;
    using AI.DiagSystem.Workers.TaskInputs;
    using AI.DiagSystem.Workers.TaskResults;

    /// <summary>
    /// Task implementation whose state is the set of calcification inference networks, the
    /// organ-to-network map and the box-widening settings. Each Process call works on its own input
    /// and result objects, but all calls use the same network instances, so clones are made with
    /// Clone for separate workers.
    /// </summary>
    public class TaskLesionDescription : ITask, IDisposable
    {
        [DllImport("LesionDescription", EntryPoint = "BreastDescription", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BreastDescription(
            IntPtr img_data,
            int channels,
            int img_w,
            int img_h,
            StructCppRoiRect roi_vec,
            int num_pts,
            IntPtr contour_points,
            ref StructCppDescription lesion_descr);

        /// <summary>
        /// Native liver routine: the liver and lesion contours each arrive as one flat point array
        /// with only its total point count, and the integer codes are written into the struct
        /// passed by reference.
        /// </summary>
        [DllImport("LesionDescription", EntryPoint = "LiverDescription", CallingConvention = CallingConvention.Cdecl)]
        public static extern void LiverDescription(
            IntPtr img_data,
            int channels,
            int imgW,
            int imgH,
            StructCppRoiRect roiVec,
            int ptsNum1,
            IntPtr liverPts,
            int ptsNum2,
            IntPtr lesionPts,
            ref StructCppDescriptionLiver lesionDescr);

        /// <summary>
        /// Native thyroid routine: calcification contours are passed as a count, a per-contour
        /// length array and one flat point array, so the library can split the flat array back into
        /// separate contours using the lengths in order.
        /// </summary>
        [DllImport("LesionDescription", EntryPoint = "ThyroidDescriptionModelAfterProcess", CallingConvention = CallingConvention.Cdecl)]
        public static extern void ThyroidDescriptionModelAfterProcess(
            IntPtr imgData,
            int channels,
            int imgW,
            int imgH,
            int ptsThyroidNum,
            IntPtr thyroidPts,
            int ptsLesionNum,
            IntPtr lesionPts,
            int contourNum,
            int[] contourLen,
            IntPtr calcificationPts,
            StructCppRoiRect roiVecModel,
            ref StructCppDescriptionThyroid lesionDescr);

        /// <summary>
        /// Native breast routine used by the private BreastDescription method; it receives the axis
        /// points computed beforehand by MyLesionAxisProcess by value, along with lesion and
        /// calcification contours in the same flat form as the thyroid call.
        /// </summary>
        [DllImport("LesionDescription", EntryPoint = "BreastDescriptionHaveModelProcess", CallingConvention = CallingConvention.Cdecl)]
        public static extern void BreastDescriptionHaveModelProcess(
            IntPtr img_data,
            int channels,
            int img_w,
            int img_h,
            StructCppRoiRect roi_vec,
            int num_pts,
            IntPtr contour_points,
            int contourNum,
            int[] contourLen,
            IntPtr calcificationPts,
            StructCppAxisPoint lesionSize,
            ref StructCppDescription lesionDescr);

        /// <summary>
        /// Fills the horizontal and vertical axis end points of a lesion from its flat contour
        /// points and bounding rectangle; each description method calls it before its organ routine
        /// and turns the four points into a DescriptionLesionSize.
        /// </summary>
        [DllImport("LesionAxis", CallingConvention = CallingConvention.Cdecl)]
        public static extern void MyLesionAxisProcess(
            StructCppRoiRect lesionRect,
            int contourLen,
            IntPtr contour_points,
            ref StructCppAxisPoint axisPt);

        /// <summary>
        /// Native carotid plaque routine: vessel contours come with a per-contour length array so
        /// separate vessels stay distinct, while lesion contours are one flat array with a total
        /// count; measuring line points and codes come back in the struct.
        /// </summary>
        [DllImport("LesionDescription", EntryPoint = "CarotidPlaqueDescription", CallingConvention = CallingConvention.Cdecl)]
        public static extern void CarotidPlaqueDescription(
            IntPtr img_data,
            int channels,
            int imgW,
            int imgH,
            StructCppRoiRect roiVec,
            int organNum,
            int[] orgenLen,
            int ptsNum1,
            IntPtr carotidPts,
            int ptsNum2,
            IntPtr lesionPts,
            ref StructCppDescriptionCarotidQlaque lesionDescr);

        /*颈动脉斑块狭窄率计算*/
        [DllImport("PostProcessMeasurement", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool PostProcessCalNarrowRate(int oriWidth, int oriHeight, int objNum, int[] labelID, int[] singleContourLenList, IntPtr allContourPoints, IntPtr narrowRateMeasurementPoint, ref float narrowRate);

        /// <summary>
        /// Fixed identifier used by the surrounding system to select this task type.
        /// </summary>
        public EnumTaskType TaskType
        {
            get { return EnumTaskType.LesionDescription; }
        }

        /// <summary>
        /// Releases every held network through DoDispose; a second call does nothing more than log,
        /// because DoDispose finds the dictionary already null.
        /// </summary>
        public void Dispose()
        {
            this.DoDispose();

            GC.SuppressFinalize(this);

            LogHelper.InfoLog("TaskLesionDescription.Dispose");
        }

        /// <summary>
        /// Returns one organ-to-lesions dictionary per batch image. Each image entry of the input
        /// names one lesion by image index, organ and lesion index. The lesion is described if it
        /// is focal and descriptions are enabled, then appended to its slot. Carotid lesions are
        /// revisited afterwards to receive the batch-wide stenosis data. Errors inside the organ
        /// description methods are logged and give empty descriptions. Errors from network lookup,
        /// the label table or the stenosis computation propagate to the caller.
        /// </summary>
        public TaskResults.ITaskResult Process(TaskInputs.ITaskInput taskInput)
        {
            // The comparison is on the exact runtime type, so even a subclass of
            // TaskInputLesionDescription is rejected with an exception.
            if (taskInput.GetType() != typeof(TaskInputLesionDescription))
            {
                string msg = "The expected taskInput type of TaskLesionDescription"
                    + " is:"
                    + typeof(TaskInputLesionDescription).ToString()
                    + ",but got:"
                    + taskInput.GetType().ToString()
                    + ".";
                throw new Exception(msg);
            }
            TaskInputLesionDescription taskInputTrans = (TaskInputLesionDescription)taskInput;
            bool enableDescription = taskInputTrans.EnableDescription;

            // Result skeleton keyed by position in Lesions, with an empty list for every organ of
            // that image, so organs that no image entry refers to still appear with no lesions.
            Dictionary<int, Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> results_all_bs = new Dictionary<int, Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>();
            for (int i = 0; i < taskInputTrans.Lesions.Count; i++)
            {
                results_all_bs.Add(i, new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>());
                foreach (DetectedOrgan key in taskInputTrans.Lesions[i].Keys)
                {
                    results_all_bs[i].Add(key, new List<DetectedLesionWithDescription>());
                }
            }
            // The flag turns on the batch-wide carotid pass after the loop; it becomes true as
            // soon as one carotid focal lesion is described.
            bool useCarotidAfterProcess = false;
            List<int> CarotidList = new List<int>();
            /*对于批量处理的病灶*/
            for (int i = 0; i < taskInputTrans.ImageInfos.Count; i++)
            {
                TaskLesionDescriptionInputImageExtraInfo imageInfo = taskInputTrans.ImageInfos[i];
                InferenceNetworkInputImage image = imageInfo.Image;
                int image_index = imageInfo.ImageIndex;
                DetectedOrgan organ = imageInfo.Organ;
                int lesion_index = imageInfo.LesionIndex;
                /* 获取检测出的病灶信息: */
                DetectedLesion detectedLesion = taskInputTrans.Lesions[image_index][organ][lesion_index];

                // Lesions that are not focal, whose organ has no branch below, or whose
                // description is disabled keep this empty array and are still added to the result.
                IDescription[] descriptions = new IDescription[0];
                Point2D[][] contours = new Point2D[0][];
                if (detectedLesion.Contours.Length != 0)
                {
                    contours = detectedLesion.Contours;
                }
                // Only focal lesions are described; every other lesion type goes straight to the
                // result with no descriptions.
                if (detectedLesion.LesionType == EnumLesionType.FocalLesion)
                {
                    Rect lesionRoi = detectedLesion.BoundingBox;
                    // The description ROI is the lesion box widened by the configured offset and
                    // clamped to the image's extra bounding box, so the native routines see some
                    // tissue around the lesion.
                    Rect lesionRoiExtra = this.CorrectRoi(image.ExtraBoundingBox, lesionRoi);
                    Point2D[][] calcificationContours = null;
                    // A calcification network runs only for organs present in the network map. A
                    // missing network instance throws out of Process, because this lookup is
                    // outside the try blocks of the description methods.
                    if (this._netNames.ContainsKey(organ.Organ))
                    {
                        EnumInferenceNetworkNames calcNetName = this._netNames[organ.Organ];
                        IInferenceNetwork calcNet;
                        if (!this._inferNetworks.TryGetValue(calcNetName, out calcNet))
                        {
                            throw new ArgumentOutOfRangeException(
                                "netName",
                                "the netName is not in the dictionary of _inferNetworks.");
                        }
                        // The network runs on the whole input image. Only the first contour of
                        // each detected object is kept, and it is copied point by point into the
                        // array passed to the description methods.
                        IDetectedObject[] calcObjects = calcNet.Process(image);
                        int calcObjectCount = calcObjects.Length;
                        calcificationContours = new Point2D[calcObjectCount][];
                        int contourCount = 0;
                        for (int j = 0; j < calcObjectCount; j++)
                        {
                            contourCount = calcObjects[j].Contours.Length;
                            if (contourCount > 0)
                            {
                                Point2D[] calcContour = calcObjects[j].Contours[0];
                                int pointCount = calcContour.Length;
                                calcificationContours[j] = new Point2D[pointCount];
                                for (int k = 0; k < pointCount; k++)
                                {
                                    calcificationContours[j][k] = calcContour[k];
                                }
                            }
                            // If any detected object has no contour, the whole calcification array
                            // is dropped to null and the loop stops. The description methods then
                            // pass zero calcification contours, and earlier objects are not kept.
                            if (contourCount <= 0)
                            {
                                calcificationContours = null;
                                break;
                            }
                        }
                    }
                    // With descriptions disabled, calcification inference above has still run, but
                    // its output is not used.
                    if (enableDescription)
                    {
                        // The liver routine needs lesion contours. An empty liver contour set
                        // reaches LiverDescription, which returns false with empty descriptions.
                        if (organ.Organ == EnumOrgans.Liver && detectedLesion.Contours.Length != 0)
                        {
                            Point2D[][] liverContour = new Point2D[0][];
                            if (organ.Contours.Length != 0)
                            {
                                liverContour = organ.Contours;
                            }
                            this.LiverDescription(image.Image, lesionRoiExtra, liverContour, contours, out descriptions);
                        }
                        // The breast rules may reassign the lesion label through the two ref
                        // values, which start as false and 0 for every lesion.
                        if (organ.Organ == EnumOrgans.Breast)
                        {
                            int labelChange = 0;
                            bool isLabelChange = false;
                            this.BreastDescription(image.Image, detectedLesion.Label, lesionRoiExtra, contours, calcificationContours, ref isLabelChange, ref labelChange, out descriptions);
                            // On a label change the lesion is rebuilt with priority values from
                            // the global label table for this organ and the new label. A label
                            // missing from that table throws out of Process.
                            if (isLabelChange)
                            {
                                float priorityLevelMin = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[organ.Organ][labelChange].PriorityLevelMin;
                                float priorityLevelMax = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[organ.Organ][labelChange].PriorityLevelMax;
                                float priorityWeight = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[organ.Organ][labelChange].PriorityWeight;
                                if (labelChange == 0)
                                {
                                    // For label 0 the lesion becomes a NoObviousAbnormality entry
                                    // carrying the organ's confidence and bounding box, with the
                                    // priority score weighted by the organ's confidence.
                                    float priorityScore = priorityWeight * organ.Confidence;
                                    detectedLesion = new DetectedLesion(detectedLesion.Scanpart, detectedLesion.Organ, EnumLesionType.NoObviousAbnormality, labelChange, organ.Confidence, priorityScore, priorityLevelMin, priorityLevelMax, organ.BoundingBox);
                                }
                                else
                                {
                                    // Square root of the lesion box area over the image area. For
                                    // a 100 by 50 box in a 500 by 400 image, 5000/200000 = 0.025
                                    // and its root is about 0.158. A weight of 2 then gives a
                                    // priority score of about 0.316.
                                    float areaRatio = (float)Math.Sqrt(detectedLesion.BoundingBox.Area * 1f / (image.Image.Width * image.Image.Height));
                                    float priorityScore = priorityWeight * areaRatio;
                                    detectedLesion = new DetectedLesion(detectedLesion.Scanpart, detectedLesion.Organ, detectedLesion.LesionType, labelChange, detectedLesion.Confidence, priorityScore, priorityLevelMin, priorityLevelMax, detectedLesion.BoundingBox, detectedLesion.Contours);
                                }
                            }
                        }
                        if (organ.Organ == EnumOrgans.Thyroid)
                        {
                            Point2D[][] thyroidContour = new Point2D[0][];
                            if (organ.Contours.Length != 0)
                            {
                                thyroidContour = organ.Contours;
                            }
                            // Label-based after-processing of the thyroid codes is always enabled
                            // from here.
                            this.ThyroidDescription(image.Image, lesionRoiExtra, thyroidContour, contours, calcificationContours, detectedLesion.Label, true, out descriptions);
                        }
                        // The per-lesion carotid call fills location, echo pattern and measuring
                        // lines. The stenosis rate at index 2 and the inner diameter at index 3
                        // are overwritten by the batch pass after the loop.
                        if (organ.Organ == EnumOrgans.CarotidArtery)
                        {
                            useCarotidAfterProcess = true;
                            Point2D[][] carotidContour = new Point2D[0][];
                            if (organ.Contours.Length != 0)
                            {
                                carotidContour = organ.Contours;
                            }
                            CarotidList.Add(i);
                            this.CarotidQlaqueDescription(image.Image, lesionRoiExtra, carotidContour, contours, out descriptions);
                        }
                    }
                }
                // The appended lesion may be the rebuilt breast lesion, so its label and priority
                // can differ from the input lesion at the same indices.
                DetectedLesionWithDescription lesion = new DetectedLesionWithDescription(detectedLesion, descriptions);
                results_all_bs[image_index][organ].Add(lesion);
            }

            // One stenosis rate and one measuring line are computed from all carotid entries of
            // the batch together and written into every described carotid lesion.
            if (useCarotidAfterProcess)
            {
                // Caller-owned buffer that the native computation writes through a pinned pointer.
                // Only the first two points are read back here as the start and end of the
                // inner-diameter line.
                InferenceNetworkUtils.StructMyPoint[] narrowRateMeasurementPoint = new InferenceNetworkUtils.StructMyPoint[50];
                float narrowRate = 0.0f;
                this.ProcessCarotidQlaqueDescriptionData(taskInputTrans, CarotidList, narrowRateMeasurementPoint, ref narrowRate);/*计算颈动脉狭窄率、找到颈动脉狭窄率测量关键点*/

                // Result keys run from 0 to Lesions.Count - 1, so indexing by the loop counter
                // reaches every image. ElementAt walks the organ entries of each image in
                // dictionary order.
                for (int i = 0; i < results_all_bs.Count; i++)
                {
                    Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> imageResults = results_all_bs[i];
                    for (int j = 0; j < imageResults.Count;j++)
                    {
                        KeyValuePair<DetectedOrgan, List<DetectedLesionWithDescription>> organEntry = imageResults.ElementAt(j);
                        List<DetectedLesionWithDescription> organLesions = imageResults[organEntry.Key];
                        int count = organLesions.Count;
                        for (int k = 0; k < count; k++)
                        {
                            // Index 2 is the stenosis rate and index 3 the inner diameter,
                            // matching the six-element array built by CarotidQlaqueDescription.
                            // Lesions whose description failed or was skipped have an empty array
                            // and are left alone.
                            if (organLesions[k].Organ == EnumOrgans.CarotidArtery)
                            {
                                /*更新颈动脉狭窄率信息与关键测量点信息*/
                                if (organLesions[k].Descriptions!=null&&organLesions[k].Descriptions.Length!=0)
                                {
                                    DescriptionCarotidInnerDiameter innerDiameter = (DescriptionCarotidInnerDiameter)organLesions[k].Descriptions[3];
                                    Point2D StartPoint = new Point2D();                                    
                                    Point2D EndPoint = new Point2D();                                   
                                    StartPoint.X = narrowRateMeasurementPoint[0].X;
                                    StartPoint.Y = narrowRateMeasurementPoint[0].Y;
                                    EndPoint.X = narrowRateMeasurementPoint[1].X;
                                    EndPoint.Y = narrowRateMeasurementPoint[1].Y;
                                    // When both returned points are at the origin, the
                                    // inner-diameter line from the per-lesion native call is kept
                                    // instead of being replaced.
                                    if (!(StartPoint.X==0&&StartPoint.Y==0&&EndPoint.X==0&&EndPoint.Y==0))
                                    {
                                        DescriptionCarotidInnerDiameter inDiameter = new DescriptionCarotidInnerDiameter(new MeasuringLine(StartPoint, EndPoint));
                                        organLesions[k].Descriptions[3] = inDiameter;
                                    }
                                    
                                    // The rate replaces index 2 whether or not the batch
                                    // computation wrote it; it starts at 0 before that call.
                                    DescriptionCarotidRateOfStenosis rateNarrow = new DescriptionCarotidRateOfStenosis(narrowRate);                                    
                                    organLesions[k].Descriptions[2] = rateNarrow;/*更新UI上的狭窄率计算数据*/
                                }
                            }
                        }
                    }
                }                
            }
            /*处理index值为NULL的问题*/
            List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> results_all_bs_need = new List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>();
            // Only the first BatchSize images are returned. A BatchSize larger than the number of
            // entries in Lesions throws KeyNotFoundException here, and entries beyond BatchSize
            // are dropped.
            for (int i = 0; i < taskInputTrans.BatchSize; i++)
            {
                results_all_bs_need.Add(results_all_bs[i]);
            }                       
            return new TaskResultLesionDescription(true, results_all_bs_need);

        }
        /// <summary>
        /// Builds an independent task: every network is cloned with the given method, and the organ
        /// map is copied into a new dictionary. The offsets, ratio and model directory are passed
        /// on, but the thread count from SetCalCore and any NotifyLog subscribers are not carried
        /// over.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            ConcurrentDictionary<
                EnumInferenceNetworkNames,
                IInferenceNetwork> clonedNets = new ConcurrentDictionary<
                    EnumInferenceNetworkNames,
                    IInferenceNetwork>();
            foreach (EnumInferenceNetworkNames netName in this._inferNetworks.Keys)
            {
                IInferenceNetwork net;
                // Guards against a key that vanished from the concurrent dictionary between
                // enumeration and lookup.
                if (!this._inferNetworks.TryGetValue(netName, out net))
                {
                    throw new ArgumentOutOfRangeException(
                        "netName",
                        "the netName "
                        + netName.ToString()
                        + " is not in the dictionary of _inferNetworks.");
                }
                if (!clonedNets.TryAdd(netName, net.Clone(cloneMethod)))
                {
                    throw new ArgumentOutOfRangeException(
                        "netName",
                        "the netName "
                        + netName.ToString()
                        + " is already in the dictionary of clonedNets.");
                }
            }

            Dictionary<
                EnumOrgans, 
                EnumInferenceNetworkNames> netNames = new Dictionary<
                    EnumOrgans, 
                    EnumInferenceNetworkNames>();
            foreach (EnumOrgans key in _netNames.Keys)
            {
                netNames.Add(key, this._netNames[key]);
            }

            // The second constructor takes these new dictionaries as they are, so the clone shares
            // no collection with this instance.
            return new TaskLesionDescription(netNames, 
                                             clonedNets, 
                                             this._boundBoxOffsetMin, 
                                             this._boundBoxOffsetMax, 
                                             this._boundBoxOffsetRatio, 
                                             this._modelDir);

        }

        public event EventHandler<LogEventArgs> NotifyLog;

        /// <summary>
        /// Returns a fresh list of the network names held, in the dictionary's enumeration order;
        /// changing the list does not affect the task.
        /// </summary>
        public List<EnumInferenceNetworkNames> InferNetNames
        {
            get
            {
                List<EnumInferenceNetworkNames> infers = new List<EnumInferenceNetworkNames>();
                foreach (EnumInferenceNetworkNames key in _inferNetworks.Keys)
                {
                    if (!infers.Contains(key))
                    {
                        infers.Add(key);
                    }
                }
                return infers;
            }
        }

        #region public function

        /// <summary>
        /// Returns the network registered under the name, or throws ArgumentOutOfRangeException for
        /// a name that was never registered.
        /// </summary>
        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            if (!_inferNetworks.ContainsKey(netName))
            {
                throw new ArgumentOutOfRangeException(
                    "netName",
                    "Unexpected netName:"
                    + netName.ToString() + ".");
            }
            return _inferNetworks[netName];
        }
        /// <summary>
        /// Only replaces an existing entry and never adds a new name. With disposeOldNet the old
        /// instance is disposed before the swap. TryUpdate succeeds only if the entry still holds
        /// that old instance, and throws otherwise.
        /// </summary>
        public void SetInferNetAccordingToName(
            EnumInferenceNetworkNames netName,
            bool disposeOldNet,
            IInferenceNetwork net)
        {
            IInferenceNetwork oldNet;
            if (!_inferNetworks.TryGetValue(netName, out oldNet))
            {
                throw new ArgumentOutOfRangeException(
                    "netName",
                    "the key "
                    + netName.ToString()
                    + " is not in the dictionary of _inferenceNetworks");
            }
            if (disposeOldNet)
            {
                if (oldNet != null)
                {
                    oldNet.Dispose();
                }
            }
            if (!_inferNetworks.TryUpdate(netName, net, oldNet))
            {
                throw new ArgumentOutOfRangeException(
                    "netName",
                    "the key "
                    + netName.ToString()
                    + " is not in the dictionary of _inferenceNetworks");
            }
        }

        /// <summary>
        /// Records the requested thread count and reports it through NotifyLog when a handler is
        /// attached.
        /// </summary>
        public void SetCalCore(int calCPU)
        {
            _numThreads = calCPU;

            this.NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Normal,"Set number of thread:" + calCPU.ToString() + " at TaskLesionDescription."));
        }
        #endregion


        #region private field
        /// <summary>
        /// True when the minimum and maximum offsets are equal. CorrectRoi then uses the fixed
        /// offset instead of the size-dependent one.
        /// </summary>
        private bool _useConstBoundBox = true;
        private int _boundBoxOffsetMin;
        private int _boundBoxOffsetMax;
        /// <summary>
        /// Midpoint of the minimum and maximum offsets using integer division. It is read only in
        /// the equal case, where it equals the minimum, for example min = max = 15 gives 15.
        /// </summary>
        private int _boundBoxOffsetConst;
        /// <summary>
        /// Scales the square root of the lesion box area to get the size-dependent offset before
        /// clamping to the minimum and maximum.
        /// </summary>
        private double _boundBoxOffsetRatio;

        private int _numThreads = 1;

        /// <summary>
        /// Set to null by DoDispose, after which network lookups in Process, Clone and the
        /// accessors have no dictionary to read.
        /// </summary>
        ConcurrentDictionary<EnumInferenceNetworkNames,
                IInferenceNetwork> _inferNetworks;
        /// <summary>
        /// Organs listed here get their calcification network run before description; several
        /// organs may point to the same network name and thus share one instance.
        /// </summary>
        Dictionary<EnumOrgans, EnumInferenceNetworkNames> _netNames;

        /// <summary>
        /// Stored and handed to clones; no other shown member reads it.
        /// </summary>
        private string _modelDir = string.Empty;

        #endregion

        #region private function
        /// <summary>
        /// Copies the organ map and creates one network per distinct name, so organs mapped to the
        /// same name share an instance. Only the thyroid and breast calcification networks are
        /// supported, and any other name throws ArgumentOutOfRangeException.
        /// </summary>
        public TaskLesionDescription(
            Dictionary<EnumOrgans, EnumInferenceNetworkNames> netNames,
            int boundBoxOffsetMin,
            int boundBoxOffsetMax,
            double boundBoxOffsetRatio,
            string modelDir)
        {
            this._boundBoxOffsetRatio = boundBoxOffsetRatio;
            this._boundBoxOffsetMin = boundBoxOffsetMin;
            this._boundBoxOffsetMax = boundBoxOffsetMax;
            this._boundBoxOffsetConst = (boundBoxOffsetMin + boundBoxOffsetMax) / 2;
            if (boundBoxOffsetMin == boundBoxOffsetMax)
            {
                this._useConstBoundBox = true;
            }
            else
            {
                this._useConstBoundBox = false;
            }
            this._modelDir = modelDir;
            _inferNetworks = new ConcurrentDictionary<
                    EnumInferenceNetworkNames,
                    IInferenceNetwork>();
            _netNames = new Dictionary<EnumOrgans, EnumInferenceNetworkNames>();
            // A name already created for an earlier organ is found by TryGetValue and skipped, so
            // no second instance is built for it.
            foreach (EnumOrgans key in netNames.Keys)
            {
                EnumInferenceNetworkNames infNetName = netNames[key];
                this._netNames.Add(key, infNetName);
                IInferenceNetwork infNet;
                if (!_inferNetworks.TryGetValue(infNetName, out infNet))
                {
                    switch (infNetName)
                    {
                        case EnumInferenceNetworkNames.InferNetOnnxThyroidCalcificationDescription:
                            infNet = new InferenceNetworks.Onnx.InferNetOnnxThyroidCalcificationDescription();
                            break;
                        case EnumInferenceNetworkNames.InferNetOnnxBreastCalcificationDescription:
                            infNet = new InferenceNetworks.Onnx.InferNetOnnxBreastCalcificationDescription();
                            break;
                        default:
                            throw new ArgumentOutOfRangeException(
                                "netNames",
                                "Unexpected net name:"
                                + infNetName.ToString()
                                + " for TaskLesionDescription.");
                    }
                    IInferenceNetwork existingNet;
                    if (!_inferNetworks.TryGetValue(infNetName, out existingNet))
                    {
                        this._inferNetworks.TryAdd(infNetName, infNet);
                    }
                }
            }
        }
        /// <summary>
        /// Takes the given dictionaries by reference rather than copying them, so the caller must
        /// not reuse them for another task.
        /// </summary>
        public TaskLesionDescription(
            Dictionary<EnumOrgans, EnumInferenceNetworkNames> netNames,
            ConcurrentDictionary<
                EnumInferenceNetworkNames,
                IInferenceNetwork> inferNets,
            int boundBoxOffsetMin,
            int boundBoxOffsetMax,
            double boundBoxOffsetRatio,
            string modelDir)
        {
            this._netNames = netNames;
            this._inferNetworks = inferNets;
            this._boundBoxOffsetRatio = boundBoxOffsetRatio;
            this._boundBoxOffsetMin = boundBoxOffsetMin;
            this._boundBoxOffsetMax = boundBoxOffsetMax;
            this._boundBoxOffsetConst = (boundBoxOffsetMin + boundBoxOffsetMax) / 2;
            if (boundBoxOffsetMin == boundBoxOffsetMax)
            {
                this._useConstBoundBox = true;
            }
            else
            {
                this._useConstBoundBox = false;
            }
            this._modelDir = modelDir;
        }
        /// <summary>
        /// Disposes each non-null network, then clears and nulls the dictionary. Once nulled, the
        /// outer check makes later calls return immediately.
        /// </summary>
        private void DoDispose()
        {
            if (_inferNetworks != null)
            {
                foreach (EnumInferenceNetworkNames key in _inferNetworks.Keys)
                {
                    IInferenceNetwork net;
                    if (this._inferNetworks.TryGetValue(key, out net))
                    {
                        if (net != null)
                        {
                            net.Dispose();
                        }
                    }
                }
                this._inferNetworks.Clear();
                this._inferNetworks = null;
            }
        }

        /// <summary>
        /// Widens the lesion box by an offset on every side and clamps each edge into the image
        /// region. For example, a 40 by 90 box has an area root of 60. With ratio 0.2, min 5 and
        /// max 20 that gives an offset of 12. If the box's left edge is at 5 and the region's left
        /// edge is at 0, then 5 - 12 = -7 is clamped to 0.
        /// </summary>
        private Rect CorrectRoi(Rect imgRoi, Rect lesionRoi)
        {
            int borderOffset;
            if (this._useConstBoundBox)
            {
                borderOffset = this._boundBoxOffsetConst;
            }
            else
            {
                // Size-dependent offset clamped to the range from the minimum to the maximum. For
                // a 10 by 10 box with ratio 0.2, the root 10 times 0.2 gives 2, which a minimum of
                // 5 raises to 5.
                borderOffset = Math.Min(
                    this._boundBoxOffsetMax,
                    Math.Max(
                    this._boundBoxOffsetMin,
                     (int)(Math.Sqrt(lesionRoi.Width * lesionRoi.Height) * this._boundBoxOffsetRatio)));
            }
            int left = Math.Min(
                Math.Max(lesionRoi.Left - borderOffset, imgRoi.Left),
                imgRoi.Right);
            int right = Math.Min(
                Math.Max(lesionRoi.Right + borderOffset, imgRoi.Left),
                imgRoi.Right);
            int top = Math.Min(
                Math.Max(lesionRoi.Top - borderOffset, imgRoi.Top),
                imgRoi.Bottom);
            int bottom = Math.Min(
                Math.Max(lesionRoi.Bottom + borderOffset, imgRoi.Top),
                imgRoi.Bottom);
            // Keeps width and height non-negative. A lesion box wholly outside the image region
            // collapses to zero size at the nearest edge, and the description methods then reject
            // it as empty.
            if (right < left) { right = left; }
            if (bottom < top) { bottom = top; }
            int width = right - left;
            int height = bottom - top;
            return new Rect(left, top, width, height);
        }

        /// <summary>
        /// Produces seven breast descriptions from the native codes. The codes are first adjusted
        /// by rules keyed to the lesion label, and labels 3 and 4 may be lowered through the ref
        /// values. Returns false with empty descriptions for a zero-area ROI, no lesion contours or
        /// any exception, which is logged through NotifyLog.
        /// </summary>
        private bool BreastDescription(
            RawImage image,
            int LesionLabel,
            Rect lesionRoi,
            Point2D[][] contours,
            Point2D[][] calcificationContour,
            ref bool isLabelChange,
            ref int labelChange,
            out IDescription[] descriptions
        )
        {
            try
            {
                // The product is also non-positive for a negative width or height, so such boxes
                // are rejected too.
                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }
                if (contours.Length == 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }
                // All lesion contours are packed back to back into one flat array and only the
                // total is passed. For example, contours of 30 and 20 points give 50 points, with
                // the second contour starting at index 30.
                int numOriContour = contours.Length;
                int[] ObjPointNums = new int[numOriContour];
                int totalPointsNum = 0;
                for (int i = 0; i < numOriContour; ++i)
                {
                    int sum = contours[i].Length;
                    ObjPointNums[i] = sum;
                    totalPointsNum += sum;
                }
                StructCppPoint[] contourPoints = new StructCppPoint[totalPointsNum];
                int count1 = 0;
                for (int i = 0; i < numOriContour; ++i)
                {
                    for (int j = 0; j < ObjPointNums[i]; ++j)
                    {
                        contourPoints[count1].x = contours[i][j].X;
                        contourPoints[count1].y = contours[i][j].Y;
                        count1++;
                    }
                }

                // Null calcification input becomes zero contours with empty arrays. Otherwise each
                // contour's length is passed so the native side can split the flat point array in
                // order.
                int num_contours = 0; //Calcification
                int[] contourLen;
                int contourPoints_count = 0;
                StructCppPoint[] p_contourPoints;
                if (calcificationContour != null)
                {
                    num_contours = calcificationContour.Length;
                    contourLen = new int[num_contours];
                    contourPoints_count = 0;
                    int singleLen = 0;
                    for (int i = 0; i < num_contours; ++i)
                    {
                        singleLen = calcificationContour[i].Length;
                        contourLen[i] = singleLen;
                        contourPoints_count += singleLen;
                    }
                    p_contourPoints = new StructCppPoint[contourPoints_count];

                    count1 = 0;
                    for (int i = 0; i < num_contours; ++i)
                    {
                        for (int j = 0; j < contourLen[i]; ++j)
                        {
                            p_contourPoints[count1].x = calcificationContour[i][j].X;
                            p_contourPoints[count1].y = calcificationContour[i][j].Y;
                            count1++;
                        }
                    }
                }
                else
                {
                    contourLen = new int[0];
                    p_contourPoints = new StructCppPoint[0];
                }

                StructCppRoiRect roiVec = new StructCppRoiRect();
                roiVec.x = lesionRoi.Left;
                roiVec.y = lesionRoi.Top;
                roiVec.width = lesionRoi.Width;
                roiVec.height = lesionRoi.Height;

                // Codes start at 0, which no switch below lists, so any field the native call
                // leaves untouched maps to the default value of its switch.
                StructCppDescription lesionDescr = new StructCppDescription();
                lesionDescr.boundary = 0;
                lesionDescr.calcification = 0;
                lesionDescr.echo = 0;
                lesionDescr.margin = 0;
                lesionDescr.orientation = 0;
                lesionDescr.shape = 0;

                // The image buffer and point arrays are pinned so the garbage collector cannot
                // move them while the native code reads through the raw pointers. They are freed
                // once the native call returns.
                GCHandle ImgDataHandle = GCHandle.Alloc(image.DataBuffer, GCHandleType.Pinned);
                IntPtr ImgDataPtr = ImgDataHandle.AddrOfPinnedObject();

                GCHandle contour_PointsHandle = GCHandle.Alloc(contourPoints, GCHandleType.Pinned);
                IntPtr contour_PointsPtr = contour_PointsHandle.AddrOfPinnedObject();

                GCHandle p_contourPointsHandle = GCHandle.Alloc(p_contourPoints, GCHandleType.Pinned);
                IntPtr p_contourPointsPtr = p_contourPointsHandle.AddrOfPinnedObject();

                /*病灶尺寸处理*/
                StructCppAxisPoint lesionSizeStruct = new StructCppAxisPoint();
                // The axis points must be computed before the breast routine, which takes them as
                // an input.
                MyLesionAxisProcess(roiVec, totalPointsNum, contour_PointsPtr, ref lesionSizeStruct);

                BreastDescriptionHaveModelProcess(
                    ImgDataPtr, /*数据*/ image.BytesPerPixel, /*通道数*/
                    image.Width, /*宽度*/
                    image.Height, /*高度*/
                    roiVec, /*所有的ROI*/
                    totalPointsNum,
                    contour_PointsPtr,
                    num_contours,
                    contourLen,
                    p_contourPointsPtr,
                    lesionSizeStruct,
                    ref lesionDescr);

                if (ImgDataHandle.IsAllocated)
                {
                    ImgDataHandle.Free();
                }
                if (contour_PointsHandle.IsAllocated)
                {
                    contour_PointsHandle.Free();
                }
                if (p_contourPointsHandle.IsAllocated)
                {
                    p_contourPointsHandle.Free();
                }

                // Shape must be either 1,2,3
                EnumDesShapeValue desShapeValue;
                // Any code other than 1 to 3, including the untouched 0, becomes Oval.
                switch (lesionDescr.shape)
                {
                    case 1:
                        desShapeValue = EnumDesShapeValue.Oval;
                        break;
                    case 2:
                        desShapeValue = EnumDesShapeValue.Round;
                        break;
                    case 3:
                        desShapeValue = EnumDesShapeValue.Irregular;
                        break;
                    default:
                        desShapeValue = EnumDesShapeValue.Oval;
                        break;
                }

                // Orientation must be either 1,2
                EnumDesOrientationValue desOrientationValue;
                // Any code other than 1 or 2 becomes AntiParallel.
                switch (lesionDescr.orientation)
                {
                    case 1:
                        desOrientationValue = EnumDesOrientationValue.AntiParallel;
                        break;
                    case 2:
                        desOrientationValue = EnumDesOrientationValue.NotAntiParallel;
                        break;
                    default:
                        desOrientationValue = EnumDesOrientationValue.AntiParallel;
                        break;
                }

                // Echo must be either 1,2,3,4,5,6
                EnumDesEchoPatternValue desEchoValue;
                // Any code other than 1 to 6 becomes AnechoicPartial.
                switch (lesionDescr.echo)
                {
                    case 1:
                        desEchoValue = EnumDesEchoPatternValue.Anechoic;
                        break;
                    case 2:
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                        break;
                    case 3:
                        desEchoValue = EnumDesEchoPatternValue.Heterogeneous;
                        break;
                    case 4:
                        desEchoValue = EnumDesEchoPatternValue.Homogeneous;
                        break;
                    case 5:
                        desEchoValue = EnumDesEchoPatternValue.HomogeneousMarkedHypoecho;
                        break;
                    case 6:
                        desEchoValue = EnumDesEchoPatternValue.HomogeneousMildlyHypoecho;
                        break;
                    default:
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                        break;
                }

                // Boundary must be either 1,2
                EnumDesLesionBoundaryValue desBoundaryValue;
                // Any code other than 1 or 2 becomes Clear.
                switch (lesionDescr.boundary)
                {
                    case 1:
                        desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        break;
                    case 2:
                        desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        break;
                    default:
                        desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        break;
                }

                // Margin must be either 1,2
                EnumDesMarginValue desMarginValue;
                // Any code other than 1 or 2 becomes Smooth.
                switch (lesionDescr.margin)
                {
                    case 1:
                        desMarginValue = EnumDesMarginValue.Smooth;
                        break;
                    case 2:
                        desMarginValue = EnumDesMarginValue.Blur;
                        break;
                    default:
                        desMarginValue = EnumDesMarginValue.Smooth;
                        break;
                }

                // Calcification must be either 1,2,3
                EnumCalcificationsValue desCalcificationValue;
                // Any code other than 1 to 3 becomes Absent.
                switch (lesionDescr.calcification)
                {
                    case 1:
                        desCalcificationValue = EnumCalcificationsValue.Absent;
                        break;
                    case 2:
                        desCalcificationValue = EnumCalcificationsValue.Microcalcification;
                        break;
                    case 3:
                        desCalcificationValue = EnumCalcificationsValue.Macrocalcification;
                        break;
                    default:
                        desCalcificationValue = EnumCalcificationsValue.Absent;
                        break;
                }

                // The four axis end points from the native axis routine become the size
                // description, which also supplies the pixel lengths for the ratio below.
                Point2D horizonPt1 = new Point2D(lesionSizeStruct.horizonPt1.x, lesionSizeStruct.horizonPt1.y);
                Point2D horizonPt2 = new Point2D(lesionSizeStruct.horizonPt2.x, lesionSizeStruct.horizonPt2.y);
                Point2D verticalPt1 = new Point2D(lesionSizeStruct.verticalPt1.x, lesionSizeStruct.verticalPt1.y);
                Point2D verticalPt2 = new Point2D(lesionSizeStruct.verticalPt2.x, lesionSizeStruct.verticalPt2.y);
                DescriptionLesionSize desLesionSize = new DescriptionLesionSize(new LesionSize(horizonPt1, horizonPt2, verticalPt1, verticalPt2));

                // produce description value
                float ratio = (float)(desLesionSize.Value.VerticalLengthInPixel) / (float)(desLesionSize.Value.HorizontalLengthInPixel);
                // Counts suspicious findings, from 0 to 6: angled boundary, blurred margin,
                // orientation not anti-parallel, irregular shape, a vertical to horizontal ratio
                // of at least 1, and any calcification. For example, an irregular shape with a
                // blurred margin and a ratio of 1.2 scores 3. The score is taken before the label
                // rules below and is not recomputed after they change values.
                int lesionScore = 0;
                if (desBoundaryValue == EnumDesLesionBoundaryValue.Angle)
                {
                    lesionScore++;
                }
                if (desMarginValue == EnumDesMarginValue.Blur)
                {
                    lesionScore++;
                }

                if (desOrientationValue == EnumDesOrientationValue.NotAntiParallel)
                {
                    lesionScore++;
                }

                if (desShapeValue == EnumDesShapeValue.Irregular)
                {
                    lesionScore++;
                }

                if (ratio >= 1.0f)
                {
                    lesionScore++;
                }

                if (desCalcificationValue == EnumCalcificationsValue.Macrocalcification || desCalcificationValue == EnumCalcificationsValue.Microcalcification)
                {
                    lesionScore++;
                }

                // Label 1 only forces a heterogeneous echo pattern; all other findings stay as
                // returned.
                if(LesionLabel==1)
                {
                    desEchoValue = EnumDesEchoPatternValue.Heterogeneous;
                }
                else if (LesionLabel == 2)
                {
                    // For label 2 an anechoic lesion keeps its echo, and its boundary, margin and
                    // calcification are set to clear, smooth and absent. Other echo patterns
                    // except AnechoicPartial pass through unchanged.
                    if (desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        desMarginValue = EnumDesMarginValue.Smooth;
                        desCalcificationValue = EnumCalcificationsValue.Absent;
                    }
                    else if (desEchoValue == EnumDesEchoPatternValue.AnechoicPartial)
                    {
                        // Either branch leaves echo Anechoic, boundary Clear, margin Smooth and
                        // calcification Absent.
                        if ((desBoundaryValue == EnumDesLesionBoundaryValue.Clear)& (desMarginValue == EnumDesMarginValue.Smooth)& (desCalcificationValue == EnumCalcificationsValue.Absent))
                        {
                            desEchoValue = EnumDesEchoPatternValue.Anechoic;
                        }
                        else
                        {
                            desEchoValue = EnumDesEchoPatternValue.Anechoic;
                            desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                            desMarginValue = EnumDesMarginValue.Smooth;
                            desCalcificationValue = EnumCalcificationsValue.Absent;
                        }
                    }
                }
                else if (LesionLabel == 3)
                {
                    // For label 3 an anechoic lesion with all benign findings is moved down to
                    // label 2. Otherwise boundary, margin and orientation are set to benign
                    // values, the echo to AnechoicPartial, and an irregular shape to Oval, while
                    // calcification is kept.
                    if (desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        if ((desBoundaryValue == EnumDesLesionBoundaryValue.Clear) && (desMarginValue == EnumDesMarginValue.Smooth) && ( desOrientationValue == EnumDesOrientationValue.AntiParallel)
                            && ((desShapeValue == EnumDesShapeValue.Round) | desShapeValue == EnumDesShapeValue.Oval)
                            && (desCalcificationValue == EnumCalcificationsValue.Absent))
                        {
                            labelChange = 2;
                            isLabelChange = true;
                        }
                        else
                        {
                            /*添加&为了根据结节分类重新修改形态学*/
                            desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                            desMarginValue = EnumDesMarginValue.Smooth;
                            desOrientationValue = EnumDesOrientationValue.AntiParallel;
                            desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                            if (desShapeValue == EnumDesShapeValue.Irregular)
                            {
                                desShapeValue = EnumDesShapeValue.Oval;
                            }
                        }
                    }
                    else if (desEchoValue == EnumDesEchoPatternValue.AnechoicPartial)
                    {
                        // A partially anechoic label 3 lesion gets the same benign boundary,
                        // margin, orientation and shape treatment, with echo and calcification
                        // unchanged.
                        desBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        desMarginValue = EnumDesMarginValue.Smooth;
                        desOrientationValue = EnumDesOrientationValue.AntiParallel;
                        if (desShapeValue == EnumDesShapeValue.Irregular)
                        {
                            desShapeValue = EnumDesShapeValue.Oval;
                        }
                    }
                }
                else if (LesionLabel == 4)
                {
                    // For label 4, when every morphological finding is benign, the lesion is moved
                    // down to label 3 with a partially anechoic echo. Otherwise only a fully
                    // anechoic echo is changed to AnechoicPartial.
                    if (desBoundaryValue == EnumDesLesionBoundaryValue.Clear && desMarginValue == EnumDesMarginValue.Smooth && desOrientationValue == EnumDesOrientationValue.AntiParallel
                        && ((desShapeValue == EnumDesShapeValue.Round) | desShapeValue == EnumDesShapeValue.Oval)
                        && desCalcificationValue == EnumCalcificationsValue.Absent)
                    {
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                        labelChange = 3;
                        isLabelChange = true;
                    }
                    else if(desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                    }
                }
                else if (LesionLabel == 5)
                {
                    // For label 5 a fully anechoic echo becomes partial, and a lesion with no
                    // suspicious finding gets an angled boundary so it shows at least one.
                    if (desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                    }
                    if (lesionScore == 0)
                    {
                        desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                    }
                }
                else if (LesionLabel == 6)
                {
                    // For label 6 a score of 0 adds both an angled boundary and a blurred margin.
                    // A score of 1 adds whichever of the two is missing, or the margin if the
                    // boundary is already angled.
                    if (desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                    }
                    if (lesionScore == 0)
                    {
                        desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        desMarginValue = EnumDesMarginValue.Blur;
                    }
                    else if (lesionScore == 1)
                    {
                        if (desBoundaryValue == EnumDesLesionBoundaryValue.Angle)
                        {
                            desMarginValue = EnumDesMarginValue.Blur;
                        }
                        else
                        {
                            desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        }
                    }
                }
                else if (LesionLabel == 7)
                {
                    // Label 7 repeats the label 6 rules and also angles a clear boundary at a
                    // score of 2. Labels outside 1 to 7 get no adjustment.
                    if (desEchoValue == EnumDesEchoPatternValue.Anechoic)
                    {
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                    }
                    if (lesionScore == 0)
                    {
                        desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        desMarginValue = EnumDesMarginValue.Blur;
                    }
                    else if (lesionScore == 1)
                    {
                        if (desBoundaryValue == EnumDesLesionBoundaryValue.Angle)
                        {
                            desMarginValue = EnumDesMarginValue.Blur;
                        }
                        else
                        {
                            desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        }
                    }
                    else if (lesionScore == 2)
                    {
                        if (desBoundaryValue == EnumDesLesionBoundaryValue.Clear)
                        {
                            desBoundaryValue = EnumDesLesionBoundaryValue.Angle;
                        }
                    }
                }
                // A relabel to 0 gives an empty description array while still reporting success; a
                // relabel to 2 or 3 keeps the adjusted descriptions.
                if (isLabelChange)
                {
                    if (labelChange == 0)
                    {
                        descriptions = new IDescription[0];
                        return true;
                    }
                }
                DescriptionShape desShape = new DescriptionShape(desShapeValue);
                DescriptionOrientation desOrientation = new DescriptionOrientation(desOrientationValue);
                DescriptionEchoPattern desEcho = new DescriptionEchoPattern(desEchoValue);
                DescriptionLesionBoundary desBoundary = new DescriptionLesionBoundary(desBoundaryValue);
                DescriptionMargin desMargin = new DescriptionMargin(desMarginValue);
                DescriptionCalcifications desCalcification = new DescriptionCalcifications(desCalcificationValue);

                // Fixed order: shape, orientation, echo pattern, boundary, margin, calcification,
                // lesion size.
                descriptions = new IDescription[7];
                descriptions[0] = desShape;
                descriptions[1] = desOrientation;
                descriptions[2] = desEcho;
                descriptions[3] = desBoundary;
                descriptions[4] = desMargin;
                descriptions[5] = desCalcification;
                descriptions[6] = desLesionSize;

                return true;

            }
            catch (Exception ex)
            {
                // NotifyLog is raised only when a handler is attached; the caller still receives
                // an empty description array.
                this.NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Exception, "Error at LesionDescription", ex.Message));
                descriptions = new IDescription[0];
                return false;
            }
        }

        /// <summary>
        /// Produces five liver descriptions from the native codes. It needs both liver and lesion
        /// contours, and any missing input, zero-area ROI or exception gives false with an empty
        /// array.
        /// </summary>
        private bool LiverDescription(
            RawImage image,
            Rect lesionRoi,
            Point2D[][] liverContour,
            Point2D[][] lesionContour,
            out IDescription[] descriptions
        )
        {
            try
            {
                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }
                if (liverContour.Length == 0 || lesionContour.Length == 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }

                // Convert detected Liver Contours and lesion Contours into pointer passed to DLL:
                //   Liver contours
                int numOriLiverContour = liverContour.Length;
                // Liver contours are packed into one flat array; only the total point count goes
                // to the native routine, so contour boundaries are not passed on.
                int[] ObjLiverPointNums = new int[numOriLiverContour];
                int totalLiverPointsNum = 0;
                for (int i = 0; i < numOriLiverContour; ++i)
                {
                    int sum = liverContour[i].Length;
                    ObjLiverPointNums[i] = sum;
                    totalLiverPointsNum += sum;
                }
                StructCppPoint[] liverPoints = new StructCppPoint[totalLiverPointsNum];
                int count1 = 0;
                for (int i = 0; i < numOriLiverContour; ++i)
                {
                    for (int j = 0; j < ObjLiverPointNums[i]; ++j)
                    {
                        liverPoints[count1].x = liverContour[i][j].X;
                        liverPoints[count1].y = liverContour[i][j].Y;
                        count1++;
                    }
                }

                // Calculate total number of coordinate points for contours in current image
                //   and pass the coordinates to contour points pointer in DLL
                int totalLesionPointsNum = 0;
                int numOriLesionContour = lesionContour.Length;
                int[] ObjPointNums = new int[numOriLesionContour];
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    int sum = lesionContour[i].Length;
                    ObjPointNums[i] = sum;
                    totalLesionPointsNum += sum;
                }
                StructCppPoint[] lesionPoints = new StructCppPoint[totalLesionPointsNum];
                count1 = 0;
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    for (int j = 0; j < ObjPointNums[i]; ++j)
                    {
                        lesionPoints[count1].x = lesionContour[i][j].X;
                        lesionPoints[count1].y = lesionContour[i][j].Y;
                        count1++;
                    }
                }
                // Convert reanalysed ROI region vectors into pointer passed to DLL
                StructCppRoiRect roiVec = new StructCppRoiRect();
                roiVec.x = lesionRoi.Left;
                roiVec.y = lesionRoi.Top;
                roiVec.width = lesionRoi.Width;
                roiVec.height = lesionRoi.Height;

                // Initialize lesion descriptor struct that allocate spaces in memory and pass it to DLL function call
                StructCppDescriptionLiver lesionDescr = new StructCppDescriptionLiver();
                lesionDescr.liverBoundary = 0;
                lesionDescr.liverEcho = 0;
                lesionDescr.liverEchotexture = 0;
                lesionDescr.liverShape = 0;

                // Prepare data before calling LiverDescription
                GCHandle ImgDataHandle = GCHandle.Alloc(
                    image.DataBuffer, GCHandleType.Pinned);
                IntPtr ImgDataPtr = ImgDataHandle.AddrOfPinnedObject();

                GCHandle liverPointsHandle = GCHandle.Alloc(
                    liverPoints, GCHandleType.Pinned);
                IntPtr liverPointsPtr = liverPointsHandle.AddrOfPinnedObject();

                GCHandle lesionPointsHandle = GCHandle.Alloc(
                    lesionPoints, GCHandleType.Pinned);
                IntPtr lesionPointsPtr = lesionPointsHandle.AddrOfPinnedObject();

                /*病灶尺寸处理*/
                StructCppAxisPoint lesionSizeStruct = new StructCppAxisPoint();
                // Lesion axis points are computed from the lesion contour alone, not from the
                // liver contour.
                MyLesionAxisProcess(roiVec, totalLesionPointsNum, lesionPointsPtr, ref lesionSizeStruct);

                LiverDescription(
                    ImgDataPtr,
                    image.BytesPerPixel,
                    image.Width,
                    image.Height,
                    roiVec,
                    totalLiverPointsNum,
                    liverPointsPtr,
                    totalLesionPointsNum,
                    lesionPointsPtr,
                    ref lesionDescr);


                if (ImgDataHandle.IsAllocated)
                {
                    ImgDataHandle.Free();
                }
                if (liverPointsHandle.IsAllocated)
                {
                    liverPointsHandle.Free();
                }
                if (lesionPointsHandle.IsAllocated)
                {
                    lesionPointsHandle.Free();
                }


                EnumDesEchoPatternValue desEchoValue;
                // Codes outside 1 to 6, including the untouched 0, become AnechoicPartial.
                switch (lesionDescr.liverEcho)
                {
                    case 1:
                        desEchoValue = EnumDesEchoPatternValue.Anechoic;
                        break;
                    case 2:
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                        break;
                    case 3:
                        desEchoValue = EnumDesEchoPatternValue.Heterogeneous;
                        break;
                    case 4:
                        desEchoValue = EnumDesEchoPatternValue.Homogeneous;
                        break;
                    case 5:
                        desEchoValue = EnumDesEchoPatternValue.HomogeneousMarkedHypoecho;
                        break;
                    case 6:
                        desEchoValue = EnumDesEchoPatternValue.HomogeneousMildlyHypoecho;
                        break;
                    default:
                        desEchoValue = EnumDesEchoPatternValue.AnechoicPartial;
                        break;
                }
                DescriptionEchoPattern desEcho = new DescriptionEchoPattern(desEchoValue);

                EnumDesLiverShapeValue desShapeValue;
                // Shape, boundary and echo texture codes outside 1 and 2 fall back to
                // RegularSurface, Clear and Clean respectively.
                switch (lesionDescr.liverShape)
                {
                    case 1:
                        desShapeValue = EnumDesLiverShapeValue.RegularSurface;
                        break;
                    case 2:
                        desShapeValue = EnumDesLiverShapeValue.Overflow;
                        break;
                    default:
                        desShapeValue = EnumDesLiverShapeValue.RegularSurface;
                        break;
                }
                DescriptionLiverShape desShape = new DescriptionLiverShape(desShapeValue);

                EnumDesLiverBoundaryValue desBoundaryValue;
                switch (lesionDescr.liverBoundary)
                {
                    case 1:
                        desBoundaryValue = EnumDesLiverBoundaryValue.Clear;
                        break;
                    case 2:
                        desBoundaryValue = EnumDesLiverBoundaryValue.Angle;
                        break;
                    default:
                        desBoundaryValue = EnumDesLiverBoundaryValue.Clear;
                        break;
                }
                DescriptionLiverBoundary desBoundary = new DescriptionLiverBoundary(desBoundaryValue);

                EnumDesLiverEchoTextureValue desEchoTextureValue;
                switch (lesionDescr.liverEchotexture)
                {
                    case 1:
                        desEchoTextureValue = EnumDesLiverEchoTextureValue.Clean;
                        break;
                    case 2:
                        desEchoTextureValue = EnumDesLiverEchoTextureValue.Coarse;
                        break;
                    default:
                        desEchoTextureValue = EnumDesLiverEchoTextureValue.Clean;
                        break;
                }
                DescriptionLiverEchoTexture desEchoTexture = new DescriptionLiverEchoTexture(desEchoTextureValue);

                /*更改计算尺寸的方法*/
                Point2D horizonPt1 = new Point2D(lesionSizeStruct.horizonPt1.x, lesionSizeStruct.horizonPt1.y);
                Point2D horizonPt2 = new Point2D(lesionSizeStruct.horizonPt2.x, lesionSizeStruct.horizonPt2.y);
                Point2D verticalPt1 = new Point2D(lesionSizeStruct.verticalPt1.x, lesionSizeStruct.verticalPt1.y);
                Point2D verticalPt2 = new Point2D(lesionSizeStruct.verticalPt2.x, lesionSizeStruct.verticalPt2.y);
                DescriptionLesionSize desLesionSize = new DescriptionLesionSize(new LesionSize(horizonPt1, horizonPt2, verticalPt1, verticalPt2));

                // Fixed order: echo pattern, shape, boundary, echo texture, lesion size.
                descriptions = new IDescription[5];
                descriptions[0] = desEcho;
                descriptions[1] = desShape;
                descriptions[2] = desBoundary;
                descriptions[3] = desEchoTexture;
                descriptions[4] = desLesionSize;
                return true;
            }
            catch (Exception ex)
            {
                this.NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Exception, "Error at LesionDescription", ex.Message));
                descriptions = new IDescription[0];
                return false;
            }
        }
        /// <summary>
        /// Produces four thyroid descriptions plus lesion size. It needs thyroid and lesion
        /// contours and accepts optional calcification contours. When useAfteProcess is set, the
        /// codes are adjusted by label. Missing input, a zero-area ROI or an exception gives false
        /// with an empty array.
        /// </summary>
        private bool ThyroidDescription(
            RawImage image,
            Rect lesionRoi,
            Point2D[][] thyroidContour,
            Point2D[][] lesionContour,
            Point2D[][] calcificationContour,
            int label,
            bool useAfteProcess,
            out IDescription[] descriptions
        )
        {
            try
            {
                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }
                if (thyroidContour.Length == 0 || lesionContour.Length == 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }

                // Convert detected lesion Contours into pointer passed to DLL:
                //   thyroid contours
                int numOriThyroidContour = thyroidContour.Length;
                int[] ObjThyroidPointNums = new int[numOriThyroidContour];
                int totalThyroidPointsNum = 0;
                for (int i = 0; i < numOriThyroidContour; ++i)
                {
                    int sum = thyroidContour[i].Length;
                    ObjThyroidPointNums[i] = sum;
                    totalThyroidPointsNum += sum;
                }
                StructCppPoint[] thyroidPoints = new StructCppPoint[totalThyroidPointsNum];
                int count1 = 0;
                for (int i = 0; i < numOriThyroidContour; ++i)
                {
                    for (int j = 0; j < ObjThyroidPointNums[i]; ++j)
                    {
                        thyroidPoints[count1].x = thyroidContour[i][j].X;
                        thyroidPoints[count1].y = thyroidContour[i][j].Y;
                        count1++;
                    }
                }

                // Calculate total number of coordinate points for contours in current image
                //   and pass the coordinates to contour points pointer in DLL
                int totalLesionPointsNum = 0;
                int numOriLesionContour = lesionContour.Length;
                int[] ObjPointNums = new int[numOriLesionContour];
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    int sum = lesionContour[i].Length;
                    ObjPointNums[i] = sum;
                    totalLesionPointsNum += sum;
                }
                StructCppPoint[] lesionPoints = new StructCppPoint[totalLesionPointsNum];
                count1 = 0;
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    for (int j = 0; j < ObjPointNums[i]; ++j)
                    {
                        lesionPoints[count1].x = lesionContour[i][j].X;
                        lesionPoints[count1].y = lesionContour[i][j].Y;
                        count1++;
                    }
                }

                // Calculate total number of coordinate points for contours in current image
                //   and pass the coordinates to contour points pointer in DLL
                int num_contours = 0; //Calcification
                int[] contourLen;
                int contourPoints_count = 0;
                StructCppPoint[] p_contourPoints;
                if (calcificationContour != null)
                {
                    num_contours = calcificationContour.Length;
                    contourLen = new int[num_contours];
                    contourPoints_count = 0;
                    int singleLen = 0;
                    for (int i = 0; i < num_contours; ++i)
                    {
                        singleLen = calcificationContour[i].Length;
                        contourLen[i] = singleLen;
                        contourPoints_count += singleLen;
                    }
                    p_contourPoints = new StructCppPoint[contourPoints_count];

                    count1 = 0;
                    for (int i = 0; i < num_contours; ++i)
                    {
                        for (int j = 0; j < contourLen[i]; ++j)
                        {
                            p_contourPoints[count1].x = calcificationContour[i][j].X;
                            p_contourPoints[count1].y = calcificationContour[i][j].Y;
                            count1++;
                        }
                    }
                }
                else
                {
                    contourLen = new int[0];
                    p_contourPoints = new StructCppPoint[0];
                }

                // Convert reanalysed ROI region vectors into pointer passed to DLL
                StructCppRoiRect roiVec = new StructCppRoiRect();
                roiVec.x = lesionRoi.Left;
                roiVec.y = lesionRoi.Top;
                roiVec.width = lesionRoi.Width;
                roiVec.height = lesionRoi.Height;

                // Initialize lesion descriptor struct that allocate spaces in memory and pass it to DLL function call
                StructCppDescriptionThyroid lesionDescr = new StructCppDescriptionThyroid();
                // Unlike the breast and liver routines, code 0 is a listed value here. A field the
                // native call leaves untouched therefore maps to Anechoic, ParallelOfBodyAxis,
                // SmoothRegularContour or None rather than to a default branch.
                lesionDescr.ThyroidEchoPattern = 0;
                lesionDescr.ThyroidMargin = 0;
                lesionDescr.ThyroidEchogenicFoci = 0;
                lesionDescr.ThyroidShape = 0;

                // Prepare data before calling ThyroidDescriptionModelAfterProcess
                GCHandle ImgDataHandle = GCHandle.Alloc(
                            image.DataBuffer, GCHandleType.Pinned);
                IntPtr ImgDataPtr = ImgDataHandle.AddrOfPinnedObject();

                GCHandle thyroidPointsHandle = GCHandle.Alloc(
                            thyroidPoints, GCHandleType.Pinned);
                IntPtr thyroidPointsPtr = thyroidPointsHandle.AddrOfPinnedObject();

                GCHandle lesionPointsHandle = GCHandle.Alloc(
                            lesionPoints, GCHandleType.Pinned);
                IntPtr lesionPointsPtr = lesionPointsHandle.AddrOfPinnedObject();

                GCHandle contour_PointsHandle = GCHandle.Alloc(
                            p_contourPoints, GCHandleType.Pinned);
                IntPtr contour_PointsPtr = contour_PointsHandle.AddrOfPinnedObject();

                /*病灶尺寸处理*/
                StructCppAxisPoint lesionSizeStruct = new StructCppAxisPoint();
                // As elsewhere, the axis points come from the lesion contour within the widened
                // ROI and are computed before the thyroid routine runs.
                MyLesionAxisProcess(roiVec, totalLesionPointsNum, lesionPointsPtr, ref lesionSizeStruct);

                ThyroidDescriptionModelAfterProcess(
                            ImgDataPtr,
                            image.BytesPerPixel,
                            image.Width,
                            image.Height,
                            totalThyroidPointsNum,
                            thyroidPointsPtr,
                            totalLesionPointsNum,
                            lesionPointsPtr,
                            num_contours,
                            contourLen,
                            contour_PointsPtr,
                            roiVec,
                            ref lesionDescr);

                if (ImgDataHandle.IsAllocated)
                {
                    ImgDataHandle.Free();
                }
                if (thyroidPointsHandle.IsAllocated)
                {
                    thyroidPointsHandle.Free();
                }
                if (lesionPointsHandle.IsAllocated)
                {
                    lesionPointsHandle.Free();
                }
                if (contour_PointsHandle.IsAllocated)
                {
                    contour_PointsHandle.Free();
                }


                EnumDesThyroidEchoPatternValue desEchoValue;
                // Codes outside 0 to 4 become HomogeneousLow.
                switch (lesionDescr.ThyroidEchoPattern)
                {
                    case 0:
                        desEchoValue = EnumDesThyroidEchoPatternValue.Anechoic;
                        break;
                    case 1:
                        desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousHigh;
                        break;
                    case 2:
                        desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousIso;
                        break;
                    case 3:
                        desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousLow;
                        break;
                    case 4:
                        desEchoValue = EnumDesThyroidEchoPatternValue.Heterogeneous;
                        break;
                    default:
                        desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousLow;
                        break;
                }

                EnumDesThyroidShapeValue desShapeValue;
                switch (lesionDescr.ThyroidShape)
                {
                    case 0:
                        desShapeValue = EnumDesThyroidShapeValue.ParallelOfBodyAxis;
                        break;
                    case 1:
                        desShapeValue = EnumDesThyroidShapeValue.NotParallelOfBodyAxis;
                        break;
                    default:
                        desShapeValue = EnumDesThyroidShapeValue.ParallelOfBodyAxis;
                        break;
                }

                EnumDesThyroidMarginValue desMarginValue;
                // Margin codes outside 0 to 4 become SmoothRegularContour, and echogenic foci
                // codes outside 0 to 2 become None.
                switch (lesionDescr.ThyroidMargin)
                {
                    case 0:
                        desMarginValue = EnumDesThyroidMarginValue.SmoothRegularContour;
                        break;
                    case 1:
                        desMarginValue = EnumDesThyroidMarginValue.Ill_Defined;
                        break;
                    case 2:
                        desMarginValue = EnumDesThyroidMarginValue.IrregularAngulation;
                        break;
                    case 3:
                        desMarginValue = EnumDesThyroidMarginValue.ExtrathyroidalHypervascularity;
                        break;
                    case 4:
                        desMarginValue = EnumDesThyroidMarginValue.TaiLikeProjectionAbroad;
                        break;
                    default:
                        desMarginValue = EnumDesThyroidMarginValue.SmoothRegularContour;
                        break;
                }

                EnumDesThyroidEchogenicFociValue desEchogenicFociValue;
                switch (lesionDescr.ThyroidEchogenicFoci)
                {
                    case 0:
                        desEchogenicFociValue = EnumDesThyroidEchogenicFociValue.None;
                        break;
                    case 1:
                        desEchogenicFociValue = EnumDesThyroidEchogenicFociValue.Macro_Calcification;
                        break;
                    case 2:
                        desEchogenicFociValue = EnumDesThyroidEchogenicFociValue.Calcification;
                        break;
                    default:
                        desEchogenicFociValue = EnumDesThyroidEchogenicFociValue.None;
                        break;
                }
                if (useAfteProcess)
                {
                    // Label 1 forces an anechoic, smoothly outlined lesion with no echogenic foci.
                    if (label == 1)
                    {
                        desEchoValue = EnumDesThyroidEchoPatternValue.Anechoic;
                        desMarginValue = EnumDesThyroidMarginValue.SmoothRegularContour;
                        desEchogenicFociValue = EnumDesThyroidEchogenicFociValue.None;
                    }
                    else if (label == 2)
                    {
                        // Label 2 replaces an anechoic or heterogeneous echo with homogeneous low
                        // and forces a smooth margin.
                        if ((desEchoValue == EnumDesThyroidEchoPatternValue.Anechoic) ||
                            (desEchoValue == EnumDesThyroidEchoPatternValue.Heterogeneous))
                        {
                            desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousLow;
                        }
                        desMarginValue = EnumDesThyroidMarginValue.SmoothRegularContour;
                    }
                    else if (label >= 3 && label < 7)
                    {
                        // Labels 3 to 6 never stay anechoic, and label 3 also never stays
                        // heterogeneous; both become homogeneous low.
                        if (label == 3 && desEchoValue == EnumDesThyroidEchoPatternValue.Heterogeneous)
                        {
                            desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousLow;
                        }
                        if (desEchoValue == EnumDesThyroidEchoPatternValue.Anechoic)
                        {
                            desEchoValue = EnumDesThyroidEchoPatternValue.HomogeneousLow;
                        }

                        // For labels 3 to 6, a lesion with no suspicious shape, margin or foci
                        // finding gets an ill-defined margin, so at least one suspicious finding
                        // is shown. Labels 0 and 7 or above are not adjusted.
                        if (desShapeValue == EnumDesThyroidShapeValue.ParallelOfBodyAxis &&
                            desMarginValue == EnumDesThyroidMarginValue.SmoothRegularContour &&
                            desEchogenicFociValue == EnumDesThyroidEchogenicFociValue.None)
                        {
                            desMarginValue = EnumDesThyroidMarginValue.Ill_Defined;
                        }

                    }
                }


                DescriptionThyroidEchoPattern desEcho = new DescriptionThyroidEchoPattern(desEchoValue);
                DescriptionThyroidShape desShape = new DescriptionThyroidShape(desShapeValue);
                DescriptionThyroidMargin desMargin = new DescriptionThyroidMargin(desMarginValue);
                DescriptionThyroidEchogenicFoci desEchogenicFoci = new DescriptionThyroidEchogenicFoci(desEchogenicFociValue);

                /*更改计算尺寸的方法*/
                Point2D horizonPt1 = new Point2D(lesionSizeStruct.horizonPt1.x, lesionSizeStruct.horizonPt1.y);
                Point2D horizonPt2 = new Point2D(lesionSizeStruct.horizonPt2.x, lesionSizeStruct.horizonPt2.y);
                Point2D verticalPt1 = new Point2D(lesionSizeStruct.verticalPt1.x, lesionSizeStruct.verticalPt1.y);
                Point2D verticalPt2 = new Point2D(lesionSizeStruct.verticalPt2.x, lesionSizeStruct.verticalPt2.y);
                DescriptionLesionSize desLesionSize = new DescriptionLesionSize(new LesionSize(horizonPt1, horizonPt2, verticalPt1, verticalPt2));

                // Fixed order: echo pattern, shape, margin, echogenic foci, lesion size.
                descriptions = new IDescription[5];
                descriptions[0] = desEcho;
                descriptions[1] = desShape;
                descriptions[2] = desMargin;
                descriptions[3] = desEchogenicFoci;
                descriptions[4] = desLesionSize;
                return true;
            }
            catch (Exception ex)
            {
                this.NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Exception, "Error at LesionDescription", ex.Message));
                descriptions = new IDescription[0];
                return false;
            }
        }


        /// <summary>
        /// Produces six carotid plaque descriptions: location, echo pattern, stenosis rate, inner
        /// diameter, intima-media thickness and size. Process overwrites indices 2 and 3 after the
        /// batch computation, so this order must stay as it is. Missing contours, a zero-area ROI
        /// or an exception gives false with an empty array.
        /// </summary>
        private bool CarotidQlaqueDescription(
            RawImage image,
            Rect lesionRoi,
            Point2D[][] carotidContour,
            Point2D[][] lesionContour,
            out IDescription[] descriptions
        )
        {
            try
            {
                StructCppDescriptionCarotidQlaque lesionDescr = new StructCppDescriptionCarotidQlaque();

                if (lesionRoi.Width * lesionRoi.Height <= 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }
                if (carotidContour.Length == 0 || lesionContour.Length == 0)
                {
                    descriptions = new IDescription[0];
                    return false;
                }

                // Convert detected Carotid Contours and lesion Contours into pointer passed to DLL:
                //   Carotid contours
                int numOriCarotidContour = carotidContour.Length;
                int[] ObjCarotidPointNums = new int[numOriCarotidContour];
                int totalCarotidPointsNum = 0;
                for (int i = 0; i < numOriCarotidContour; ++i)
                {
                    int sum = carotidContour[i].Length;
                    ObjCarotidPointNums[i] = sum;
                    totalCarotidPointsNum += sum;
                }
                StructCppPoint[] carotidPoints = new StructCppPoint[totalCarotidPointsNum];
                int count1 = 0;
                // Copies the per-vessel point counts for the native call. They let it tell
                // separate vessel contours apart inside the flat carotid point array.
                int[] vesselLen = new int[numOriCarotidContour];
                for (int i = 0; i <= numOriCarotidContour - 1; ++i)
                {
                    vesselLen[i] = ObjCarotidPointNums[i];
                }
                for (int i = 0; i < numOriCarotidContour; ++i)
                {
                    for (int j = 0; j < ObjCarotidPointNums[i]; ++j)
                    {
                        carotidPoints[count1].x = carotidContour[i][j].X;
                        carotidPoints[count1].y = carotidContour[i][j].Y;
                        count1++;
                    }
                }

                // Calculate total number of coordinate points for contours in current image
                //   and pass the coordinates to contour points pointer in DLL
                int totalLesionPointsNum = 0;
                int numOriLesionContour = lesionContour.Length;
                int[] ObjPointNums = new int[numOriLesionContour];
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    int sum = lesionContour[i].Length;
                    ObjPointNums[i] = sum;
                    totalLesionPointsNum += sum;
                }
                StructCppPoint[] lesionPoints = new StructCppPoint[totalLesionPointsNum];
                count1 = 0;
                for (int i = 0; i < numOriLesionContour; ++i)
                {
                    for (int j = 0; j < ObjPointNums[i]; ++j)
                    {
                        lesionPoints[count1].x = lesionContour[i][j].X;
                        lesionPoints[count1].y = lesionContour[i][j].Y;
                        count1++;
                    }
                }
                // Convert reanalysed ROI region vectors into pointer passed to DLL
                StructCppRoiRect roiVec = new StructCppRoiRect();
                roiVec.x = lesionRoi.Left;
                roiVec.y = lesionRoi.Top;
                roiVec.width = lesionRoi.Width;
                roiVec.height = lesionRoi.Height;

                // Codes start at 0, outside the listed cases, so untouched fields become Single
                // and HomogeneousIso.
                lesionDescr.qlaqueEchoPattern = 0;
                lesionDescr.qlaqueLocation = 0;


                GCHandle ImgDataHandle = GCHandle.Alloc(
                    image.DataBuffer, GCHandleType.Pinned);
                IntPtr ImgDataPtr = ImgDataHandle.AddrOfPinnedObject();

                GCHandle carotidPointsHandle = GCHandle.Alloc(
                    carotidPoints, GCHandleType.Pinned);
                IntPtr carotidPointsPtr = carotidPointsHandle.AddrOfPinnedObject();

                GCHandle lesionPointsHandle = GCHandle.Alloc(
                    lesionPoints, GCHandleType.Pinned);
                IntPtr lesionPointsPtr = lesionPointsHandle.AddrOfPinnedObject();

                /*病灶尺寸处理*/
                StructCppAxisPoint lesionSizeStruct = new StructCppAxisPoint();
                MyLesionAxisProcess(roiVec, totalLesionPointsNum, lesionPointsPtr, ref lesionSizeStruct);

                CarotidPlaqueDescription(
                    ImgDataPtr,
                    image.BytesPerPixel,
                    image.Width,
                    image.Height,
                    roiVec,
                    numOriCarotidContour,
                    vesselLen,
                    totalCarotidPointsNum,
                    carotidPointsPtr,
                    totalLesionPointsNum,
                    lesionPointsPtr,
                    ref lesionDescr);

                if (ImgDataHandle.IsAllocated)
                {
                    ImgDataHandle.Free();
                }
                if (carotidPointsHandle.IsAllocated)
                {
                    carotidPointsHandle.Free();
                }
                if (lesionPointsHandle.IsAllocated)
                {
                    lesionPointsHandle.Free();
                }

                EnumDesQlaqueLocationValue qlaqueLocationValue;
                switch (lesionDescr.qlaqueLocation)
                {
                    case 1:
                        qlaqueLocationValue = EnumDesQlaqueLocationValue.Single;
                        break;
                    case 2:
                        qlaqueLocationValue = EnumDesQlaqueLocationValue.Double;
                        break;
                    case 3:
                        qlaqueLocationValue = EnumDesQlaqueLocationValue.Multiple;
                        break;
                    default:
                        qlaqueLocationValue = EnumDesQlaqueLocationValue.Single;
                        break;
                }
                DescriptionQlaqueLocation desQlaqueLocation = new DescriptionQlaqueLocation(qlaqueLocationValue);

                EnumDesQlaqueEchoPatternValue qlaqueEcho_PatternValue;
                switch (lesionDescr.qlaqueEchoPattern)
                {
                    case 1:
                        qlaqueEcho_PatternValue = EnumDesQlaqueEchoPatternValue.HomogeneousIso;
                        break;
                    case 2:
                        qlaqueEcho_PatternValue = EnumDesQlaqueEchoPatternValue.Hypo;
                        break;
                    case 3:
                        qlaqueEcho_PatternValue = EnumDesQlaqueEchoPatternValue.Strong;
                        break;
                    default:
                        qlaqueEcho_PatternValue = EnumDesQlaqueEchoPatternValue.HomogeneousIso;
                        break;
                }
                DescriptionQlaqueEchoPattern desQlaqueEchoPattern = new DescriptionQlaqueEchoPattern(qlaqueEcho_PatternValue);
                // The per-lesion rate is always 0 here, whatever the native call wrote; the batch
                // computation in Process supplies the rate.
                lesionDescr.carotidRateOfStenosis = 0.0f;
                DescriptionCarotidRateOfStenosis desCarotidRateOfStenosis = new DescriptionCarotidRateOfStenosis(lesionDescr.carotidRateOfStenosis);

                /*更改病灶尺寸的获取方法*/
                Point2D horizonPt1 = new Point2D(lesionSizeStruct.horizonPt1.x, lesionSizeStruct.horizonPt1.y);
                Point2D horizonPt2 = new Point2D(lesionSizeStruct.horizonPt2.x, lesionSizeStruct.horizonPt2.y);
                Point2D verticalPt1 = new Point2D(lesionSizeStruct.verticalPt1.x, lesionSizeStruct.verticalPt1.y);
                Point2D verticalPt2 = new Point2D(lesionSizeStruct.verticalPt2.x, lesionSizeStruct.verticalPt2.y);
                DescriptionLesionSize desLesionSize = new DescriptionLesionSize(new LesionSize(horizonPt1, horizonPt2, verticalPt1, verticalPt2));
                // Both measuring lines are read directly from the end points the native routine
                // wrote into the struct.
                DescriptionCarotidInnerDiameter innerDiameter = new DescriptionCarotidInnerDiameter(new MeasuringLine(new Point2D(lesionDescr.carotidInnerDiameterStartPoint.X, lesionDescr.carotidInnerDiameterStartPoint.Y), new Point2D(lesionDescr.carotidInnerDiameterEndPoint.X, lesionDescr.carotidInnerDiameterEndPoint.Y)));
                DescriptionCarotidIntimaMediaThickness IntimaMediaThickness = new DescriptionCarotidIntimaMediaThickness(new MeasuringLine(new Point2D(lesionDescr.carotidIntimaMediaThicknessStartPoint.X, lesionDescr.carotidIntimaMediaThicknessStartPoint.Y), new Point2D(lesionDescr.carotidIntimaMediaThicknessEndPoint.X, lesionDescr.carotidIntimaMediaThicknessEndPoint.Y)));

                descriptions = new IDescription[6];
                descriptions[0] = desQlaqueLocation;
                descriptions[1] = desQlaqueEchoPattern;
                descriptions[2] = desCarotidRateOfStenosis;
                descriptions[3] = innerDiameter;
                descriptions[4] = IntimaMediaThickness;
                descriptions[5] = desLesionSize;
                return true;
            }
            catch (Exception ex)
            {
                this.NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Exception, "Error at CarotidQlaqueDescription", ex.Message));
                descriptions = new IDescription[0];
                return false;
            }

        }


        /// <summary>
        /// Collects every carotid image entry of the batch, pairs label 1 plaques with vessel
        /// contours and flattens them into label, length and point arrays for
        /// PostProcessCalNarrowRate. The rate and measurement points come back through narrowRate
        /// and the caller's buffer. It has no try block, so failures propagate out of Process, and
        /// it returns true on every path that does not throw.
        /// </summary>
        private bool ProcessCarotidQlaqueDescriptionData(
            TaskInputLesionDescription taskInputTrans,
            List<int> index,
            InferenceNetworkUtils.StructMyPoint[] narrowRateMeasurementPoint,
            ref float narrowRate
            )
        {
            Dictionary<DetectedOrgan, List<DetectedLesion>> total_organ_lesion_map = new Dictionary<DetectedOrgan, List<DetectedLesion>>();
            // Image size comes from the last carotid entry handled and stays 0 if none is handled.
            int imWidth = 0, imHeight = 0;
            List<int> carotid_index = new List<int>();
            int imageInfos_count = taskInputTrans.ImageInfos.Count;
            bool ArteryContian = false;

            for (int i = 0; i < imageInfos_count; i++)
            {
                TaskLesionDescriptionInputImageExtraInfo imageInfo = taskInputTrans.ImageInfos[i];
                // An organ's label is its EnumOrgans value, so this selects carotid entries.
                if (imageInfo.Organ.Label == (int)EnumOrgans.CarotidArtery)
                {
                    if (imageInfo.Organ.Contours.Length >= 2)/*可能会出现结节位置在两个血管之间的可能性*/
                    {
                        // One carotid entry with two or more vessel contours is enough to send the
                        // whole batch down the multi-vessel path.
                        ArteryContian = true;
                    }
                    carotid_index.Add(i);
                }
            }

            // List<int> keys compare by reference, so every computed centre is a separate entry
            // even when two centres have equal coordinates.
            Dictionary<List<int>, DetectedLesion> center_point_map_lesion = new Dictionary<List<int>, DetectedLesion>();
            Dictionary<List<int>, DetectedOrgan> center_point_map_organ = new Dictionary<List<int>, DetectedOrgan>();
            if (ArteryContian)
            {
                // Vessel centres are taken only from the first entry with two or more contours.
                // Later entries add plaques but no vessels.
                bool organCentersAdded = false;
                for (int i = 0; i < carotid_index.Count; i++)
                {
                    int ii = carotid_index[i];
                    if (taskInputTrans.ImageInfos[ii].Organ.Contours.Length >= 2)
                    {

                        TaskLesionDescriptionInputImageExtraInfo imageInfo = taskInputTrans.ImageInfos[ii];
                        InferenceNetworkInputImage image = imageInfo.Image;
                        imWidth = image.Image.Width;
                        imHeight = image.Image.Height;
                        int image_index = imageInfo.ImageIndex;
                        DetectedOrgan organ = imageInfo.Organ;
                        int lesion_index = imageInfo.LesionIndex;
                        DetectedLesion detectedLesion = taskInputTrans.Lesions[image_index][organ][lesion_index];
                        Rect imageRect = new Rect(0, 0, image.Image.Width, image.Image.Height);
                        // The crop range is the full image width, so filtering removes only
                        // contour points whose X lies outside 0 to the image width; Y is not
                        // checked.
                        int cropLeft = imageRect.Left;
                        int cropRight = imageRect.Left + imageRect.Width;
                        if (!organCentersAdded)
                        {
                            organCentersAdded = true;
                            for (int j = 0; j < imageInfo.Organ.Contours.Length; j++)
                            {
                                // The filtered array is written back into the organ's own contour
                                // array before its centre is computed.
                                removePointOutofBBox(ref imageInfo.Organ.Contours[j], cropLeft, cropRight);
                                Point2D[] objContour = imageInfo.Organ.Contours[j];
                                List<int> center_point = CalCenter(objContour);
                                Point2D[][] objArray = new Point2D[][] { objContour };
                                // Each vessel contour becomes its own single-contour organ with
                                // confidence 1 and the shared bounding box, so the native call
                                // sees every vessel as a separate object.
                                DetectedOrgan detectedOrgan = new DetectedOrgan(EnumScanParts.Neck, EnumOrgans.CarotidArtery, 1.0f, imageInfo.Organ.BoundingBox, objArray);
                                center_point_map_organ[center_point] = detectedOrgan;
                            }
                        }
                        // Only plaques with label 1 and a contour take part in the stenosis
                        // computation.
                        if (detectedLesion.Label == 1 && detectedLesion.Contours.Length != 0)
                        {
                            removePointOutofBBox(ref detectedLesion.Contours[0], cropLeft, cropRight);
                            List<int> lesionCenter = new List<int>();
                            // Plaque centre is the box centre with integer division. A box with
                            // left edge 100 and width 41 gives 100 + 20 = 120.
                            lesionCenter.Add(detectedLesion.BoundingBox.Left + detectedLesion.BoundingBox.Width / 2);
                            lesionCenter.Add(detectedLesion.BoundingBox.Top + detectedLesion.BoundingBox.Height / 2);
                            // The plaque is rebuilt with zero priority values but shares the
                            // original contour arrays, including the filtered first contour.
                            DetectedLesion plaqueLesion = new DetectedLesion(EnumScanParts.Neck, EnumOrgans.Neck,
                                EnumLesionType.FocalLesion, detectedLesion.Label,
                                detectedLesion.Confidence, 0.0f, 0.0f,
                                0.0f, detectedLesion.BoundingBox,
                                detectedLesion.Contours);
                            center_point_map_lesion[lesionCenter] = plaqueLesion;
                        }
                        // Every entry resets all vessel lists and reassigns every plaque collected
                        // so far, so after the last entry each plaque appears exactly once, under
                        // its nearest vessel.
                        foreach (List<int> organCenter in center_point_map_organ.Keys)
                        {
                            total_organ_lesion_map[center_point_map_organ[organCenter]] = new List<DetectedLesion>();
                        }
                        foreach (List<int> lesionCenter in center_point_map_lesion.Keys)
                        {
                            double minDistance = 10000.0;
                            List<int> nearestCenter = new List<int>();
                            foreach (List<int> organCenter in center_point_map_organ.Keys)
                            {
                                // Euclidean distance between centres. For a plaque at (120, 200)
                                // and vessels at (100, 150) and (110, 320), the distances are
                                // about 53.9 and 120.4, so the first vessel wins.
                                double distance = Math.Sqrt(Math.Pow(lesionCenter[0] - organCenter[0], 2.0) + Math.Pow(lesionCenter[1] - organCenter[1], 2.0));
                                if (distance < minDistance)
                                {
                                    nearestCenter = organCenter;
                                    minDistance = distance;
                                }
                            }
                            total_organ_lesion_map[center_point_map_organ[nearestCenter]].Add(center_point_map_lesion[lesionCenter]);
                        }
                    }
                }
            }
            else
            {
                // Single-vessel path: one shared list gathers the label 1 plaques of all carotid
                // entries.
                List<DetectedLesion> tempLesions = new List<DetectedLesion>();
                for (int i = 0; i < carotid_index.Count; i++)
                {
                    int ii = carotid_index[i];
                    TaskLesionDescriptionInputImageExtraInfo imageInfo = taskInputTrans.ImageInfos[ii];
                    InferenceNetworkInputImage image = imageInfo.Image;
                    imWidth = image.Image.Width;
                    imHeight = image.Image.Height;
                    int image_index = imageInfo.ImageIndex;
                    DetectedOrgan organ = imageInfo.Organ;
                    int lesion_index = imageInfo.LesionIndex;
                    DetectedLesion detectedLesion = taskInputTrans.Lesions[image_index][organ][lesion_index];
                    Rect imageRect = new Rect(0, 0, image.Image.Width, image.Image.Height);
                    int cropLeft = imageRect.Left;
                    int cropRight = imageRect.Left + imageRect.Width;
                    if (organ.Organ == EnumOrgans.CarotidArtery)
                    {
                        // The lesion contour is filtered even when the plaque is not used.
                        // Filtering twice gives the same result. Entries without a contour have
                        // nothing to filter and are not used.
                        if (detectedLesion.Contours.Length != 0)
                        {
                            removePointOutofBBox(ref detectedLesion.Contours[0], cropLeft, cropRight);
                        }
                        if (detectedLesion.Label == 1 && detectedLesion.Contours.Length != 0)
                        {
                            removePointOutofBBox(ref detectedLesion.Contours[0], cropLeft, cropRight);
                            tempLesions.Add(new DetectedLesion(EnumScanParts.Neck, EnumOrgans.Neck,
                                EnumLesionType.FocalLesion, detectedLesion.Label,
                                detectedLesion.Confidence, 0.0f, 0.0f,
                                0.0f, detectedLesion.BoundingBox,
                                detectedLesion.Contours));
                        }
                        // Every carotid organ key maps to the same list instance, which
                        // accumulates all label 1 plaques seen so far. An organ without a vessel
                        // contour is left out.
                        if (organ.Contours.Length != 0)
                        {
                            total_organ_lesion_map[organ] = tempLesions;
                        }

                    }
                }

            }
            // Flattens the map as each vessel followed by its plaques, using only first contours.
            // For example, vessel A with 200 points and a 40-point plaque, then vessel B with 180
            // points, gives the lengths 200, 40, 180, a total of 420 points and 3 objects. In the
            // single-vessel path the same plaques follow every vessel key, because all keys share
            // one list.
            int total_num = 0;
            List<int> objLabelType = new List<int>();
            List<int> objContourLen = new List<int>();
            int objNum = 0;
            foreach (DetectedOrgan key in total_organ_lesion_map.Keys)
            {
                objLabelType.Add(key.Label);
                int len = key.Contours[0].Length;
                objContourLen.Add(len);
                total_num += len;
                objNum++;
                foreach (DetectedLesion lesion in total_organ_lesion_map[key])
                {
                    objLabelType.Add(lesion.Label);
                    int len2 = lesion.Contours[0].Length;
                    objContourLen.Add(len2);
                    total_num += len2;
                    objNum++;
                }
            }
            // Calculate total number of coordinate points for contours in current image/*输入所有的点*/
            InferenceNetworkUtils.StructMyPoint[] p_obj_contourPolyData = new InferenceNetworkUtils.StructMyPoint[total_num];
            // The second pass enumerates the unchanged dictionary in the same order as the first,
            // so len_count walks the recorded lengths in step with the contours being copied.
            int len_count = 0;
            int total_num_count = 0;
            foreach (DetectedOrgan key in total_organ_lesion_map.Keys)
            {
                int len = objContourLen[len_count];
                for (int m = 0; m < len; ++m)
                {
                    p_obj_contourPolyData[total_num_count + m].X = key.Contours[0][m].X;
                    p_obj_contourPolyData[total_num_count + m].Y = key.Contours[0][m].Y;
                }
                len_count++;
                total_num_count += len;
                foreach (DetectedLesion lesion in total_organ_lesion_map[key])
                {
                    int len2 = objContourLen[len_count];
                    for (int m = 0; m < len2; ++m)
                    {
                        p_obj_contourPolyData[total_num_count + m].X = lesion.Contours[0][m].X;
                        p_obj_contourPolyData[total_num_count + m].Y = lesion.Contours[0][m].Y;
                    }
                    len_count++;
                    total_num_count += len2;
                }
            }
            // The lists are copied into plain arrays for marshalling, one label and one length per
            // object in the same order as the flat points.
            int labelCount = objLabelType.Count;
            int[] p_obj_type = new int[labelCount];
            int[] singleContourCntLen = new int[objContourLen.Count];
            for (int m = 0; m < labelCount; ++m)
            {
                p_obj_type[m] = objLabelType[m];
            }
            for (int m = 0; m < objContourLen.Count; ++m)
            {
                singleContourCntLen[m] = objContourLen[m];
            }
            // Both arrays are pinned for the duration of the native call, which writes the
            // measurement points into the caller's buffer.
            GCHandle contour_PointsHandle = GCHandle.Alloc(
                p_obj_contourPolyData, GCHandleType.Pinned);
            IntPtr contour_PointsPtr = contour_PointsHandle.AddrOfPinnedObject();
            GCHandle narrowRateMeasurementPointHandle = GCHandle.Alloc(
               narrowRateMeasurementPoint, GCHandleType.Pinned);
            IntPtr narrowRateMeasurementPointPtr = narrowRateMeasurementPointHandle.AddrOfPinnedObject();


            PostProcessCalNarrowRate(imWidth, imHeight, objNum, p_obj_type, singleContourCntLen,
                contour_PointsPtr, narrowRateMeasurementPointPtr, ref narrowRate);
            if (contour_PointsHandle.IsAllocated)
            {
                contour_PointsHandle.Free();
            }
            if (narrowRateMeasurementPointHandle.IsAllocated)
            {
                narrowRateMeasurementPointHandle.Free();
            }
            return true;
        }

        /// <summary>
        /// Returns the centre of the contour's bounding box as a two-element X, Y list, using
        /// integer division. For points (10, 20), (30, 60) and (50, 40), it returns 30 and 40. The
        /// contour must have at least one point, because the first point seeds the minimum values.
        /// </summary>
        private List<int> CalCenter(Point2D[] objContour)
        {
            int startLeft = objContour[0].X;
            int startTop = objContour[0].Y;
            int endRight = 0;
            int endBottom = 0;
            int centerX, centerY;

            foreach (Point2D point in objContour)
            {
                if (point.X < startLeft)
                {
                    startLeft = point.X;

                }
                if (point.Y < startTop)
                {
                    startTop = point.Y;
                }
                if (point.X > endRight)
                {
                    endRight = point.X;
                }
                if (point.Y > endBottom)
                {
                    endBottom = point.Y;
                }
            }
            centerX = (startLeft + endRight) / 2;
            centerY = (startTop + endBottom) / 2;
            return new List<int> { centerX, centerY };
        }

        /// <summary>
        /// Keeps only points whose X lies within the crop range, inclusive, and preserves their
        /// order. The caller's array reference is replaced by the shorter copy. For X values 5, -3,
        /// 640 and 641 with a range of 0 to 640, only the points at 5 and 640 remain.
        /// </summary>
        private void removePointOutofBBox(ref Point2D[] inputArray, int cropLeft, int cropRight)
        {
            Point2D[] tmp = new Point2D[inputArray.Length];
            int markCount = 0;

            for (int m = 0; m < inputArray.Length; ++m)
            {
                int xPoint = inputArray[m].X;
                if (xPoint >= cropLeft && xPoint <= cropRight)
                {
                    tmp[markCount] = inputArray[m];
                    markCount++;
                }
            }
            Point2D[] output = new Point2D[markCount];
            Array.Copy(tmp, output, markCount);
            inputArray = output;
        }

        #endregion
    }

}
