/*
 * Corrects per-frame lesion detections in a stream of images by comparing each frame with the
 * frames held before it. Process passes each image and its organ-to-lesion results to
 * FrameSimilarityBasedCorrectLesionsWithDescription. That method appends no-abnormality entries
 * where needed, stores the frame's pixels and results in a fixed-capacity buffer through
 * DataBufferInfoProcess, and scores the frame's colour-histogram similarity to the previous frame.
 * Depending on that score, the frame reuses the previous frame's results, has its labels voted
 * over chains of matching lesions in earlier frames, or only has its descriptions adjusted per
 * organ, before the added entries are removed again. Lesion matching and axis correction call two
 * native libraries through pinned arrays. The buffer, its offset list and two scratch images are
 * instance state with no lock around them, so frames must go through one instance one call at a
 * time.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using AI.Common;
using AI.Common.Log;
using AI.Common.Tools;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.InferenceNetworks;
using System.Runtime.InteropServices;

namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// Holds the frame history between calls. Each Process call advances the buffer, so the result
    /// for a frame depends on every frame fed to this instance before it, and a Clone starts with
    /// an empty history.
    /// </summary>
    public class TaskFrameSimilarityBasedCorrect : ITask, IDisposable
    {
        #region dllimport
        /// <summary>
        /// Native contour comparison. The points of all src1 contours lie end to end at
        /// contourPointsSrc1, with one count per contour in contourLen1; src2 is a single contour
        /// of oneContourLen2 points. The I1 attribute marshals the return as a one-byte bool. [In,
        /// Out] copies the native writes back into the result array, which needs one entry when
        /// contours1AsGroup is true.
        /// </summary>
        [DllImport("MaskProcessUtilsCvCore", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        internal static extern bool PostProcessContourShortestDistanceAndIouIos(
            Int32 numContourSrc1,
            IntPtr contourPointsSrc1,
            Int32[] contourLen1,
            IntPtr contourPointsSrc2,
            Int32 oneContourLen2,
            Int32 imgWidth,
            Int32 imgHeight,
            bool contours1AsGroup,
            [In, Out] StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos
            );

        /// <summary>
        /// Native axis correction. It works on the image pixels inside roiVec, using the lesion
        /// contour points and the previous and current axis endpoints, and returns the corrected
        /// endpoints through the ref argument. The channels argument receives the image's bytes per
        /// pixel.
        /// </summary>
        [DllImport("LesionAxis", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void LesionAxisCorrect(
            IntPtr img_data,
            Int32 channels,
            Int32 imgW,
            Int32 imgH,
            StructCppRoiRect roiVec,
            Int32 lesionPtsNum,
            IntPtr lesionPts,
            StructCppAxisPoint preLesionAxisPt,
            StructCppAxisPoint currentLesionAxisPt,
            ref StructCppAxisPoint  currentLesionAxisPtCorrect
            );

        #endregion dllimport

        #region struct
        /// <summary>
        /// Sequential layout with Pack = 1 fixes the managed layout at four floats followed by two
        /// ints, 24 bytes with no padding. The native result array is read and written in that
        /// layout.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        internal struct StructCppContourIouIosDistanceInfo
        {
            public Single iouRatio;             //intersection / union
            public Single ios1Ratio;            //intersection / smaller one
            public Single ios2Ratio;            //intersection / larger one
            public Single shortestDistance;     //contour shortest distance, 0 means intersected
            public Int32 xDirectionDistance;    //x shift distance
            public Int32 yDirectionDistance;    //y shift distance
        }

        /// <summary>
        /// Two ints in sequential order, so a pinned array of these reaches the native side as a
        /// flat run of 32-bit X,Y pairs.
        /// </summary>
        internal struct StructCppPoint
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// Passed by value to LesionAxisCorrect and filled from a lesion's bounding box Left, Top,
        /// Width and Height.
        /// </summary>
        internal struct StructCppRoiRect
        {
            public int X;
            public int Y;
            public int Width;
            public int Height;
        }

        /// <summary>
        /// The four endpoints of a lesion's horizontal and vertical axes, copied from LesionSize so
        /// they can go to native code by value or by ref.
        /// </summary>
        internal struct StructCppAxisPoint
        {
            public StructCppPoint HorizonPt1;
            public StructCppPoint HorizonPt2;
            public StructCppPoint VerticalPt1;
            public StructCppPoint VerticalPt2;
        }
        #endregion struct

        #region const & memeber
        private int _numThreads = 1;        // OpenCV thread number.

        // restore buffer
        private Byte[] _dataBuffer = new Byte[0];
        /// <summary>
        /// Describes each buffered frame, oldest first and newest last. Each entry's
        /// DataBufferOffsetInfo gives the slot in _dataBuffer that holds its pixels. Once the
        /// buffer is full, list order and slot order drift apart, because each new frame reuses the
        /// slot of the oldest frame.
        /// </summary>
        private List<DataBufferInfo> _dataBufferInfos = new List<DataBufferInfo>();

        /// <summary>
        /// Similar and dissimilar thresholds keyed by scan part. A frame is corrected only when the
        /// scan part of its last enumerated organ has an entry here.
        /// </summary>
        private ConcurrentDictionary<EnumScanParts, CorrectBasedSimilarityThreshold> _correctBasedSimilarityThresholdInfo;
        /// <summary>
        /// Per-organ frame counts, correction methods and the description switch. The keys are
        /// organs across all scan parts together, so the constructor rejects an organ that is
        /// listed under two scan parts.
        /// </summary>
        private ConcurrentDictionary<EnumOrgans, FramesNumBasedCorrect> _framesNumBasedCorrectInfo;
        /// <summary>
        /// Records which organs each scan part brought to the constructor. Only Clone reads it, to
        /// regroup the organs per scan part.
        /// </summary>
        private ConcurrentDictionary<EnumScanParts, List<EnumOrgans>> _OrgansContainedscanPart;
        /// <summary>
        /// Buffer capacity in frames, equal to the largest BufferNum of any organ. It stays 0 when
        /// no organ is configured; every frame is then returned unchanged and nothing is buffered.
        /// </summary>
        private Int32 _maxFramesNumBasedCorrect;
        #endregion const & memeber

        #region property
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.FrameSimilarityBasedCorrect;
            }
        }

        #endregion property

        #region  self-defined vriables
        /// <summary>
        /// Scratch images that CalcSimilarity refills from the buffer on each comparison.
        /// CreateNewDetectedLesionWithDescription also reads _currentFrameImage's size as the frame
        /// area, so that size belongs to the newer frame of the last comparison.
        /// </summary>
        private readonly RawImage _previousFrameImage = new RawImage(EnumColorType.Rgb);
        private readonly RawImage _currentFrameImage = new RawImage(EnumColorType.Rgb);
        #endregion self-defined vriables

        #region public methods
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
            LogHelper.InfoLog("TaskFrameSimilarityBasedCorrect.Dispose", "");
        }

        /// <summary>
        /// Corrects a batch of frames in order. Each image in Images is paired with the result
        /// dictionary at the same index of LesionsWithDescription. Every image passes through the
        /// frame buffer, even though only the first BatchSize results are returned.
        /// </summary>
        public ITaskResult Process(ITaskInput taskInput)
        {
            // Compares exact runtime types, so a subclass of TaskInputFrameSimilarityBasedCorrect
            // is rejected as well.
            if (taskInput.GetType() != typeof(TaskInputFrameSimilarityBasedCorrect))
            {
                throw new Exception("The expected taskInput type of TaskInputFrameSimilarityBasedCorrect is:" + typeof(TaskInputFrameSimilarityBasedCorrect).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
            }
            TaskInputFrameSimilarityBasedCorrect taskInputFrameSimilarityBasedCorrect = (TaskInputFrameSimilarityBasedCorrect)taskInput;
            Dictionary<Int32, Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> taskResults = new Dictionary<Int32, Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>();

            Boolean enableLesionSeg =taskInputFrameSimilarityBasedCorrect.EnableLesionSeg;
            Boolean enableDescription =taskInputFrameSimilarityBasedCorrect.EnableDescription;

            // Frames are processed strictly by index, because each call reads and updates the
            // buffer left by the call before it.
            for (Int32 i = 0; i < taskInputFrameSimilarityBasedCorrect.Images.Count; i++)
            {
                RawImage perImage = taskInputFrameSimilarityBasedCorrect.Images[i];
                Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> perImageLesionsWithDescription = taskInputFrameSimilarityBasedCorrect.LesionsWithDescription[i];
                taskResults.Add(i, FrameSimilarityBasedCorrectLesionsWithDescription(perImage, perImageLesionsWithDescription, enableLesionSeg,enableDescription));
            }

            List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> currentModelResults = new List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>();
            // Results are looked up by index. A BatchSize above Images.Count makes the dictionary
            // throw KeyNotFoundException. A smaller BatchSize leaves the later results out, while
            // their frames stay buffered.
            for (Int32 i = 0; i < taskInputFrameSimilarityBasedCorrect.BatchSize; i++)
            {
                currentModelResults.Add(taskResults[i]);
            }
            return new TaskResultFrameSimilarityBasedCorrect(true, currentModelResults);

        }

        /// <summary>
        /// Rebuilds the constructor parameters from the stored lookups and builds a new instance
        /// from them. The threshold and frame-count entries are passed on as they are. The frame
        /// buffer, the offset list and the scratch images of the clone start empty.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            Dictionary<EnumScanParts, TaskFrameSimilarityBasedCorrectInfo> taskSimilarityCorrectInfos = new Dictionary<EnumScanParts, TaskFrameSimilarityBasedCorrectInfo>();

            foreach (EnumScanParts scanPart in this._correctBasedSimilarityThresholdInfo.Keys)
            {
                CorrectBasedSimilarityThreshold CorrectBasedSimilarityThresholdInfo = this._correctBasedSimilarityThresholdInfo[scanPart];
                Dictionary<EnumOrgans, FramesNumBasedCorrect> FramesNumBasedCorrectInfo = new Dictionary<EnumOrgans, FramesNumBasedCorrect>();

                // Regroups organs under the scan part that listed them in the constructor, using
                // _OrgansContainedscanPart, because _framesNumBasedCorrectInfo is keyed by organ
                // alone.
                foreach (EnumOrgans organ in this._framesNumBasedCorrectInfo.Keys)
                {
                    if (_OrgansContainedscanPart[scanPart].Contains(organ))
                    {
                        FramesNumBasedCorrectInfo.Add(organ, _framesNumBasedCorrectInfo[organ]);
                    }
                }
                taskSimilarityCorrectInfos.Add(scanPart, new TaskFrameSimilarityBasedCorrectInfo
                {
                    CorrectBasedSimilarityThreshold = CorrectBasedSimilarityThresholdInfo,
                    FramesNumBasedCorrectInfo = FramesNumBasedCorrectInfo
                });
            }

            return new TaskFrameSimilarityBasedCorrect(taskSimilarityCorrectInfos);
        }

        /// <summary>
        /// Raised for the thread-count message and for failures inside LesionSizeCorrect. Other
        /// failures in this class go to LogHelper instead.
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;

        /// <summary>
        /// This task runs no inference network, so looking one up or setting one throws
        /// NotSupportedException, and the name list is empty.
        /// </summary>
        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            throw new NotSupportedException();
        }

        public List<EnumInferenceNetworkNames> InferNetNames
        {
            get
            {
                // Returns a new empty list on every read, so callers that add to it change nothing
                // here.
                return new List<EnumInferenceNetworkNames>();
            }
        }

        public void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net)
        {
            throw new NotSupportedException();
        }

        public void SetCalCore(Int32 calCPU)
        {
            _numThreads = calCPU;
            NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Log, "Set number of thread:" + calCPU.ToString() + " at TaskDetectedPostProcess."));
        }
        #endregion public methods

        #region constructor
        /// <summary>
        /// Copies the per-scan-part parameters into three lookups and derives the buffer capacity.
        /// An organ listed under two scan parts raises ArgumentOutOfRangeException. A repeated scan
        /// part would raise it too, though the source Dictionary cannot hold one.
        /// </summary>
        public TaskFrameSimilarityBasedCorrect(Dictionary<EnumScanParts, TaskFrameSimilarityBasedCorrectInfo> taskFrameSimilarityBasedCorrectParams)
        {
            _correctBasedSimilarityThresholdInfo = new ConcurrentDictionary<EnumScanParts, CorrectBasedSimilarityThreshold>();
            _framesNumBasedCorrectInfo = new ConcurrentDictionary<EnumOrgans, FramesNumBasedCorrect>();
            _OrgansContainedscanPart = new ConcurrentDictionary<EnumScanParts, List<EnumOrgans>>();

            foreach (EnumScanParts scanpart in taskFrameSimilarityBasedCorrectParams.Keys)
            {
                if (!_correctBasedSimilarityThresholdInfo.TryAdd(scanpart, taskFrameSimilarityBasedCorrectParams[scanpart].CorrectBasedSimilarityThreshold))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + scanpart.ToString() + " is already in the dictionary of _correctBasedSimilarityThresholdInfo.");
                }

                List<EnumOrgans> currentScanpartOrganList = new List<EnumOrgans>();
                TaskFrameSimilarityBasedCorrectInfo taskFrameSimilarityBasedCorrectInfo = taskFrameSimilarityBasedCorrectParams[scanpart];
                // Each organ goes into _framesNumBasedCorrectInfo once, and its BufferNum raises
                // _maxFramesNumBasedCorrect when larger. For example, organs with BufferNum 3 and
                // 5 give a capacity of 5 frames, which all organs share.
                foreach (EnumOrgans organ in taskFrameSimilarityBasedCorrectInfo.FramesNumBasedCorrectInfo.Keys)
                {
                    if (!_framesNumBasedCorrectInfo.TryAdd(organ, taskFrameSimilarityBasedCorrectParams[scanpart].FramesNumBasedCorrectInfo[organ]))
                    {
                        throw new ArgumentOutOfRangeException("organ", "the organ of " + organ.ToString() + " is already in the dictionary of _framesNumBasedCorrectInfo.");
                    }

                    if (taskFrameSimilarityBasedCorrectParams[scanpart].FramesNumBasedCorrectInfo.Keys.Contains(organ))
                    {
                        Int32 currentBufferNum = taskFrameSimilarityBasedCorrectParams[scanpart].FramesNumBasedCorrectInfo[organ].BufferNum;
                        if (currentBufferNum > _maxFramesNumBasedCorrect)
                        {
                            _maxFramesNumBasedCorrect = currentBufferNum;
                        }
                        currentScanpartOrganList.Add(organ);
                    }
                }

                if (!_OrgansContainedscanPart.TryAdd(scanpart, currentScanpartOrganList))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + scanpart.ToString() + " is already in the dictionary of _OrgansContainedscanPart.");
                }
            }
        }

        #endregion constructor

        #region private methods
        /// <summary>
        /// Only forces a full garbage collection and waits for pending finalizers. The buffers held
        /// in fields stay referenced by this instance.
        /// </summary>
        private void DoDispose()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
        }

        /// <summary>
        /// Edge-to-edge gap between two boxes, worked out from their centres. On each axis the gap
        /// is the centre distance minus half the summed sizes; a negative value means the boxes
        /// overlap on that axis.
        /// </summary>
        public static float CalcTwoBoundingBoxShortestDistence(Rect box1, Rect box2)
        {
            float shortestDistance = Single.MaxValue;
            Point2D centerPoint1 = Point2D.Empty;
            Point2D centerPoint2 = Point2D.Empty;

            // Centres use integer halving, so an odd width or height puts a centre half a pixel
            // low. The gaps can therefore be off by up to one pixel.
            centerPoint1.X = box1.Left + box1.Width / 2;
            centerPoint1.Y = box1.Top + box1.Height / 2;
            centerPoint2.X = box2.Left + box2.Width / 2;
            centerPoint2.Y = box2.Top + box2.Height / 2;

            float deltaX = Math.Abs(centerPoint2.X - centerPoint1.X);
            float deltaY = Math.Abs(centerPoint2.Y - centerPoint1.Y);

            // The boxes overlap in x only, so the vertical gap is the answer. Example: boxes at
            // (Left 0, Top 0, 10x10) and (Left 0, Top 25, 10x10) have centres 5,5 and 5,30. deltaY
            // is 25, minus 10, which gives 15.
            if (deltaX < (box1.Width + box2.Width) / 2f && deltaY >= (box1.Height + box2.Height) / 2f)
            {
                shortestDistance = deltaY - (box1.Height + box2.Height) / 2f;
            }
            else if (deltaX >= (box1.Width + box2.Width) / 2f && deltaY < (box1.Height + box2.Height) / 2f)
            {
                // The boxes overlap in y only, so the horizontal gap is the answer; this mirrors
                // the case above. Boxes that exactly touch in x get 0 here.
                shortestDistance = deltaX - (box1.Width + box2.Width) / 2f;
            }
            else if (deltaX >= (box1.Width + box2.Width) / 2f && deltaY >= (box1.Height + box2.Height) / 2f)
            {
                // The boxes are apart on both axes, so the nearest points are corners and the gap
                // is the hypotenuse of the two axis gaps. Example: boxes at (0,0,10x10) and
                // (13,14,10x10) have centres 5,5 and 18,19. The gaps are 13-10=3 and 14-10=4, so
                // the distance is 5.
                float deltaX1 = deltaX - (box1.Width + box2.Width) / 2f;
                float deltaY1 = deltaY - (box1.Height + box2.Height) / 2f;
                shortestDistance = (float)Math.Sqrt(deltaX1 * deltaX1 + deltaY1 * deltaY1);
            }
            else
            {
                // The boxes overlap on both axes, so the distance is 0.
                shortestDistance = 0.0f;
            }

            return shortestDistance;
        }

        /// <summary>
        /// Compares two detections by region overlap and distance. When both have contour points,
        /// only the first contour of each goes to the native routine. If that call returns false,
        /// or either detection has no contour, the bounding boxes decide instead. Any exception
        /// gives ratio 0 and distance float.MaxValue, values that the matching thresholds in this
        /// class never accept.
        /// </summary>
        public static void CalcIouAndShortestDistence(
        DetectedObject object1,
        DetectedObject object2,
        out Single iouRatio,
        out Single shortestDistance)
        {
            try
            {
                Point2D[][] contours1 = object1.Contours;
                Point2D[][] contours2 = object2.Contours;

                Int32 numContourSrc1 = 0;
                Int32 numContourSrc2 = 0;
                // Only contours[0] is counted, so any further contours of a multi-contour object
                // are left out of the comparison.
                if (contours1 != null && contours1.Length != 0)
                {
                    numContourSrc1 = contours1[0].Length;
                }
                if (contours2 != null && contours2.Length != 0)
                {
                    numContourSrc2 = contours2[0].Length;
                }

                Rect src1Rect = object1.BoundingBox;
                Rect src2Rect = object2.BoundingBox;
                int src1BboxMinX = src1Rect.Left;
                int src1BboxMinY = src1Rect.Top;
                int src1BboxMaxX = src1Rect.Right;
                int src1BboxMaxY = src1Rect.Bottom;

                int src2BboxMinX = src2Rect.Left;
                int src2BboxMinY = src2Rect.Top;
                int src2BboxMaxX = src2Rect.Right;
                int src2BboxMaxY = src2Rect.Bottom;

                // Intersection rectangle of the two boxes. The boxes do not overlap when x22 < x11
                // or y22 < y11.
                int x11 = Math.Max(src1BboxMinX, src2BboxMinX);
                int y11 = Math.Max(src1BboxMinY, src2BboxMinY);
                int x22 = Math.Min(src1BboxMaxX, src2BboxMaxX);
                int y22 = Math.Min(src1BboxMaxY, src2BboxMaxY);

                int x1Max = Math.Max(src1BboxMaxX, src2BboxMaxX);
                int y1Max = Math.Max(src1BboxMaxY, src2BboxMaxY);
                // Canvas size for the native call. It reaches 10 pixels past the far edges of both
                // boxes and keeps the origin at 0,0, so every contour point falls inside it.
                int imgWidth = x1Max + 10;
                int imgHeight = y1Max + 10;

                if (numContourSrc1 > 0 && numContourSrc2 > 0)
                {
                    //contourIouIos cppStruct input
                    Int32 numContourSrc1_num = 1;
                    // numContourSrc1_num is fixed at 1, so these loops pack exactly one contour
                    // length and that contour's points.
                    Int32[] contourSrc1_len = new Int32[numContourSrc1_num];
                    Int32 numContourPointsSrc1 = 0;
                    for (Int32 i = 0; i < numContourSrc1_num; i++)
                    {
                        Int32 contourLength = contours1[i].Length;
                        numContourPointsSrc1 += contourLength;
                        contourSrc1_len[i] = contourLength;
                    }

                    // Flattens the contour into one array of points laid end to end. The native
                    // side reads this array through a single pointer, together with
                    // contourSrc1_len.
                    StructCppPoint[] contourPointsSrc1 = new StructCppPoint[numContourPointsSrc1];
                    Int32 offset_ContourPointsSrc1 = 0;
                    for (Int32 i = 0; i < numContourSrc1_num; i++)
                    {
                        for (Int32 j = 0; j < contourSrc1_len[i]; j++)
                        {
                            contourPointsSrc1[offset_ContourPointsSrc1].X = contours1[i][j].X;
                            contourPointsSrc1[offset_ContourPointsSrc1].Y = contours1[i][j].Y;
                            offset_ContourPointsSrc1++;
                        }
                    }

                    // Only contours2[0] is packed; its points go in order as the single src2
                    // contour.
                    StructCppPoint[] contourPointsSrc2 = new StructCppPoint[numContourSrc2];
                    Int32 offset_ContourPointsSrc2 = 0;

                    for (Int32 j = 0; j < numContourSrc2; j++)
                    {
                        contourPointsSrc2[offset_ContourPointsSrc2].X = contours2[0][j].X;
                        contourPointsSrc2[offset_ContourPointsSrc2].Y = contours2[0][j].Y;
                        offset_ContourPointsSrc2++;
                    }

                    //caculate 
                    bool contours1AsGroup = true;   // Std::vector<std::vector<cv::Point>> as one contour group

                    // Array StructCppContourIouIosDistanceInfo with length 1 or numContourSrc1_num.
                    StructCppContourIouIosDistanceInfo[] contourIouIosDistanceInfos = null;
                    // With contours1AsGroup set to true, the native side treats src1 as one group
                    // and needs one result slot. The other size covers per-contour results.
                    if (contours1AsGroup)
                    {
                        contourIouIosDistanceInfos = new StructCppContourIouIosDistanceInfo[1];
                    }
                    else
                    {
                        contourIouIosDistanceInfos = new StructCppContourIouIosDistanceInfo[numContourSrc1_num];
                    }
                    // Slots start with zero ratios and maximum distances. A slot the native
                    // routine leaves untouched therefore reads as no overlap and infinitely far.
                    for (Int32 i = 0; i < contourIouIosDistanceInfos.Length; i++)
                    {
                        contourIouIosDistanceInfos[i] = new StructCppContourIouIosDistanceInfo
                        {
                            iouRatio = 0.0f,
                            ios1Ratio = 0.0f,
                            ios2Ratio = 0.0f,
                            shortestDistance = float.MaxValue,
                            xDirectionDistance = int.MaxValue,
                            yDirectionDistance = int.MaxValue
                        };
                    }

                    // The arrays are pinned so the garbage collector cannot move them while native
                    // code reads through the raw pointers. Each handle is freed right after the
                    // call returns.
                    GCHandle gC_contourPointsSrc1 = GCHandle.Alloc(contourPointsSrc1, GCHandleType.Pinned);
                    IntPtr del_contourPointsSrc1 = gC_contourPointsSrc1.AddrOfPinnedObject();
                    GCHandle gC_contourPointsSrc2 = GCHandle.Alloc(contourPointsSrc2, GCHandleType.Pinned);
                    IntPtr del_contourPointsSrc2 = gC_contourPointsSrc2.AddrOfPinnedObject();
                    var ret = PostProcessContourShortestDistanceAndIouIos(
                    numContourSrc1_num, del_contourPointsSrc1, contourSrc1_len, del_contourPointsSrc2, numContourSrc2,
                    imgWidth, imgHeight, contours1AsGroup, contourIouIosDistanceInfos);
                    if (gC_contourPointsSrc1.IsAllocated)
                    {
                        gC_contourPointsSrc1.Free();
                    }
                    if (gC_contourPointsSrc2.IsAllocated)
                    {
                        gC_contourPointsSrc2.Free();
                    }

                    // output
                    iouRatio = contourIouIosDistanceInfos[0].ios1Ratio;
                    // Together with the ratio taken just above from the ios1Ratio field, this
                    // distance is the native answer. It stands only when the call returned true.
                    shortestDistance = contourIouIosDistanceInfos[0].shortestDistance;
                    // A false return falls through to the bounding-box path below, which
                    // overwrites both outputs.
                    if (ret)
                    {
                        return;
                    }
                }

                // Boxes that are apart on either axis get ratio 0 and the edge gap from
                // CalcTwoBoundingBoxShortestDistence. Boxes that only touch, for example with x22
                // equal to x11, go on with an intersection of 0.
                if (x22 < x11 || y22 < y11)
                {
                    iouRatio = 0.0f;
                    shortestDistance = CalcTwoBoundingBoxShortestDistence(src1Rect, src2Rect);
                    return;
                }
                // Example: boxes spanning 0..10 and 5..15 on both axes, each of area 100, give an
                // intersection of 5*5=25 and a union of 100+100-25=175. The ratio is about 0.14
                // and the distance is 0.
                int interArea = Math.Max(0, x22 - x11) * Math.Max(0, y22 - y11);
                int box1Area = src1Rect.Width * src1Rect.Height;
                int box2Area = src2Rect.Width * src2Rect.Height;

                int unionArea = box1Area + box2Area - interArea;
                // Guards the division. A union of 0 or less comes from boxes without area, and
                // those get ratio 0 and the box gap.
                if (unionArea <= 0)
                {
                    iouRatio = 0.0f;
                    shortestDistance = CalcTwoBoundingBoxShortestDistence(src1Rect, src2Rect);
                    return;
                }

                iouRatio = interArea * 1.0f / unionArea;
                shortestDistance = 0.0f;
            }
            catch (Exception ex)
            {
                iouRatio = 0.0f;
                shortestDistance = float.MaxValue;
                LogHelper.ErrorLog("CalcIouAndShortestDistence.Error:", ex.Message);
            }
        }

        /// <summary>
        /// Scores the newest buffered frame against the frame before it and stores the score on the
        /// newest entry; at least two entries are needed. Both frames are copied out of _dataBuffer
        /// at their slot offsets into the scratch images and then compared by normalised RGB
        /// histograms.
        /// </summary>
        private void CalcSimilarity(
        List<DataBufferInfo> dataBufferInfos)
        {
            // Calculate the similarity between the last two orders
            Int32 dataBufferNumber = dataBufferInfos.Count;
            DataBufferInfo previousImageInfo = _dataBufferInfos[dataBufferNumber - 2];
            Int32 preOffset = previousImageInfo.DataBufferOffsetInfo.startIndex;

            // CopyFrom receives the stored width, height and slot start, so the copy reads this
            // frame at its own slot in the shared array.
            _previousFrameImage.Width = previousImageInfo.Width;
            _previousFrameImage.Height = previousImageInfo.Height;
            _previousFrameImage.CopyFrom(_dataBuffer, _previousFrameImage.Width, _previousFrameImage.Height, preOffset);

            DataBufferInfo currentImageInfo = _dataBufferInfos[dataBufferNumber - 1];
            Int32 curOffset = currentImageInfo.DataBufferOffsetInfo.startIndex;

            _currentFrameImage.Width = currentImageInfo.Width;
            _currentFrameImage.Height = currentImageInfo.Height;
            _currentFrameImage.CopyFrom(_dataBuffer, _currentFrameImage.Width, _currentFrameImage.Height, curOffset);

            // Calculates the degree of similarity and sets it in the buffer info
            Single similarity;
            ImageSimilarityCalcHelper.CalcSimilarity(_previousFrameImage, _currentFrameImage, EnumSimilaritySolutions.NormalizeImageRGBHist, out similarity);

            // The entry is read, changed and stored back. This keeps the new similarity in the
            // list even when DataBufferInfo is a value type.
            DataBufferInfo currentDataBufferInfo = dataBufferInfos[dataBufferNumber - 1];
            currentDataBufferInfo.SimilarityWithPreFrame = similarity;
            dataBufferInfos[dataBufferNumber - 1] = currentDataBufferInfo;
            // The callers in this class pass _dataBufferInfos itself, so this assignment keeps the
            // same list.
            _dataBufferInfos = dataBufferInfos;
        }

        /// <summary>
        /// Total bytes reserved for all buffered frames: the sum of each entry's slot size
        /// (origLength). This can exceed the bytes in use when a smaller frame sits in a larger
        /// slot. Example: slots of 1000, 1000 and 1200 bytes give 3200.
        /// </summary>
        private Int32 CalcDataBufferLength(
        List<DataBufferInfo> dataBufferInfos)
        {
            Int32 length = 0;
            foreach (var dataBufferInfo in dataBufferInfos)
            {
                length += dataBufferInfo.DataBufferOffsetInfo.origLength;
            }
            return length;
        }

        /// <summary>
        /// Direction of the line from Point2 to Point1, in degrees from -180 to 180. Example:
        /// Point1 (10,10) and Point2 (0,0) give atan2(10,10), which is 45 degrees; swapping the
        /// points gives -135.
        /// </summary>
        private double CalcAngle(Point2D Point1, Point2D Point2)
        {
            return Math.Atan2(Point1.Y - Point2.Y, Point1.X - Point2.X) * 180 / Math.PI;
        }

        /// <summary>
        /// Steadies a lesion's axis endpoints against the nearest earlier matched frame; the chain
        /// must start with the current lesion. If either axis changes direction by less than 5
        /// degrees or by more than 85, native LesionAxisCorrect recomputes the current axes from
        /// the image and both axis sets. The result is also written into
        /// currentProcessedResults.Descriptions at lesoionSizeIndex. Otherwise, or when the chain
        /// has fewer than two entries, the current size is returned unchanged.
        /// </summary>
        private LesionSize LesionSizeCorrect(
        RawImage perImage,
        LesionSize currentLesionSize,
        List<ContinuousLesionInfo> consecutiveLesionInfos,
        DetectedLesionWithDescription currentProcessedResults,
        Int32 lesoionSizeIndex)
        {
            LesionSize returnLesionSize = currentLesionSize;

            if (consecutiveLesionInfos.Count >= 2)
            {
                double angle_xy1 = CalcAngle(currentLesionSize.HorizontalPoint1, currentLesionSize.HorizontalPoint2);
                double angle_uv1 = CalcAngle(currentLesionSize.VerticalPoint1, currentLesionSize.VerticalPoint2);
                // Entry [1] is the chain's nearest older match, and its imageIndex is a position
                // in _dataBufferInfos.
                Int32 preFrameIndex = consecutiveLesionInfos[1].imageIndex;
                DetectedOrgan preDetectedOrgan = consecutiveLesionInfos[1].detectedOrgan;
                Int32 preLesionIndex = consecutiveLesionInfos[1].lesionIndex;

                DetectedLesionWithDescription preProcessedResults = _dataBufferInfos[preFrameIndex].TaskResult[preDetectedOrgan][preLesionIndex];
                // The older lesion may carry no size description; no correction is possible then,
                // and the current size is returned.
                Int32 preLesionSizeIndex = Array.FindIndex(preProcessedResults.Descriptions, d => d.Type == EnumDescriptionType.LesionSize);
                if (preLesionSizeIndex == -1)
                {
                    return returnLesionSize;
                }

                LesionSize preLesionSize = ((DescriptionLesionSize)preProcessedResults.Descriptions[preLesionSizeIndex]).Value;

                double angle_xy0 = CalcAngle(preLesionSize.HorizontalPoint1, preLesionSize.HorizontalPoint2);
                double angle_uv0 = CalcAngle(preLesionSize.VerticalPoint1, preLesionSize.VerticalPoint2);

                //if the _perOriginalResults HorizontalPoint1、HorizontalPoint2 and VerticalPoint1、VerticalPoint2 is not changed so had the correct,
                //to fix the flicker made by the different angle
                float angleThresh_min = 5f;
                float angleThresh_max = 85f;

                // Example: a previous horizontal axis at 0 degrees and a current one at 3 degrees
                // differ by 3, under 5, so correction runs. An axis drawn with its endpoints
                // swapped reads 180 degrees apart, over 85, so correction also runs. A turn of 30
                // degrees on both axes leaves the size untouched.
                if (Math.Abs(angle_xy0 - angle_xy1) < angleThresh_min || Math.Abs(angle_xy0 - angle_xy1) > angleThresh_max ||
                    Math.Abs(angle_uv0 - angle_uv1) < angleThresh_min || Math.Abs(angle_uv0 - angle_uv1) > angleThresh_max)
                {
                    // correct
                    try
                    {
                        // The ROI is the current lesion's bounding box in image pixel coordinates.
                        StructCppRoiRect roiVec = new StructCppRoiRect();
                        roiVec.X = currentProcessedResults.BoundingBox.Left;
                        roiVec.Y = currentProcessedResults.BoundingBox.Top;
                        roiVec.Width = currentProcessedResults.BoundingBox.Width;
                        roiVec.Height = currentProcessedResults.BoundingBox.Height;

                        // The points of all contours are passed one after another, so lesionPts
                        // holds the points of every contour.
                        Int32 lesionPointNum = currentProcessedResults.Contours.Sum(c => c.Length);
                        StructCppPoint[] lesionPts = new StructCppPoint[lesionPointNum];

                        Int32 pointIndex = 0;
                        for (Int32 i = 0; i < currentProcessedResults.Contours.Length; i++)
                        {
                            for (Int32 j = 0; j < currentProcessedResults.Contours[i].Length; j++)
                            {
                                lesionPts[pointIndex] = new StructCppPoint()
                                {
                                    X = currentProcessedResults.Contours[i][j].X,
                                    Y = currentProcessedResults.Contours[i][j].Y
                                };
                                pointIndex++;
                            }
                        }

                        StructCppAxisPoint preLesionAxisPt = new StructCppAxisPoint()
                        {
                            HorizonPt1 = new StructCppPoint()
                            {
                                X = preLesionSize.HorizontalPoint1.X,
                                Y = preLesionSize.HorizontalPoint1.Y,
                            },
                            HorizonPt2 = new StructCppPoint()
                            {
                                X = preLesionSize.HorizontalPoint2.X,
                                Y = preLesionSize.HorizontalPoint2.Y
                            },
                            VerticalPt1 = new StructCppPoint()
                            {
                                X = preLesionSize.VerticalPoint1.X,
                                Y = preLesionSize.VerticalPoint1.Y
                            },
                            VerticalPt2 = new StructCppPoint()
                            {
                                X = preLesionSize.VerticalPoint2.X,
                                Y = preLesionSize.VerticalPoint2.Y
                            }
                        };

                        StructCppAxisPoint currentLesionAxisPt = new StructCppAxisPoint()
                        {
                            HorizonPt1 = new StructCppPoint()
                            {
                                X = currentLesionSize.HorizontalPoint1.X,
                                Y = currentLesionSize.HorizontalPoint1.Y,
                            },
                            HorizonPt2 = new StructCppPoint()
                            {
                                X = currentLesionSize.HorizontalPoint2.X,
                                Y = currentLesionSize.HorizontalPoint2.Y
                            },
                            VerticalPt1 = new StructCppPoint()
                            {
                                X = currentLesionSize.VerticalPoint1.X,
                                Y = currentLesionSize.VerticalPoint1.Y
                            },
                            VerticalPt2 = new StructCppPoint()
                            {
                                X = currentLesionSize.VerticalPoint2.X,
                                Y = currentLesionSize.VerticalPoint2.Y
                            }
                        };

                        StructCppAxisPoint currentLesionAxisPtCorrect = new StructCppAxisPoint();

                        // The image bytes and the contour points are pinned for the native call,
                        // which reads the pixel data using the image width, height and bytes per
                        // pixel.
                        GCHandle gC_perImage = GCHandle.Alloc(perImage.DataBuffer, GCHandleType.Pinned);
                        IntPtr del_perImage = gC_perImage.AddrOfPinnedObject();
                        GCHandle gC_lesionPts = GCHandle.Alloc(lesionPts, GCHandleType.Pinned);
                        IntPtr del_lesionPts = gC_lesionPts.AddrOfPinnedObject();

                        LesionAxisCorrect(del_perImage, perImage.BytesPerPixel, perImage.Width, perImage.Height, roiVec, lesionPointNum, del_lesionPts, preLesionAxisPt, currentLesionAxisPt, ref currentLesionAxisPtCorrect);

                        if (gC_perImage.IsAllocated)
                        {
                            gC_perImage.Free();
                        }
                        if (gC_lesionPts.IsAllocated)
                        {
                            gC_lesionPts.Free();
                        }

                        // The native output replaces all four endpoints, so every axis point of
                        // the returned size comes from LesionAxisCorrect.
                        returnLesionSize = new LesionSize(
                            new Point2D(currentLesionAxisPtCorrect.HorizonPt1.X, currentLesionAxisPtCorrect.HorizonPt1.Y),
                            new Point2D(currentLesionAxisPtCorrect.HorizonPt2.X, currentLesionAxisPtCorrect.HorizonPt2.Y),
                            new Point2D(currentLesionAxisPtCorrect.VerticalPt1.X, currentLesionAxisPtCorrect.VerticalPt1.Y),
                            new Point2D(currentLesionAxisPtCorrect.VerticalPt2.X, currentLesionAxisPtCorrect.VerticalPt2.Y));
                    }
                    catch (Exception e)
                    {
                        // Any failure, native or managed, keeps the uncorrected size. The
                        // description array is still overwritten below, with that same size.
                        NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Error, "Error at LesionSizeCorrect", e.Message));
                        returnLesionSize = currentLesionSize;
                    }
                    // The current lesion shares its description array with its buffered entry,
                    // also when label correction has dropped lesions before it from the list.
                    currentProcessedResults.Descriptions[lesoionSizeIndex] = new DescriptionLesionSize(returnLesionSize);
                }
            }
            return returnLesionSize;
        }


        /// <summary>
        /// Handles each configured organ whose list has a focal lesion but no diffuse one. For such
        /// an organ it appends a no-abnormality entry built from the organ itself: label 0, the
        /// organ's box, contours, confidence and descriptions, and a priority equal to the label-0
        /// weight times the organ's confidence. The lists are changed in place and the same
        /// dictionary is returned, so the caller's input carries the new entries. An existing
        /// no-abnormality entry does not stop another one from being appended.
        /// </summary>
        private Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> AddNoObviousAbnormalityAsRequired(
        Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> perImageLesionsWithDescription)
        {
            foreach (DetectedOrgan detectedOrgan in perImageLesionsWithDescription.Keys)
            {

                if (_framesNumBasedCorrectInfo.ContainsKey(detectedOrgan.Organ))
                {
                    List<DetectedLesionWithDescription> currentFrameLesionList = perImageLesionsWithDescription[detectedOrgan];
                    bool flagFocalLesion = false;
                    bool flagDiffuseLesion = false;
                    if (currentFrameLesionList.Count != 0)
                    {
                        flagFocalLesion = Array.Find(currentFrameLesionList.ToArray(),
                        a => a.Lesion.LesionType == EnumLesionType.FocalLesion) != null;

                        flagDiffuseLesion = Array.Find(currentFrameLesionList.ToArray(),
                        a => a.Lesion.LesionType == EnumLesionType.DiffuseLesion) != null;
                    }

                    if (flagFocalLesion && !flagDiffuseLesion)
                    {
                        // Entry 0 of the organ's label table supplies the priority settings, so
                        // every configured organ needs that entry.
                        LabelInfoLesion labelInfo = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedOrgan.Organ][0];
                        DetectedLesionWithDescription addNoObviousAbnormalityLesion = new DetectedLesionWithDescription(
                            new DetectedLesion(detectedOrgan.Scanpart,
                                            detectedOrgan.Organ,
                                            EnumLesionType.NoObviousAbnormality,
                                            0,
                                            detectedOrgan.Confidence,
                                            labelInfo.PriorityWeight * detectedOrgan.Confidence,
                                            labelInfo.PriorityLevelMin,
                                            labelInfo.PriorityLevelMax,
                                            detectedOrgan.BoundingBox,
                                            detectedOrgan.Contours),
                                             detectedOrgan.Descriptions);
                        perImageLesionsWithDescription[detectedOrgan].Add(addNoObviousAbnormalityLesion);
                    }
                }

            }
            return perImageLesionsWithDescription;
        }

        /// <summary>
        /// Removes every no-abnormality entry from a configured organ's list when that list also
        /// has a focal lesion; these are the entries AddNoObviousAbnormalityAsRequired put in. The
        /// returned dictionary is new but reuses the same lists. Because removal edits a list in
        /// place, any buffered frame result that holds the same list loses those entries too.
        /// </summary>
        private Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> RemoveNoObviousAbnormalityAsRequired(
        Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> perImageLesionsWithDescription)
        {
            Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> returnPerImageLesionsWithDescription = new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>();
            foreach (DetectedOrgan detectedOrgan in perImageLesionsWithDescription.Keys)
            {
                if (_framesNumBasedCorrectInfo.ContainsKey(detectedOrgan.Organ))
                {

                    List<DetectedLesionWithDescription> currentFrameLesionList = perImageLesionsWithDescription[detectedOrgan];
                    bool flagFocalLesion = false;

                    bool flagNoObviousAbnormality = false;
                    if (currentFrameLesionList.Count != 0)
                    {
                        flagFocalLesion = Array.Find(currentFrameLesionList.ToArray(),
                        a => a.Lesion.LesionType == EnumLesionType.FocalLesion) != null;

                        flagNoObviousAbnormality = Array.Find(currentFrameLesionList.ToArray(),
                        a => a.Lesion.LesionType == EnumLesionType.NoObviousAbnormality) != null;
                    }

                    if (flagFocalLesion && flagNoObviousAbnormality)
                    {
                        // Walked from the end, so a removal does not skip the entry after it.
                        for (Int32 lesionIndex = currentFrameLesionList.Count - 1; lesionIndex >= 0; lesionIndex--)
                        {
                            if (currentFrameLesionList[lesionIndex].Lesion.LesionType == EnumLesionType.NoObviousAbnormality)
                            {
                                currentFrameLesionList.RemoveAt(lesionIndex);
                            }
                        }
                    }
                    returnPerImageLesionsWithDescription.Add(detectedOrgan, currentFrameLesionList);
                }
                else
                {
                    returnPerImageLesionsWithDescription.Add(detectedOrgan, perImageLesionsWithDescription[detectedOrgan]);
                }
            }
            return returnPerImageLesionsWithDescription;
        }

        /// <summary>
        /// Stores one frame's pixels and results in the buffer. While fewer than
        /// _maxFramesNumBasedCorrect frames are held, each new frame takes the slot after the last
        /// one. Once the buffer is full, the new frame takes the oldest frame's slot, the byte
        /// array grows if the frame does not fit, and the oldest entry is dropped. When
        /// calcSimilaritySign is true and an older frame exists, the new entry's similarity is then
        /// computed.
        /// </summary>
        private void DataBufferInfoProcess(
        RawImage perImage,
        Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> perImageLesionsWithDescription,
        bool calcSimilaritySign,
        Boolean enableLesionSeg,
        Boolean enableDescription
        )
        {
            // Filling phase. Example with capacity 3 and frames of 1000 bytes: the array is sized
            // to 3000 on first use, and the frames get slots 0..999, 1000..1999 and 2000..2999.
            if (_dataBufferInfos.Count() < _maxFramesNumBasedCorrect)
            {

                Int32 byteCount = perImage.ByteCount;
                Int32 startIndex = 0;
                Int32 endIndex = 0;

                // Notice that if the buffer is grown, the last position should be calculated based on new buffer length.
                if (_dataBuffer.Length == 0)
                {
                    // The first allocation assumes every frame has the first frame's byte count;
                    // larger frames later grow the array below.
                    Array.Resize(ref _dataBuffer, byteCount * _maxFramesNumBasedCorrect);
                }

                if (_dataBufferInfos.Count == 0)
                {
                    startIndex = 0;
                }
                else
                {
                    var lastBufferInfo = _dataBufferInfos.Last();
                    // Slots are packed back to back, with each new slot starting one byte after
                    // the previous entry's endIndex.
                    startIndex = lastBufferInfo.DataBufferOffsetInfo.endIndex + 1;
                }
                endIndex = startIndex + byteCount - 1;

                var offsetInfo = new OffsetInfo
                {
                    startIndex = startIndex,
                    endIndex = endIndex,
                    origLength = byteCount,
                };

                // set image info and image buffer
                _dataBufferInfos.Add(new DataBufferInfo
                {
                    // Notice that, the image buffer length could changed, so need refersh the length temp value.
                    // or the panelImageBuffer would be wrong.
                    ByteCount = perImage.ByteCount,
                    Height = perImage.Height,
                    Width = perImage.Width,
                    BytesPerPixel = perImage.BytesPerPixel,
                    ColorType = perImage.ColorType,
                    SimilarityWithPreFrame = 0,
                    DataBufferOffsetInfo = offsetInfo,
                    TaskResult = perImageLesionsWithDescription,
                    EnableLesionSeg = enableLesionSeg,
                    EnableDescription = enableDescription
                });

                var dataBufferLength = CalcDataBufferLength(_dataBufferInfos);
                // When frames grow, the sum of slot sizes can exceed the array, so the array is
                // enlarged before the copy. Array.Resize keeps the existing bytes at their
                // offsets.
                if (dataBufferLength > _dataBuffer.Length)
                {
                    Array.Resize(ref _dataBuffer, dataBufferLength);
                }

                // A zero-byte image reserves an empty slot and copies nothing.
                if (byteCount != 0)
                {
                    Buffer.BlockCopy(perImage.DataBuffer, 0, _dataBuffer, startIndex, byteCount);
                }

                //calculate the similarity of two frames;
                if (_dataBufferInfos.Count() >= 2)
                {
                    if (calcSimilaritySign)
                    {
                        // Similarity needs two frames, so the first buffered frame keeps a
                        // similarity of 0.
                        CalcSimilarity(_dataBufferInfos);
                    }
                }
            }
            else
            {
                //calculate the position of position endindex
                DataBufferInfo firstInfo = _dataBufferInfos[0];
                // Full phase: the oldest entry, at index 0, gives up its slot to the new frame.
                OffsetInfo firstBufferInfo = firstInfo.DataBufferOffsetInfo;
                Int32 byteCount = perImage.ByteCount;
                Byte[] imageBuffer = perImage.DataBuffer;

                // The frame fits in the old slot, so it is copied to the slot start. The slot
                // keeps its original size in origLength, so a later, larger frame can still use
                // the spare bytes. Example: a 900-byte frame in a 1000-byte slot at 0 gets
                // endIndex 899 and origLength 1000.
                if (firstBufferInfo.origLength >= byteCount)
                {
                    if (byteCount != 0)
                    {
                        Buffer.BlockCopy(imageBuffer, 0, _dataBuffer, firstBufferInfo.startIndex, byteCount);
                    }

                    var offset = new OffsetInfo
                    {
                        startIndex = firstBufferInfo.startIndex,
                        endIndex = firstBufferInfo.startIndex + byteCount - 1,
                        origLength = firstBufferInfo.origLength
                    };

                    // Similarity starts at 0 here and stays 0 unless CalcSimilarity runs below.
                    _dataBufferInfos.Add(new DataBufferInfo
                    {
                        ByteCount = perImage.ByteCount,
                        Height = perImage.Height,
                        Width = perImage.Width,
                        BytesPerPixel = perImage.BytesPerPixel,
                        ColorType = perImage.ColorType,
                        SimilarityWithPreFrame = 0,
                        DataBufferOffsetInfo = offset,
                        TaskResult = perImageLesionsWithDescription,
                        EnableLesionSeg = enableLesionSeg,
                        EnableDescription = enableDescription
                    });
                }
                else
                {
                    // The frame is larger than the slot, so a new array grows by the difference
                    // and every entry after the slot moves up by that amount. Example: list
                    // B(1000..1999), C(2000..2999), D(0..999) with a new 1200-byte frame E gives a
                    // 3200-byte array. E lands at 1000..2199, C moves to 2200..3199, and D stays
                    // at 0..999.
                    Byte[] newBuff = new Byte[_dataBuffer.Length + (byteCount - firstBufferInfo.origLength)];

                    if (byteCount != 0)
                    {
                        Buffer.BlockCopy(imageBuffer, 0, newBuff, firstBufferInfo.startIndex, byteCount);
                    }

                    var offset = new OffsetInfo
                    {
                        startIndex = firstBufferInfo.startIndex,
                        endIndex = firstBufferInfo.startIndex + byteCount - 1,
                        origLength = byteCount
                    };

                    var first = _dataBufferInfos[0];
                    // This branch starts the new entry with the evicted entry's similarity rather
                    // than 0; CalcSimilarity replaces that value when it runs.
                    var sim = first.SimilarityWithPreFrame;

                    // set image info and image buffer
                    _dataBufferInfos.Add(new DataBufferInfo
                    {
                        ByteCount = perImage.ByteCount,
                        Height = perImage.Height,
                        Width = perImage.Width,
                        BytesPerPixel = perImage.BytesPerPixel,
                        ColorType = perImage.ColorType,
                        SimilarityWithPreFrame = sim,
                        DataBufferOffsetInfo = offset,
                        TaskResult = perImageLesionsWithDescription,
                        EnableLesionSeg = enableLesionSeg,
                        EnableDescription = enableDescription
                    });

                    // Index 0 is the evicted entry and the last index is the new one, so only the
                    // entries in between are relocated.
                    for (Int32 i = 1; i < _dataBufferInfos.Count - 1; i++)
                    {
                        DataBufferInfo currentInfo = _dataBufferInfos[i];
                        OffsetInfo currentBufferInfo = currentInfo.DataBufferOffsetInfo;
                        // Bytes in use for this entry, which can be fewer than its slot size. Only
                        // these bytes are carried into the new array, while the entry's origLength
                        // is kept.
                        Int32 currentLength = currentBufferInfo.endIndex - currentBufferInfo.startIndex + 1;

                        Int32 currentStartIndex = 0;
                        first = _dataBufferInfos[0];
                        // Entries whose slot lies before the evicted slot keep their offsets;
                        // entries after it shift by the growth.
                        if (first.DataBufferOffsetInfo.startIndex >= currentBufferInfo.startIndex)
                        {
                            if (byteCount != 0)
                            {
                                Buffer.BlockCopy(_dataBuffer, currentBufferInfo.startIndex, newBuff,
                                currentBufferInfo.startIndex, currentLength);
                            }
                            currentStartIndex = currentBufferInfo.startIndex;
                        }
                        else
                        {
                            Int32 difference = byteCount - firstBufferInfo.origLength;
                            if (byteCount != 0)
                            {
                                Buffer.BlockCopy(_dataBuffer, currentBufferInfo.startIndex, newBuff,
                                currentBufferInfo.startIndex + difference, currentLength);
                            }
                            currentStartIndex = currentBufferInfo.startIndex + difference;
                        }

                        offset = new OffsetInfo
                        {
                            startIndex = currentStartIndex,
                            endIndex = currentStartIndex + currentBufferInfo.endIndex - currentBufferInfo.startIndex,
                            origLength = currentBufferInfo.origLength,
                        };
                        currentInfo = _dataBufferInfos[i];
                        currentInfo.DataBufferOffsetInfo = offset;
                        _dataBufferInfos[i] = currentInfo;
                    }
                    // The new array replaces the old one only after every entry has been moved, so
                    // the copies above still read the old offsets.
                    _dataBuffer = newBuff;
                }
                // Dropping the oldest entry restores the capacity and leaves the new frame last,
                // where CalcSimilarity and the later steps look for the newest frame.
                _dataBufferInfos.RemoveAt(0);
                if (calcSimilaritySign)
                {
                    // calculate the similarity of previous two frames
                    CalcSimilarity(_dataBufferInfos);
                }
            }
        }

        /// <summary>
        /// Picks the lesion in the previous frame that is the same physical lesion as
        /// currentFrameLesion. Focal lesions only ever match focal lesions. Diffuse and
        /// no-abnormality entries may match each other. Boxes larger than areaThresh (2000 px²,
        /// for example 50x41) are matched by overlap: the ratio must be above 0.2, and the highest
        /// ratio wins. Smaller boxes are matched by contour distance, where the nearest one under
        /// distanceThresh wins. The output index is 0 whenever the return value is false, so callers
        /// must check the return value first.
        /// </summary>
        private bool CalcWhetherTheSameLesionBasedSpatialPosition(
        DetectedLesionWithDescription currentFrameLesion,
        List<DetectedLesionWithDescription> preFrameLesion,
        out Int32 preFrameLesionIndex)
        {
            preFrameLesionIndex = 0;
            double lastIouValue = 0.0;
            double IouThresh = 0.2;
            Boolean existMatchedContour = false;
            // Starting value for the best distance found so far. A contour gap of 10000 or more
            // never matches, even when it is under distanceThresh.
            double lastDistance = 10000.0;
            Int32 areaThresh = 2000;

            EnumLesionType curLesionTypeValue = currentFrameLesion.Lesion.LesionType;
            Int32 curPredClassIndex = currentFrameLesion.Label;
            float curPredClassConf = currentFrameLesion.Confidence;
            Rect curBBox = currentFrameLesion.BoundingBox;
            Point2D[][] curContour = currentFrameLesion.Contours;
            // Wraps the current lesion as a DetectedObject once, so it can be compared with each
            // earlier candidate.
            DetectedObject currentDetectedObject = new DetectedObject(curPredClassIndex, curPredClassConf, curBBox, curContour);

            Int32 lesionNumber = preFrameLesion.Count;
            for (Int32 i = 0; i < lesionNumber; i++)
            {
                EnumLesionType preLesionTypeValue = preFrameLesion[i].Lesion.LesionType;
                if (preLesionTypeValue != curLesionTypeValue &&
                    (curLesionTypeValue == EnumLesionType.FocalLesion || preLesionTypeValue == EnumLesionType.FocalLesion))
                {
                    continue;
                }
                Int32 preClassValue = preFrameLesion[i].Label;
                float preClassConf = preFrameLesion[i].Confidence;
                Rect preLesionBBox = preFrameLesion[i].BoundingBox;
                Point2D[][] preLesionContour = preFrameLesion[i].Contours;
                DetectedObject preDetectedObject = new DetectedObject(preClassValue, preClassConf, preLesionBBox, preLesionContour);

                float iouRadio;
                float shortestDistance;
                CalcIouAndShortestDistence(currentDetectedObject, preDetectedObject, out iouRadio, out shortestDistance);

                // distanceThresh is the larger of the two matched-side minimums. For example, a 30x40
                // current box and a 20x50 previous box give max(min(30,20), min(40,50)) = max(20,
                // 40) = 40 px of allowed gap.
                float distanceThresh = Math.Max(Math.Min(curBBox.Width, preLesionBBox.Width), Math.Min(curBBox.Height, preLesionBBox.Height));
                // The matching mode depends on the current box alone, so every candidate in the
                // list is judged the same way within one call. Example: a 40x50 current box has
                // area 2000, which is not above areaThresh, so it is matched by distance.
                if (curBBox.Width * curBBox.Height > areaThresh)
                {
                    // Strict comparisons keep the earlier candidate on a tie.
                    if (iouRadio > IouThresh && iouRadio > lastIouValue)
                    {
                        lastIouValue = iouRadio;
                        existMatchedContour = true;
                        lastDistance = 0.0;
                        preFrameLesionIndex = i;
                    }
                }
                else
                {
                    if (shortestDistance < distanceThresh && shortestDistance < lastDistance)
                    {
                        existMatchedContour = true;
                        lastDistance = shortestDistance;
                        preFrameLesionIndex = i;
                    }
                }

            }

            return existMatchedContour;
        }

        /// <summary>
        /// Follows one lesion back through the buffer and returns the chain of matching entries,
        /// newest first. The first entry is the lesion itself, at dataBufferNumber - 1 and
        /// lesionIndex. Each older frame is searched for a match to the most recently matched
        /// lesion, not to the original one, so the chain can drift step by step. Frames without a
        /// match are skipped and the search goes on past them. Example: with four buffered frames
        /// and matches only in frames 2 and 0, the chain holds frames 3, 2 and 0.
        /// </summary>
        private List<ContinuousLesionInfo> CalcContinuousLesionInfo(
        DetectedOrgan currentDetectedOrgan,
        DetectedLesionWithDescription currentFrameLesion,
        Int32 dataBufferNumber,
        Int32 lesionIndex)
        {
            List<ContinuousLesionInfo> corresponsingFrameLesionInfo = new List<ContinuousLesionInfo>();
            corresponsingFrameLesionInfo.Add(new ContinuousLesionInfo
            {
                imageIndex = dataBufferNumber - 1,
                detectedOrgan = currentDetectedOrgan,
                lesionIndex = lesionIndex
            });

            // Walks from the second-newest buffered frame back to the oldest one.
            for (Int32 i = dataBufferNumber - 2; i >= 0; i--)
            {
                // Each older frame is read from the results stored with it, which the
                // near-identical path may have replaced with the results of the frame before it.
                Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> previousPerImageLesionsWithDescription = _dataBufferInfos[i].TaskResult;
                bool curOrganFlag = false;

                foreach (DetectedOrgan previousDetectedOrgan in previousPerImageLesionsWithDescription.Keys)
                {
                    // Once an organ of the same kind is found in this frame, the flag stays set
                    // for the rest of that frame's organs. Organs listed after it are searched
                    // too, so one frame can add more than one entry.
                    if (previousDetectedOrgan.Organ == currentDetectedOrgan.Organ)
                    {
                        curOrganFlag = true;
                    }
                    if (curOrganFlag)
                    {
                        List<DetectedLesionWithDescription> previousPerImageResults = previousPerImageLesionsWithDescription[previousDetectedOrgan];

                        Int32 outLesionIndex;
                        if (CalcWhetherTheSameLesionBasedSpatialPosition(currentFrameLesion, previousPerImageResults, out outLesionIndex))
                        {
                            corresponsingFrameLesionInfo.Add(new ContinuousLesionInfo
                            {
                                imageIndex = i,
                                detectedOrgan = previousDetectedOrgan,
                                lesionIndex = outLesionIndex
                            });

                            // The matched older lesion becomes the reference for the next older
                            // frame.
                            currentFrameLesion = previousPerImageLesionsWithDescription[previousDetectedOrgan][outLesionIndex];
                        }
                    }
                }
            }

            return corresponsingFrameLesionInfo;
        }

        /// <summary>
        /// Builds a copy of a lesion with a new label, a new lesion type and priority settings from
        /// labelInfoLesion. It keeps the scan part, organ, confidence, box, contours and
        /// description array. The priority is the weight times the confidence, except for RoiLabel,
        /// where it is the weight times the square root of the box's share of the frame. Example: a
        /// 100x100 box in a 400x400 frame gives sqrt(10000/160000) = 0.25.
        /// </summary>
        private DetectedLesionWithDescription CreateNewDetectedLesionWithDescription(
        DetectedLesionWithDescription currentLesion,
        Int32 modifyLabel,
        EnumLabelType modifyLabelType,
        EnumLesionType modifyLesionType,
        LabelInfoLesion labelInfoLesion)
        {
            DetectedLesion currentDetectedLesion = currentLesion.Lesion;
            float newPriorityLevel = labelInfoLesion.PriorityWeight * currentLesion.Confidence;
            if (modifyLabelType == EnumLabelType.RoiLabel)
            {
                // The frame area comes from _currentFrameImage, the newer image of the last
                // CalcSimilarity run.
                float areaShare = (float)Math.Sqrt(currentLesion.BoundingBox.Area * 1.0f / (_currentFrameImage.Width * _currentFrameImage.Height));
                newPriorityLevel = labelInfoLesion.PriorityWeight * areaShare;
            }

            DetectedLesionWithDescription returnProcessedLesion = new DetectedLesionWithDescription(
                new DetectedLesion(currentDetectedLesion.Scanpart, currentDetectedLesion.Organ, modifyLesionType, modifyLabel, currentDetectedLesion.Confidence, newPriorityLevel,
                labelInfoLesion.PriorityLevelMin, labelInfoLesion.PriorityLevelMax, currentDetectedLesion.BoundingBox, currentDetectedLesion.Contours),
                currentLesion.Descriptions);
            return returnProcessedLesion;
        }

        /// <summary>
        /// Decides the output for the newest lesion of a chain. It first counts how many frames in
        /// a row, going back from the newest, resemble their predecessor by at least
        /// lowSimilarityThreshold. Remove keeps the lesion only when both that run and the chain
        /// are long enough. modify uses the label seen most often along the chain. A lesion that
        /// fails becomes no-abnormality when diffuse, is kept when already no-abnormality, and is
        /// returned as null when focal; callers drop null results.
        /// </summary>
        private DetectedLesionWithDescription CorrectLesionResultProcess(
        List<ContinuousLesionInfo> consecutiveLesionInfos,
        Int32 calcFrameNum,
        Single lowSimilarityThreshold,
        EnumMethodBasedCorrect methodBasedCorrect)
        {
            DetectedLesionWithDescription returnProcessedLesion = null;

            ContinuousLesionInfo currentFirstFrameLesionInfo = consecutiveLesionInfos.First();

            Int32 currentFrameEnd = currentFirstFrameLesionInfo.imageIndex;
            Int32 currentFrameFirst = consecutiveLesionInfos.Last().imageIndex;

            Int32 consecutiveSimilarNum = 1;
            // The run starts at 1 for the newest frame. It stops at the first frame below the
            // threshold or at the oldest chain frame, whose own similarity is not checked, and it
            // counts buffer frames, including those the chain skipped. Example: a chain from frame
            // 4 back to frame 1, with similarities 0.9, 0.8 and 0.3 at frames 4, 3 and 2 and a
            // threshold of 0.5, gives a run of 3.
            for (Int32 i = currentFrameEnd; i > currentFrameFirst; i--)
            {
                if (_dataBufferInfos[i].SimilarityWithPreFrame >= lowSimilarityThreshold)
                {
                    consecutiveSimilarNum++;
                }
                else
                {
                    break;
                }
            }

            Int32 imageIndex = currentFirstFrameLesionInfo.imageIndex;
            DetectedOrgan detectedOrgan = currentFirstFrameLesionInfo.detectedOrgan;
            Int32 lesionIndex = currentFirstFrameLesionInfo.lesionIndex;
            // The lesion being decided is the chain's first entry, read back from the buffer
            // rather than from the caller's list.
            DetectedLesionWithDescription detectedLesion = _dataBufferInfos[imageIndex].TaskResult[detectedOrgan][lesionIndex];

            Int32 consecutiveLesionNum = consecutiveLesionInfos.Count;
            switch (methodBasedCorrect)
            {
                case EnumMethodBasedCorrect.Remove:
                    // Both the similar run and the chain length must reach calcFrameNum. Example:
                    // calcFrameNum 3 with a run of 3 but a chain of 2 fails, so a focal lesion is
                    // dropped.
                    if (consecutiveSimilarNum >= calcFrameNum && consecutiveLesionNum >= calcFrameNum)
                    {
                        returnProcessedLesion = detectedLesion;
                    }
                    else
                    {
                        if (detectedLesion.Lesion.LesionType == EnumLesionType.DiffuseLesion)
                        {
                            returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, 0, EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality,
                                                    GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][0]);
                        }
                        else if (detectedLesion.Lesion.LesionType == EnumLesionType.NoObviousAbnormality)
                        {
                            returnProcessedLesion = detectedLesion;
                        }
                    }
                    break;
                // When the similar run is too short, or the chain too short, the same fallback as
                // in Remove applies. Otherwise the label is replaced.
                case EnumMethodBasedCorrect.modify:
                    if (consecutiveSimilarNum >= calcFrameNum)
                    {
                        // Collects the labels of every chain entry, newest first, including the
                        // lesion being decided.
                        List<Int32> labelList = new List<Int32>();
                        for (Int32 lesionInfoIndex = 0; lesionInfoIndex < consecutiveLesionNum; lesionInfoIndex++)
                        {
                            Int32 frameIndex = consecutiveLesionInfos[lesionInfoIndex].imageIndex;
                            DetectedOrgan detectedOrg = consecutiveLesionInfos[lesionInfoIndex].detectedOrgan;
                            Int32 chainLesionIndex = consecutiveLesionInfos[lesionInfoIndex].lesionIndex;
                            Int32 curPredLabel = _dataBufferInfos[frameIndex].TaskResult[detectedOrg][chainLesionIndex].Label;
                            labelList.Add(curPredLabel);
                        }

                        //Find the max ocurrence label 
                        Int32 maxOccurrenceTimes = 0;
                        Int32 mostOcurrenceLabel = 0;
                        // Finds the most frequent label. On a tie, the label met first, from the
                        // newer frame, wins, because the count must be strictly greater. Example:
                        // labels 3, 2, 2, 3 give 3.
                        for (Int32 labelIndex = 0; labelIndex < labelList.Count; labelIndex++)
                        {
                            Int32 occurrenceTimes = labelList.FindAll(ex => ex == labelList[labelIndex]).Count;
                            if (occurrenceTimes > maxOccurrenceTimes)
                            {
                                maxOccurrenceTimes = occurrenceTimes;
                                mostOcurrenceLabel = labelList[labelIndex];
                            }
                        }

                        // With enough chain entries, focal lesions keep their type and take the
                        // majority label as an ROI label. Other lesions become diffuse with a
                        // nonzero majority label, or no-abnormality with label 0. The majority
                        // label must exist in the organ's label table.
                        if (consecutiveLesionNum >= calcFrameNum)
                        {
                            if (detectedLesion.Lesion.LesionType == EnumLesionType.FocalLesion)
                            {
                                returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, mostOcurrenceLabel, EnumLabelType.RoiLabel, EnumLesionType.FocalLesion,
                                GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][mostOcurrenceLabel]);
                            }
                            else
                            {
                                if (mostOcurrenceLabel != 0)
                                {
                                    returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, mostOcurrenceLabel, EnumLabelType.ImageLabel, EnumLesionType.DiffuseLesion,
                                    GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][mostOcurrenceLabel]);
                                }
                                else
                                {
                                    returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, mostOcurrenceLabel, EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality,
                                    GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][mostOcurrenceLabel]);
                                }
                            }
                        }
                        else
                        {
                            if (detectedLesion.Lesion.LesionType == EnumLesionType.DiffuseLesion)
                            {
                                returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, 0, EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality,
                                            GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][0]);
                            }
                            else if (detectedLesion.Lesion.LesionType == EnumLesionType.NoObviousAbnormality)
                            {
                                returnProcessedLesion = detectedLesion;
                            }
                        }
                    }
                    else
                    {
                        if (detectedLesion.Lesion.LesionType == EnumLesionType.DiffuseLesion)
                        {
                            returnProcessedLesion = CreateNewDetectedLesionWithDescription(detectedLesion, 0, EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality,
                                                    GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[detectedLesion.Organ][0]);
                        }
                        else if (detectedLesion.Lesion.LesionType == EnumLesionType.NoObviousAbnormality)
                        {
                            returnProcessedLesion = detectedLesion;
                        }
                    }
                    break;
                // Any other method passes the lesion through unchanged.
                default:
                    returnProcessedLesion = detectedLesion;
                    break;
            }

            return returnProcessedLesion;
        }

        /// <summary>
        /// Adjusts liver descriptions to agree with the lesion label, keeping their order so that
        /// each index matches the original array. Only echo pattern and lesion size are changed,
        /// and an empty array gives an empty list.
        /// </summary>
        private List<IDescription> LiverDescriptionsCorrect(
        RawImage perImage,
        DetectedLesionWithDescription currentProcessedResults,
        List<ContinuousLesionInfo> consecutiveLesionInfos)
        {
            List<IDescription> returnDescriptions = new List<IDescription>();

            IDescription[] currentDescriptions = currentProcessedResults.Descriptions;
            Int32 currentLabel = currentProcessedResults.Label;
            if (currentDescriptions.Length == 0)
            {
                return returnDescriptions;
            }

            for (Int32 descriptionIndex = 0; descriptionIndex < currentDescriptions.Length; descriptionIndex++)
            {
                IDescription description = currentDescriptions[descriptionIndex];
                EnumDescriptionType enumDescriptionType = description.Type;
                if (enumDescriptionType == EnumDescriptionType.EchoPattern)
                {

                    EnumDesEchoPatternValue correctEchoPatternvalue = ((DescriptionEchoPattern)description).Value;
                    // Label 1 sets the echo pattern to not applicable, and label 3 forces
                    // anechoic. Labels 2 and 4 require hypoechoic or isoechoic/hyperechoic: not
                    // applicable becomes hypoechoic, and any other value becomes
                    // isoechoic/hyperechoic. Other labels keep the value.
                    if (currentLabel == 1)
                    {
                        correctEchoPatternvalue = EnumDesEchoPatternValue.NotApplicable;
                    }
                    else if (currentLabel == 2)
                    {
                        if (correctEchoPatternvalue != EnumDesEchoPatternValue.Hypoechoic && correctEchoPatternvalue != EnumDesEchoPatternValue.IsoechoicOrHyperechoic)
                        {
                            if (correctEchoPatternvalue == EnumDesEchoPatternValue.NotApplicable)
                            {
                                correctEchoPatternvalue = EnumDesEchoPatternValue.Hypoechoic;
                            }
                            else
                            {
                                correctEchoPatternvalue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                            }
                        }
                    }
                    else if (currentLabel == 3)
                    {
                        correctEchoPatternvalue = EnumDesEchoPatternValue.Anechoic;
                    }
                    else if (currentLabel == 4)
                    {
                        if (correctEchoPatternvalue != EnumDesEchoPatternValue.Hypoechoic && correctEchoPatternvalue != EnumDesEchoPatternValue.IsoechoicOrHyperechoic)
                        {
                            if (correctEchoPatternvalue == EnumDesEchoPatternValue.NotApplicable)
                            {
                                correctEchoPatternvalue = EnumDesEchoPatternValue.Hypoechoic;
                            }
                            else
                            {
                                correctEchoPatternvalue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                            }
                        }
                    }

                    DescriptionEchoPattern descriptionEchoPattern = new DescriptionEchoPattern(correctEchoPatternvalue);
                    returnDescriptions.Add(descriptionEchoPattern);
                }
                else if (enumDescriptionType == EnumDescriptionType.LesionSize)
                {
                    LesionSize currentLesionSize = ((DescriptionLesionSize)description).Value;
                    // descriptionIndex is the size's position in the original array, which is
                    // where LesionSizeCorrect may also write the corrected size.
                    LesionSize correctLesionSize = LesionSizeCorrect(perImage, currentLesionSize, consecutiveLesionInfos, currentProcessedResults, descriptionIndex);
                    returnDescriptions.Add(new DescriptionLesionSize(correctLesionSize));
                }
                else
                {
                    returnDescriptions.Add(currentDescriptions[descriptionIndex]);
                }
            }
            return returnDescriptions;
        }

        /// <summary>
        /// Rebuilds thyroid descriptions in a fixed order: echo pattern, shape, margin, echogenic
        /// foci and lesion size, each adjusted to the lesion label. Any other description types are
        /// left out. All five types must be present: if one is absent, FindIndex returns -1, the
        /// array access throws, and the outer catch returns the frame's unprocessed results.
        /// </summary>
        private List<IDescription> ThyroidDescriptionsCorrect(
        RawImage perImage,
        DetectedLesionWithDescription currentProcessedResults,
        List<ContinuousLesionInfo> consecutiveLesionInfos)
        {
            List<IDescription> returnDescriptions = new List<IDescription>();

            IDescription[] currentDescriptions = currentProcessedResults.Descriptions;
            Int32 currentLabel = currentProcessedResults.Label;
            if (currentDescriptions.Length == 0)
            {
                return returnDescriptions;
            }

            Int32 echoPatternIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.ThyroidEchoPattern);
            EnumDesThyroidEchoPatternValue echoPatternValue = ((DescriptionThyroidEchoPattern)currentDescriptions[echoPatternIndex]).Value;
            Int32 shapeIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.ThyroidShape);
            EnumDesThyroidShapeValue shapeValue = ((DescriptionThyroidShape)currentDescriptions[shapeIndex]).Value;
            Int32 marginIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.ThyroidMargin);
            EnumDesThyroidMarginValue marginValue = ((DescriptionThyroidMargin)currentDescriptions[marginIndex]).Value;
            Int32 echoFociIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.ThyroidEchogenicFoci);
            EnumDesThyroidEchogenicFociValue echoFociValue = ((DescriptionThyroidEchogenicFoci)currentDescriptions[echoFociIndex]).Value;
            Int32 lesionSizeIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.LesionSize);
            LesionSize lesionSizeValue = ((DescriptionLesionSize)currentDescriptions[lesionSizeIndex]).Value;

            // Label 1 sets echo pattern, margin and foci to not applicable and keeps the shape.
            // Label 2 turns a not-applicable or cystic pattern into anechoic/hypermixture and sets
            // the margin to not applicable. Labels 3 to 6 replace a not-applicable pattern, and
            // for label 3 a cystic one too. They set the margin to unclear when shape, margin and
            // foci are all not applicable. Other labels change nothing.
            if (currentLabel == 1)
            {
                echoPatternValue = EnumDesThyroidEchoPatternValue.NotApplicable;
                marginValue = EnumDesThyroidMarginValue.NotApplicable;
                echoFociValue = EnumDesThyroidEchogenicFociValue.NotApplicable;
            }
            else if (currentLabel == 2)
            {
                if (echoPatternValue == EnumDesThyroidEchoPatternValue.NotApplicable || echoPatternValue == EnumDesThyroidEchoPatternValue.Cystic)
                {
                    echoPatternValue = EnumDesThyroidEchoPatternValue.AnechoicOrHypermixture;
                }
                marginValue = EnumDesThyroidMarginValue.NotApplicable;
            }
            else if (currentLabel >= 3 && currentLabel < 7)
            {
                if (currentLabel == 3 && echoPatternValue == EnumDesThyroidEchoPatternValue.Cystic)
                {
                    echoPatternValue = EnumDesThyroidEchoPatternValue.AnechoicOrHypermixture;
                }
                if (echoPatternValue == EnumDesThyroidEchoPatternValue.NotApplicable)
                {
                    echoPatternValue = EnumDesThyroidEchoPatternValue.AnechoicOrHypermixture;
                }
                if (shapeValue == EnumDesThyroidShapeValue.NotApplicable && marginValue == EnumDesThyroidMarginValue.NotApplicable && echoFociValue == EnumDesThyroidEchogenicFociValue.NotApplicable)
                {
                    marginValue = EnumDesThyroidMarginValue.Unclear;
                }
            }
            returnDescriptions.Add(new DescriptionThyroidEchoPattern(echoPatternValue));
            returnDescriptions.Add(new DescriptionThyroidShape(shapeValue));
            returnDescriptions.Add(new DescriptionThyroidMargin(marginValue));
            returnDescriptions.Add(new DescriptionThyroidEchogenicFoci(echoFociValue));

            // lesionSizeIndex points into the original array, not into the rebuilt list;
            // LesionSizeCorrect writes back there.
            LesionSize correctLesionSize = LesionSizeCorrect(perImage, lesionSizeValue, consecutiveLesionInfos, currentProcessedResults, lesionSizeIndex);
            returnDescriptions.Add(new DescriptionLesionSize(correctLesionSize));

            return returnDescriptions;
        }

        /// <summary>
        /// Rebuilds breast descriptions in the order shape, orientation, echo pattern, boundary,
        /// margin, calcifications and lesion size, each adjusted to the label. Like the thyroid
        /// version, it needs all seven types present. For labels 3 and 4, a fully benign-looking
        /// set can instead ask the caller for a lower label through isLabelChange and labelChange,
        /// while the descriptions are still returned.
        /// </summary>
        private List<IDescription> BreastDescriptionsCorrect(
            RawImage perImage,
            DetectedLesionWithDescription currentProcessedResults,
            List<ContinuousLesionInfo> consecutiveLesionInfos,
            ref Boolean isLabelChange,
            ref Int32 labelChange)
        {
            List<IDescription> returnDescriptions = new List<IDescription>();

            var currentDescriptions = currentProcessedResults.Descriptions;
            var currentLabel = currentProcessedResults.Label;
            if (currentDescriptions.Length == 0)
            {
                return returnDescriptions;
            }

            Int32 shapeIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.Shape);
            EnumDesShapeValue shapeValue = ((DescriptionShape)currentDescriptions[shapeIndex]).Value;

            Int32 orientationIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.Orientation);
            EnumDesOrientationValue orientationValue = ((DescriptionOrientation)currentDescriptions[orientationIndex]).Value;

            Int32 echoPatternIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.EchoPattern);
            EnumDesEchoPatternValue echoPatternValue = ((DescriptionEchoPattern)currentDescriptions[echoPatternIndex]).Value;

            Int32 lesionBoundaryIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.LesionBoundary);
            EnumDesLesionBoundaryValue lesionBoundaryValue = ((DescriptionLesionBoundary)currentDescriptions[lesionBoundaryIndex]).Value;

            Int32 marginIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.Margin);
            EnumDesMarginValue marginValue = ((DescriptionMargin)currentDescriptions[marginIndex]).Value;

            Int32 calcificationsIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.Calcifications);
            EnumCalcificationsValue calcificationsValue = ((DescriptionCalcifications)currentDescriptions[calcificationsIndex]).Value;

            Int32 lesionSizeIndex = Array.FindIndex(currentDescriptions, d => d.Type == EnumDescriptionType.LesionSize);
            LesionSize lesionSizeValue = ((DescriptionLesionSize)currentDescriptions[lesionSizeIndex]).Value;

            // Height over width of the lesion in pixels, divided as floats. A value of 1 or more,
            // meaning the lesion is at least as tall as wide, adds to the score. A zero width
            // gives infinity, which counts, or NaN when both lengths are zero, which does not.
            Single lesionRadio = (Single)lesionSizeValue.VerticalLengthInPixel / (Single)lesionSizeValue.HorizontalLengthInPixel;

            // Adds one point each for an irregular boundary, a non-circumscribed margin, a
            // non-parallel orientation, an irregular shape, a ratio of 1 or more, and micro or
            // macro calcifications, so the score runs from 0 to 6. Example: an irregular boundary
            // and a non-parallel orientation alone give 2.
            Int32 classicalScore = 0;
            if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Irregular)
            {
                classicalScore++;
            }
            if (marginValue == EnumDesMarginValue.Not_circumscribed)
            {
                classicalScore++;
            }
            if (orientationValue == EnumDesOrientationValue.NotParallel)
            {
                classicalScore++;
            }
            if (shapeValue == EnumDesShapeValue.Irregular)
            {
                classicalScore++;
            }
            if (lesionRadio >= 1.0f)
            {
                classicalScore++;
            }
            if (calcificationsValue == EnumCalcificationsValue.MicroCalcification || calcificationsValue == EnumCalcificationsValue.MacroCalcification)
            {
                classicalScore++;
            }

            if (currentLabel == 1)
            {
                echoPatternValue = EnumDesEchoPatternValue.Hypoechoic;
            }
            else if (currentLabel == 2)
            {
                // For label 2, an anechoic pattern forces a clear boundary, a circumscribed margin
                // and no or scattered calcifications. An isoechoic/hyperechoic pattern ends up
                // anechoic with those same three values on either path, because the first path
                // runs only when they already hold. Other patterns are kept.
                if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    lesionBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                    marginValue = EnumDesMarginValue.Circumscribed;
                    calcificationsValue = EnumCalcificationsValue.NoneOrScatters;
                }
                else if (echoPatternValue == EnumDesEchoPatternValue.IsoechoicOrHyperechoic)
                {
                    if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Clear &&
                        marginValue == EnumDesMarginValue.Circumscribed &&
                        calcificationsValue == EnumCalcificationsValue.NoneOrScatters)
                    {
                        echoPatternValue = EnumDesEchoPatternValue.Anechoic;
                    }
                    else
                    {
                        echoPatternValue = EnumDesEchoPatternValue.Anechoic;
                        lesionBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        marginValue = EnumDesMarginValue.Circumscribed;
                        calcificationsValue = EnumCalcificationsValue.NoneOrScatters;
                    }
                }
            }
            else if (currentLabel == 3)
            {
                if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    // For label 3 with an anechoic pattern, if every other feature already looks
                    // benign, the label is lowered to 2 and the descriptions stay. Otherwise the
                    // features are set to benign values, the pattern becomes
                    // isoechoic/hyperechoic, and an irregular shape becomes oval.
                    if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Clear &&
                        marginValue == EnumDesMarginValue.Circumscribed &&
                        orientationValue == EnumDesOrientationValue.Parallel &&
                        (shapeValue == EnumDesShapeValue.Oval || shapeValue == EnumDesShapeValue.Round) &&
                        calcificationsValue == EnumCalcificationsValue.NoneOrScatters)
                    {
                        isLabelChange = true;
                        labelChange = 2;
                    }
                    else
                    {
                        lesionBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                        marginValue = EnumDesMarginValue.Circumscribed;
                        orientationValue = EnumDesOrientationValue.Parallel;
                        echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                        if (shapeValue == EnumDesShapeValue.Irregular)
                        {
                            shapeValue = EnumDesShapeValue.Oval;
                        }
                    }
                }
                else if (echoPatternValue == EnumDesEchoPatternValue.IsoechoicOrHyperechoic)
                {
                    lesionBoundaryValue = EnumDesLesionBoundaryValue.Clear;
                    marginValue = EnumDesMarginValue.Circumscribed;
                    orientationValue = EnumDesOrientationValue.Parallel;
                    if (shapeValue == EnumDesShapeValue.Irregular)
                    {
                        shapeValue = EnumDesShapeValue.Oval;
                    }
                }
            }
            else if (currentLabel == 4)
            {
                // Label 4 with all benign features is lowered to 3 with an isoechoic/hyperechoic
                // pattern. Failing that, only an anechoic pattern is changed.
                if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Clear &&
                    marginValue == EnumDesMarginValue.Circumscribed &&
                    orientationValue == EnumDesOrientationValue.Parallel &&
                    (shapeValue == EnumDesShapeValue.Oval || shapeValue == EnumDesShapeValue.Round) &&
                    calcificationsValue == EnumCalcificationsValue.NoneOrScatters)
                {
                    echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                    isLabelChange = true;
                    labelChange = 3;
                }
                else if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                }
            }
            else if (currentLabel == 5)
            {
                // Labels 5 to 7 never keep an anechoic pattern, and a low score adds suspicious
                // features. Label 5 makes the boundary irregular at score 0. Labels 6 and 7 set an
                // irregular boundary and a non-circumscribed margin at score 0; at score 1 they
                // set the margin when the boundary is already irregular, and the boundary
                // otherwise. Label 7 also makes a clear boundary irregular at score 2.
                if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                }
                if (classicalScore == 0)
                {
                    lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                }
            }
            else if (currentLabel == 6)
            {
                if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                }
                if (classicalScore == 0)
                {
                    lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                    marginValue = EnumDesMarginValue.Not_circumscribed;
                }
                else if (classicalScore == 1)
                {
                    if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Irregular)
                    {
                        marginValue = EnumDesMarginValue.Not_circumscribed;
                    }
                    else
                    {
                        lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                    }
                }
            }
            else if (currentLabel == 7)
            {
                if (echoPatternValue == EnumDesEchoPatternValue.Anechoic)
                {
                    echoPatternValue = EnumDesEchoPatternValue.IsoechoicOrHyperechoic;
                }
                if (classicalScore == 0)
                {
                    lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                    marginValue = EnumDesMarginValue.Not_circumscribed;
                }
                else if (classicalScore == 1)
                {
                    if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Irregular)
                    {
                        marginValue = EnumDesMarginValue.Not_circumscribed;
                    }
                    else
                    {
                        lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                    }
                }
                else if (classicalScore == 2)
                {
                    if (lesionBoundaryValue == EnumDesLesionBoundaryValue.Clear)
                    {
                        lesionBoundaryValue = EnumDesLesionBoundaryValue.Irregular;
                    }

                }
            }

            if (isLabelChange)
            {
                if (labelChange == 0)
                {
                    return returnDescriptions;
                }
            }
            returnDescriptions.Add(new DescriptionShape(shapeValue));
            returnDescriptions.Add(new DescriptionOrientation(orientationValue));
            returnDescriptions.Add(new DescriptionEchoPattern(echoPatternValue));
            returnDescriptions.Add(new DescriptionLesionBoundary(lesionBoundaryValue));
            returnDescriptions.Add(new DescriptionMargin(marginValue));
            returnDescriptions.Add(new DescriptionCalcifications(calcificationsValue));

            LesionSize correctLesionSize = LesionSizeCorrect(perImage, lesionSizeValue, consecutiveLesionInfos, currentProcessedResults, lesionSizeIndex);
            returnDescriptions.Add(new DescriptionLesionSize(correctLesionSize));

            return returnDescriptions;
        }

        /// <summary>
        /// Applies label correction to the newest buffered frame's results. For each lesion of a
        /// configured organ, once the buffer holds at least the organ's frame count for that lesion
        /// kind, the lesion's chain is built and CorrectLesionResultProcess decides it with the
        /// focal or diffuse method; null results are dropped. Before that point, lesions pass
        /// unchanged. Lesions of any other type are left out of the organ's list, and unconfigured
        /// organs keep their original list.
        /// </summary>
        private Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> FrameSimilarityBasedCorrectProcess(
        Single lowSimilarityThreshold)
        {
            Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> currentProcessedResults = new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>();

            Int32 bufferInfoCount = _dataBufferInfos.Count;
            DataBufferInfo currentFirstFrameInfo = _dataBufferInfos.Last();
            Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> dicCurrentFirstFrameResults = currentFirstFrameInfo.TaskResult;

            foreach (DetectedOrgan detectedOrgan in dicCurrentFirstFrameResults.Keys)
            {
                EnumOrgans curOrgan = detectedOrgan.Organ;
                if (_framesNumBasedCorrectInfo.ContainsKey(curOrgan))
                {
                    List<DetectedLesionWithDescription> processedLesions = new List<DetectedLesionWithDescription>();
                    Int32 lesionNum = dicCurrentFirstFrameResults[detectedOrgan].Count;
                    for (Int32 lesionIndex = 0; lesionIndex < lesionNum; lesionIndex++)
                    {
                        DetectedLesionWithDescription currentFirstFrameLesion = dicCurrentFirstFrameResults[detectedOrgan][lesionIndex];
                        EnumLesionType curFirstFrameLesionType = currentFirstFrameLesion.Lesion.LesionType;

                        List<ContinuousLesionInfo> consecutiveLesionInfos = new List<ContinuousLesionInfo>();
                        if (curFirstFrameLesionType == EnumLesionType.FocalLesion)
                        {
                            // FocalNum is both the minimum number of buffered frames and, in
                            // CorrectLesionResultProcess, the required run and chain length.
                            Int32 methodFrameNum = _framesNumBasedCorrectInfo[curOrgan].FocalNum;
                            if (bufferInfoCount >= methodFrameNum)
                            {
                                consecutiveLesionInfos = CalcContinuousLesionInfo(detectedOrgan, currentFirstFrameLesion, bufferInfoCount, lesionIndex);

                                EnumMethodBasedCorrect method = _framesNumBasedCorrectInfo[curOrgan].FocalMethodBasedCorrect;
                                DetectedLesionWithDescription processedLesion = CorrectLesionResultProcess(consecutiveLesionInfos, methodFrameNum, lowSimilarityThreshold, method);
                                if (processedLesion != null)
                                {
                                    processedLesions.Add(processedLesion);
                                }
                            }
                            else
                            {
                                processedLesions.Add(currentFirstFrameLesion);
                            }
                        }
                        else if (curFirstFrameLesionType == EnumLesionType.DiffuseLesion || curFirstFrameLesionType == EnumLesionType.NoObviousAbnormality)
                        {
                            Int32 methodFrameNum = _framesNumBasedCorrectInfo[curOrgan].DiffuseNum;
                            // A diffuse frame count of 0 turns correction off for diffuse and
                            // no-abnormality lesions, whereas a focal count of 0 still lets
                            // correction run.
                            if (bufferInfoCount >= methodFrameNum && methodFrameNum != 0)
                            {
                                consecutiveLesionInfos = CalcContinuousLesionInfo(detectedOrgan, currentFirstFrameLesion, bufferInfoCount, lesionIndex);

                                EnumMethodBasedCorrect method = _framesNumBasedCorrectInfo[curOrgan].DiffuseMethodBasedCorrect;
                                DetectedLesionWithDescription processedLesion = CorrectLesionResultProcess(consecutiveLesionInfos, methodFrameNum, lowSimilarityThreshold, method);
                                if (processedLesion != null)
                                {
                                    processedLesions.Add(processedLesion);
                                }
                            }
                            else
                            {
                                processedLesions.Add(currentFirstFrameLesion);
                            }
                        }
                    }
                    currentProcessedResults.Add(detectedOrgan, processedLesions);
                }
                else
                {
                    currentProcessedResults.Add(detectedOrgan, dicCurrentFirstFrameResults[detectedOrgan]);
                }
            }
            return currentProcessedResults;
        }

        /// <summary>
        /// Runs organ-specific description correction on currentOriginalResults for organs whose
        /// DescriptionCorrectSign is set. Each lesion's chain is taken from the buffer, so the
        /// previous frame's size is available to LesionSizeCorrect. Liver and thyroid lesions get
        /// rebuilt descriptions, breast lesions may also get a new label, and other organs pass
        /// through.
        /// </summary>
        private Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> FrameSimilarityBasedCorrectDescriptionProcess(
        RawImage perImage,
        Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> currentOriginalResults)
        {
            Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> currentProcessedResults = new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>();

            Int32 bufferInfoCount = _dataBufferInfos.Count;

            foreach (DetectedOrgan detectedOrgan in currentOriginalResults.Keys)
            {
                EnumOrgans curOrgan = detectedOrgan.Organ;
                if (_framesNumBasedCorrectInfo.ContainsKey(curOrgan))
                {
                    if (_framesNumBasedCorrectInfo[curOrgan].DescriptionCorrectSign)
                    {
                        List<DetectedLesionWithDescription> processedLesions = new List<DetectedLesionWithDescription>();
                        Int32 lesionNum = currentOriginalResults[detectedOrgan].Count;
                        for (Int32 lesionIndex = 0; lesionIndex < lesionNum; lesionIndex++)
                        {
                            DetectedLesionWithDescription currentFirstFrameLesion = currentOriginalResults[detectedOrgan][lesionIndex];
                            EnumLesionType curFirstFrameLesionType = currentFirstFrameLesion.Lesion.LesionType;

                            List<ContinuousLesionInfo> consecutiveLesionInfos = new List<ContinuousLesionInfo>();
                            // Lesion types other than focal, diffuse and no-abnormality keep
                            // Int32.MaxValue. The buffer count never reaches that value, so these
                            // lesions pass through unchanged.
                            Int32 methodFrameNum = Int32.MaxValue;
                            if (curFirstFrameLesionType == EnumLesionType.FocalLesion)
                            {
                                methodFrameNum = _framesNumBasedCorrectInfo[curOrgan].FocalNum;
                            }
                            if (curFirstFrameLesionType == EnumLesionType.DiffuseLesion || curFirstFrameLesionType == EnumLesionType.NoObviousAbnormality)
                            {
                                methodFrameNum = _framesNumBasedCorrectInfo[curOrgan].DiffuseNum;
                            }

                            // Example: with FocalNum 3, a focal lesion is corrected only once
                            // three or more frames are buffered; before that it is added as it is.
                            if (bufferInfoCount >= methodFrameNum)
                            {
                                consecutiveLesionInfos = CalcContinuousLesionInfo(detectedOrgan, currentFirstFrameLesion, bufferInfoCount, lesionIndex);

                                DetectedLesionWithDescription processedLesion = null;
                                if (curOrgan == EnumOrgans.Liver)
                                {
                                    List<IDescription> correctResults = LiverDescriptionsCorrect(perImage, currentFirstFrameLesion, consecutiveLesionInfos);
                                    processedLesion = new DetectedLesionWithDescription(currentFirstFrameLesion.Lesion, correctResults.ToArray());
                                }
                                else if (curOrgan == EnumOrgans.Thyroid)
                                {
                                    List<IDescription> correctResults = ThyroidDescriptionsCorrect(perImage, currentFirstFrameLesion, consecutiveLesionInfos);
                                    processedLesion = new DetectedLesionWithDescription(currentFirstFrameLesion.Lesion, correctResults.ToArray());
                                }
                                else if (curOrgan == EnumOrgans.Breast)
                                {
                                    Boolean isLabelChange = false;
                                    Int32 labelChange = 0;
                                    List<IDescription> correctResults = BreastDescriptionsCorrect(perImage, currentFirstFrameLesion, consecutiveLesionInfos, ref isLabelChange, ref labelChange);
                                    if (isLabelChange)
                                    {
                                        if (labelChange != 0)
                                        {
                                            // A lowered breast label takes its priority settings
                                            // from that label's table entry. The priority is the
                                            // weight times the square root of the box's share of
                                            // this image's area, as for ROI labels elsewhere.
                                            Single priorityLevelMin = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[currentFirstFrameLesion.Lesion.Organ][labelChange].PriorityLevelMin;
                                            Single priorityLevelMax = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[currentFirstFrameLesion.Lesion.Organ][labelChange].PriorityLevelMax;
                                            Single priorityWeight = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[currentFirstFrameLesion.Lesion.Organ][labelChange].PriorityWeight;
                                            Single areaShare = (float)Math.Sqrt((currentFirstFrameLesion.Lesion.BoundingBox.Area * 1.0f / (perImage.Width * perImage.Height)));
                                            Single newPriorityLevel = priorityWeight * areaShare;
                                            processedLesion = new DetectedLesionWithDescription(new DetectedLesion(
                                                currentFirstFrameLesion.Lesion.Scanpart,
                                                currentFirstFrameLesion.Lesion.Organ,
                                                currentFirstFrameLesion.Lesion.LesionType,
                                                labelChange,
                                                currentFirstFrameLesion.Lesion.Confidence,
                                                newPriorityLevel,
                                                priorityLevelMin,
                                                priorityLevelMax,
                                                currentFirstFrameLesion.Lesion.BoundingBox,
                                                currentFirstFrameLesion.Lesion.Contours), correctResults.ToArray());
                                        }
                                        else
                                        {
                                            processedLesion = null;
                                        }
                                    }
                                    else
                                    {
                                        processedLesion = new DetectedLesionWithDescription(currentFirstFrameLesion.Lesion, correctResults.ToArray());
                                    }
                                }
                                else
                                {
                                    processedLesion = currentFirstFrameLesion;
                                }
                                if (processedLesion != null)
                                {
                                    processedLesions.Add(processedLesion);
                                }
                            }
                            else
                            {
                                processedLesions.Add(currentFirstFrameLesion);
                            }
                        }
                        currentProcessedResults.Add(detectedOrgan, processedLesions);
                    }
                    else
                    {
                        currentProcessedResults.Add(detectedOrgan, currentOriginalResults[detectedOrgan]);
                    }
                }
                else
                {
                    currentProcessedResults.Add(detectedOrgan, currentOriginalResults[detectedOrgan]);
                }
            }
            return currentProcessedResults;
        }

        /// <summary>
        /// Corrects one frame. No-abnormality entries are added to the input before it is buffered,
        /// so matching against older frames sees them. The newest frame's similarity then picks one
        /// of three paths, using the thresholds of the scan part of the last enumerated organ.
        /// Example with dissimilar 0.3 and similar 0.9: a similarity of 0.95 reuses the previous
        /// frame's results, 0.6 runs chain-based label correction, and 0.1 corrects only
        /// descriptions. Any exception is logged and the input dictionary is returned, and any
        /// buffer update already made stays.
        /// </summary>
        private Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> FrameSimilarityBasedCorrectLesionsWithDescription(
        RawImage perImage,
        Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> perImageLesionsWithDescription,
        Boolean enableLesionSeg,
        Boolean enableDescription
        )
        {
            try
            {
                Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> returnPerImageLesionsWithDescription = new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>();
                if (_maxFramesNumBasedCorrect == 0)
                {
                    return perImageLesionsWithDescription;
                }

                Boolean calcSimilaritySign = false;
                EnumScanParts curScanPart = EnumScanParts.Null;
                // Similarity is scored when any organ's scan part has thresholds. curScanPart,
                // however, ends as the scan part of the last enumerated organ, and stays Null when
                // there are no organs.
                foreach (DetectedOrgan detectedOrgan in perImageLesionsWithDescription.Keys)
                {
                    if (_correctBasedSimilarityThresholdInfo.Keys.Contains(detectedOrgan.Scanpart))
                    {
                        calcSimilaritySign = true;
                    }
                    curScanPart = detectedOrgan.Scanpart;
                }

                returnPerImageLesionsWithDescription = AddNoObviousAbnormalityAsRequired(perImageLesionsWithDescription);

                DataBufferInfoProcess(perImage, returnPerImageLesionsWithDescription, calcSimilaritySign, enableLesionSeg,enableDescription);

                // For an unconfigured scan part, the frame is buffered but returned without
                // correction. Because the add step edited the input in place, any appended
                // no-abnormality entries are included.
                if (!_correctBasedSimilarityThresholdInfo.ContainsKey(curScanPart))
                {
                    return perImageLesionsWithDescription;
                }

                Single dissimilarThresh = _correctBasedSimilarityThresholdInfo[curScanPart].DissimilarThresh;
                Single similarThresh = _correctBasedSimilarityThresholdInfo[curScanPart].SimilarThresh;

                Int32 bufferInfoCount = _dataBufferInfos.Count();
                var currentFirstFrameInfo = _dataBufferInfos.Last();
                var currentFirstFrameOriginalResults = currentFirstFrameInfo.TaskResult;
                Single currentFirstFrameSimilarity = currentFirstFrameInfo.SimilarityWithPreFrame;
                // Near-identical frame. When the previous frame was produced with the same
                // segmentation and description switches, its results replace this frame's, both in
                // the output and in the buffer entry, before descriptions are corrected. With
                // fewer than two frames, the frame is returned with only the appended entries.
                if (currentFirstFrameSimilarity >= similarThresh)
                {
                    if (bufferInfoCount < 2)
                    {
                        return returnPerImageLesionsWithDescription;
                    }
                    Boolean preEnableSeg = _dataBufferInfos[bufferInfoCount - 2].EnableLesionSeg;
                    Boolean preEnableDesc = _dataBufferInfos[bufferInfoCount - 2].EnableDescription;

                    if (preEnableSeg == enableLesionSeg && preEnableDesc == enableDescription)
                    {
                        currentFirstFrameOriginalResults = _dataBufferInfos[bufferInfoCount - 2].TaskResult;
                        currentFirstFrameInfo.TaskResult = currentFirstFrameOriginalResults;
                        _dataBufferInfos[bufferInfoCount - 1] = currentFirstFrameInfo;
                    }
                    currentFirstFrameOriginalResults = FrameSimilarityBasedCorrectDescriptionProcess(perImage, currentFirstFrameOriginalResults);
                    returnPerImageLesionsWithDescription = RemoveNoObviousAbnormalityAsRequired(currentFirstFrameOriginalResults);
                }
                else if (currentFirstFrameSimilarity >= dissimilarThresh && currentFirstFrameSimilarity < similarThresh)
                {
                    // Middle band: labels are corrected over chains, with the dissimilar threshold
                    // used for the similar-frame run. Descriptions are then corrected and the
                    // added entries removed.
                    returnPerImageLesionsWithDescription = FrameSimilarityBasedCorrectProcess(dissimilarThresh);
                    returnPerImageLesionsWithDescription = FrameSimilarityBasedCorrectDescriptionProcess(perImage, returnPerImageLesionsWithDescription);
                    returnPerImageLesionsWithDescription = RemoveNoObviousAbnormalityAsRequired(returnPerImageLesionsWithDescription);
                }
                else
                {
                    // Below the dissimilar threshold, only description correction runs, on the
                    // frame's own results.
                    returnPerImageLesionsWithDescription = FrameSimilarityBasedCorrectDescriptionProcess(perImage, returnPerImageLesionsWithDescription);
                    returnPerImageLesionsWithDescription = RemoveNoObviousAbnormalityAsRequired(returnPerImageLesionsWithDescription);
                }
                return returnPerImageLesionsWithDescription;
            }
            catch (Exception e)
            {
                LogHelper.ErrorLog("FrameSimilarityBasedCorrectLesionsWithDescription.Error:", e.Message);
                return perImageLesionsWithDescription;
            }
        }

        #endregion private methods
    }
}
