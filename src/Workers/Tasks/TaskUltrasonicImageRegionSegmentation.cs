/*
 * Finds the ultrasonic image region in each frame of a batch and returns the rectangles as a
 * segmentation result. The input's scan part selects a crop method from a map given at
 * construction; frames flagged as cropped get their full extent instead. With one worker the
 * frames are handled in order on the caller's thread; with more, they are queued on a
 * ParallelCalCore pool that calls DoCropCalCore and reports errors through OnErrorOccur, which
 * Process polls for. SetCalCore replaces the pool and worker count, and Dispose releases the
 * current pool.
 */
using AI.Common;
using AI.Common.Log;
using AI.Common.Tools;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;

namespace AI.DiagSystem.Workers.Tasks
{
    public class TaskUltrasonicImageRegionSegmentation : ITask
    {
        /// <summary>
        /// Stays 1 unless SetCalCore changes it. The worker pool in _calCore is built in the
        /// constructor with this starting value, and built again by SetCalCore with the new one.
        /// </summary>
        private int _numThreads = 1;
        /// <summary>
        /// A concurrent copy of the construction map, read by pool threads in DoCropCalCore and by
        /// Process on the caller's thread.
        /// </summary>
        private ConcurrentDictionary<EnumScanParts, EnumCropMethodName> _cropMethodNames;
        /// <summary>
        /// Passed unchanged to every pool built here.
        /// </summary>
        private readonly int _parallelTimeOutMilliseconds = 500;
        private ParallelCalCore<CropCoreInputInfo, Rect> _calCore;
        /// <summary>
        /// The first error of the pool in the current Process call, thrown there again.
        /// </summary>
        private volatile Exception _calCoreError;

        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.UltrasonicImageRegionSegmentation;
            }
        }

        #region constructor

        /// <summary>
        /// Copies the map, so later changes to the caller's dictionary do not reach this task; a
        /// null map throws on Keys.
        /// </summary>
        public TaskUltrasonicImageRegionSegmentation(Dictionary<EnumScanParts, EnumCropMethodName> cropMethodNames)
        {
            ConcurrentDictionary<EnumScanParts, EnumCropMethodName> conCropMethodNames = new ConcurrentDictionary<EnumScanParts, EnumCropMethodName>();
            foreach (EnumScanParts eScanParts in cropMethodNames.Keys)
            {
                if (!conCropMethodNames.TryAdd(eScanParts, cropMethodNames[eScanParts]))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + eScanParts.ToString() + " is already in the dictionary of conCropMethodNames.");
                }
            }
            _cropMethodNames = conCropMethodNames;
            // The pool calls DoCropCalCore once for each queued input. Its errors go to
            // OnErrorOccur, which keeps them for Process.
            _calCore = new ParallelCalCore<CropCoreInputInfo, Rect>(_numThreads, DoCropCalCore, _parallelTimeOutMilliseconds);
            _calCore.NotifyError += OnErrorOccur;

        }

        #endregion constructor

        #region ITask

        public ITaskResult Process(ITaskInput taskInput)
        {
            // The check is for the exact type, so a subclass of the input type is rejected too.
            if (taskInput.GetType() != typeof(TaskInputCropUltrasonicImageRegion))
            {
                throw new Exception("The expected taskInput type of TaskCropUltrasonicImageRegion is:" + typeof(TaskInputCropUltrasonicImageRegion).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
            }
            TaskInputCropUltrasonicImageRegion taskCrop = (TaskInputCropUltrasonicImageRegion)taskInput;
            List<Rect> cropRects = new List<Rect>();
            // The pool is used only for more than one worker; with the default of 1, every call
            // runs inline.
            if (_numThreads > 1)
            {
                List<CropCoreInputInfo> inputs = new List<CropCoreInputInfo>();
                // BatchSize must not exceed Images.Count, or the list indexer throws. A disposed
                // input has BatchSize 0, so it yields an empty result rather than an error.
                for (int iImgIndex = 0; iImgIndex < taskCrop.BatchSize; iImgIndex++)
                {
                    inputs.Add(new CropCoreInputInfo(taskCrop.Images[iImgIndex], taskCrop.IsCropped, taskCrop.ScanPart));
                }
                // Cleared before the run so that an error from an earlier call does not end the
                // wait at once.
                _calCoreError = null;
                _calCore.Run(inputs);
                // Polls every 5 ms until the pool finishes or fails. GetResults is expected to
                // keep the same order as inputs.
                while (_calCore.Busing && _calCoreError == null)
                {
                    Thread.Sleep(5);
                }
                // Read once into a local, since the pool may write the volatile field again while
                // this runs.
                Exception error = _calCoreError;
                if (error != null)
                {
                    // The pool stays busy with the failed input, so it is built again before the
                    // error goes to the caller.
                    SetCalCore(_numThreads);
                    throw error;
                }
                // One rectangle per input, replacing the empty list made above.
                cropRects = _calCore.GetResults();
            }
            else
            {
                //如果使用单线程运行裁剪任务，则在和调用线程使用一个线程运行，这样的话不会终止一个任务的运行。
                for (int iImgIndex = 0; iImgIndex < taskCrop.BatchSize; iImgIndex++)
                {
                    RawImage img = taskCrop.Images[iImgIndex];
                    // Frames already cropped keep their whole size; for a 640 by 480 frame that is
                    // Rect(0, 0, 640, 480).
                    if (taskCrop.IsCropped)
                    {
                        cropRects.Add(new Rect(0, 0, img.Width, img.Height));
                    }
                    else
                    {
                        // Any crop method other than CvCoreDll leaves this all-zero rectangle as the
                        // result for the frame.
                        Rect region = new Rect(0, 0, 0, 0);
                        // A scan part missing from the map stops the whole batch, and the
                        // rectangles gathered so far are dropped.
                        if (!_cropMethodNames.TryGetValue(taskCrop.ScanPart, out EnumCropMethodName cropMethod))
                        {
                            throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + taskCrop.ScanPart.ToString() + " is not in the dictionary of _cropMethodNames");
                        }
                        switch (cropMethod)
                        {
                            case EnumCropMethodName.CvCoreDll:
                                UsImageRegionSegHelper.CropWithCvCore(img, ref region);
                                break;
                            default:
                                break;
                        }
                        cropRects.Add(region);
                    }
                }
            }
            // Succeed is always true here; failures reach the caller as exceptions instead.
            return new TaskResultUltrasonicImageRegionSegmentation(true, cropRects);
        }

        /// <summary>
        /// Releases only the pool; this task never disposes the input passed to Process.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("TaskUltrasonicImageRegionSegmentation.Dispose");
        }

        /// <summary>
        /// Builds a new task from a copy of the method map. The clone starts with one worker, since
        /// _numThreads is not carried over; call SetCalCore on it to match.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            Dictionary<EnumScanParts, EnumCropMethodName> cropMethodNames = new Dictionary<EnumScanParts, EnumCropMethodName>();
            foreach (EnumScanParts scanPart in _cropMethodNames.Keys)
            {
                if (!_cropMethodNames.TryGetValue(scanPart, out EnumCropMethodName cropMethodName))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + scanPart.ToString() + " is not in the dictionary of _cropMethodNames.");
                }
                cropMethodNames.Add(scanPart, cropMethodName);
            }

            return new TaskUltrasonicImageRegionSegmentation(cropMethodNames);
        }

        /// <summary>
        /// Raised only by SetCalCore.
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;

        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            throw new NotImplementedException();
        }

        public List<EnumInferenceNetworkNames> InferNetNames
        {
            get
            {
                // Returns a new empty list on each call: this task uses no inference network.
                return new List<EnumInferenceNetworkNames>();
            }
        }

        public void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Builds the worker pool again with calCPU workers. Logs through NotifyLog only when a
        /// handler is attached.
        /// </summary>
        public void SetCalCore(int calCPU)
        {
            // Set before the old pool goes, so the new pool and later Process calls use the new
            // count. Values of 1 or less make Process run inline, although a pool is still built.
            // Example: after SetCalCore(4), a batch of 8 frames is queued as 8 inputs on a
            // 4-worker pool.
            _numThreads = calCPU;
            // The old pool is disposed with its handler removed, so a late error from it cannot
            // land in _calCoreError during the next call.
            DoDispose();
            _calCore = new ParallelCalCore<CropCoreInputInfo, Rect>(_numThreads, DoCropCalCore, _parallelTimeOutMilliseconds);
            _calCore.NotifyError += OnErrorOccur;
            NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.LogInfo, new string[]
            {
                "Set number of thread:" + calCPU.ToString() + " at TaskUltrasonicImageRegionSegmentation."
            }));
        }

        #endregion ITask

        #region private functions

        private void DoDispose()
        {
            // Unhooks OnErrorOccur before disposing, so the pool no longer holds a reference back
            // to this task through the event.
            _calCore.NotifyError -= OnErrorOccur;
            _calCore.Dispose();
        }

        #endregion private functions

        /// <summary>
        /// Pool-side twin of the inline loop in Process; the two must stay in step. It runs on pool
        /// threads and only reads _cropMethodNames. A scan part missing from the map throws here
        /// and is passed to Process as described at the constructor.
        /// </summary>
        private Rect DoCropCalCore(CropCoreInputInfo input)
        {
            if (input.IsCropped)
            {
                return new Rect(0, 0, input.Image.Width, input.Image.Height);
            }
            // Stays all zero unless the method is CvCoreDll, matching the inline path.
            Rect region = new Rect(0, 0, 0, 0);
            if (!_cropMethodNames.TryGetValue(input.ScanPart, out EnumCropMethodName cropMethod))
            {
                throw new ArgumentOutOfRangeException("scanPart", "the scanPart of " + input.ScanPart.ToString() + " is not in the dictionary of _cropMethodNames");
            }
            switch (cropMethod)
            {
                case EnumCropMethodName.CvCoreDll:
                    UsImageRegionSegHelper.CropWithCvCore(input.Image, ref region);
                    break;
                default:
                    break;
            }
            return region;
        }

        private void OnErrorOccur(object sender, System.IO.ErrorEventArgs e)
        {
            // Kept for Process, which throws it on its own thread; throwing here would end the
            // pool's thread and the process.
            _calCoreError = e.GetException();
        }
    }
}
