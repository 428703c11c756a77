/*
 * Runs a chain of inference tasks over queued image batches on one background thread and reports
 * each batch through events. The constructor and SetTasks build the chain from a work name. That
 * chain is either a preset built in GetTaskListFromInferWorkName or a caller-supplied task list.
 * SetTasks also moves, loads or shares the networks the chain needs, through the _publicLoadedNets
 * map. Run queues an input and starts the thread; DoTasks takes inputs while the worker is
 * executing, may switch chains per input, feeds each task with earlier results and hands them to
 * TaskResultsCollation. ResetStatus and SetStatus gate that loop, and Dispose stops it and
 * releases tasks, inputs and networks.
 */
#region Using directives

using AI.Common;
using AI.Common.Log;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.Tasks;
using AI.DiagSystem.Workers.WorkerInputs;
using AI.DiagSystem.Workers.WorkerResults;

#endregion//using directives

namespace AI.DiagSystem.Workers
{
    /// <summary>
    /// Worker processes task stacks to invoke appropriate tasks on appropriate networks.
    /// </summary>
    public class Worker : IDisposable
    {
        #region privates

        #region Static

        #endregion

        #region Object private

        /// <summary>
        /// Handed to LoadNetwork whenever SetTasks reads a network from file, and passed on by
        /// Clone so the copy loads its models on the same core.
        /// </summary>
        private readonly InferenceCore _inferenceCore;
        /// <summary>
        /// Number of CPU for calculation.
        /// </summary>
        private readonly Int32 _calCPU; 

        /// <summary>
        /// Work name of the chain now in _tasks. DoTasks compares each input's work name with it to
        /// decide whether SetTasks must rebuild the chain. It is written on the task thread and
        /// read by Clone on the caller's thread, hence volatile.
        /// </summary>
        private volatile EnumInferWorkName _inferWorkName;

        /// <summary>
        /// Indicates whether the runing thread is exiting (so that no need to do the remain task in queue anymore).
        /// </summary>
        private volatile Boolean _disposing = false;
        /// <summary>
        /// The current chain in run order. DoTasks walks it front to back, so each task can use the
        /// results of the tasks before it. SetTasks replaces the whole list at its very end, after
        /// networks have been moved over.
        /// </summary>
        private List<ITask> _tasks = new List<ITask>();
        /// <summary>
        /// Network names of the current chain as GetInferNetNamesFromTaskList returns them, so a
        /// name used by two tasks appears twice.
        /// </summary>
        private List<EnumInferenceNetworkNames> _inferNetNames = new List<EnumInferenceNetworkNames>();
        /// <summary>
        /// Worker status for user to check.
        /// </summary>
        private readonly ExecutingStatus _workerStatus = new ExecutingStatus();
        /// <summary>
        /// Inputs waiting for the task thread: Run adds, DoTasks removes one per pass, and
        /// DoDispose drains and disposes whatever is left.
        /// </summary>
        private ConcurrentQueue<IWorkerInput> _inputs = new ConcurrentQueue<IWorkerInput>();
        /// <summary>
        /// Thread runs tasks.
        /// </summary>
        private Thread _taskRunThread;
        /// <summary>
        /// Used in the thread name; clones get whatever name the caller passes to Clone.
        /// </summary>
        private readonly String _workerName = String.Empty;
        /// <summary>
        /// Default folder for network files under the application base directory. The constructors
        /// replace it only with a non-empty path that exists, so a wrong path falls back to this
        /// one.
        /// </summary>
        private readonly String _netsDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Networks");
        /// <summary>
        /// Tick count at the end of the last successful batch, set at construction so IdleTime
        /// first counts from creation. Environment.TickCount is a signed 32-bit millisecond counter
        /// that wraps, and the plain subtraction in IdleTime still gives the right gap across one
        /// wrap.
        /// </summary>
        private volatile Int32 _lastInferEndTime = Environment.TickCount;
        /// <summary>
        /// Milliseconds from the first task to the end of collation for the last successful batch;
        /// zero until one finishes, and failed batches leave it unchanged.
        /// </summary>
        private volatile Int32 _lastInferTimeSpan = 0;
        /// <summary>
        /// User defined infer works.
        /// </summary>
        private readonly Dictionary<EnumInferWorkName, List<ITask>> _userDefineInferWorks = new Dictionary<EnumInferWorkName, List<ITask>>();

        /// <summary>
        /// Networks shared under their names. SetTasks adds each network it reads from file, and
        /// UpdatePublicLoadedNets adds deep clones or removes entries. SetTasks does not dispose a
        /// name found here when tasks drop it; DoDispose disposes every entry.
        /// </summary>
        private ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> _publicLoadedNets = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();

        /// <summary>
        /// Used to stop the processing loop when the worker set to non-execute status.
        /// </summary>
        private readonly ManualResetEvent _waitWorkerAwakeEvent = new ManualResetEvent(true);

        #endregion//Object private
        #region Static private
        #endregion //Static private
        #endregion//privates

        #region events
        /// <summary>
        /// Raised on the task thread once for every dequeued input, for success and failure alike.
        /// On failure the result is null unless the input is exactly a WorkerInputBatchImages.
        /// </summary>
        public event EventHandler<InferFinishEventArgs> NotifyInferFinish;
        /// <summary>
        /// Raised after NotifyInferFinish when a batch throws, carrying the exception.
        /// </summary>
        public event EventHandler<ErrorEventArgs> NotifyError;
        /// <summary>
        /// Relays each task's log messages through OnLogWrite, with this worker as the sender.
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;
        /// <summary>
        /// Raised by SetTasks with a null network when a new chain drops a name, and with the
        /// instance when a network is read from file. UpdatePublicLoadedNets takes the same name
        /// and network pair.
        /// </summary>
        public event EventHandler<InferNetUpdateEventArgs> NotifyInferNetUpdated; 
        #endregion //events

        #region properties

        #region Static
        #endregion//Static

        #region Object properties
        /// <summary>
        /// Indicates whether worker has task to run.
        /// </summary>
        public Boolean Runing
        {
            get
            {
                // Reads the shared status object that ResetStatus and SetStatus change and that
                // DoTasks checks before each dequeue.
                return _workerStatus.Executing;
            }
        }

        /// <summary>
        /// True while inputs wait in the queue. An input being processed has already left it, so
        /// this can be false in the middle of a batch.
        /// </summary>
        public Boolean HasValue => _inputs.Count > 0;

        /// <summary>
        /// Milliseconds since the last successful batch ended, or since construction if none has
        /// ended yet.
        /// </summary>
        public Int32 IdleTime => Environment.TickCount - _lastInferEndTime;

        public Int32 LastInferTime => _lastInferTimeSpan;

        /// <summary>
        /// Returns the field itself, not a copy. SetTasks assigns a new list on a chain switch, so
        /// a list a caller holds no longer follows the worker afterwards.
        /// </summary>
        public List<EnumInferenceNetworkNames> InferNetNames => _inferNetNames;

        public String Name => _workerName;
        #endregion//Object properties

        #endregion//properties
        #region methods

        #region Static methods
        #endregion//Static methods

        #region Object methods
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inferWorkName">InferWorkName the worker is assigned.</param>
        /// <param name="inferenceCore">Device type the nets should be runed on.</param>
        /// <param name="netsDirectory">Net file directory.</param>
        /// <param name="calCPU">Number of cpu for calculation.</param>
        /// <param name="workerName">Name for this worker.</param>
        /// <param name="userDefineInferWorks">Userdefine worker tasks.</param>
        public Worker(EnumInferWorkName inferWorkName, InferenceCore inferenceCore, String netsDirectory, Int32 calCPU, String workerName, Dictionary<EnumInferWorkName, List<ITask>> userDefineInferWorks = null)
        {
            // On Windows, a version below 6.2 throws before any field is set; on other platforms
            // the version is not checked.
            var osVersion = Environment.OSVersion.Version;
            var windows8Version = new Version("6.2");//Windows 8 or Windows Server 2012
            if(osVersion.CompareTo(windows8Version) < 0 && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new Exception("Unexpected osversion(Only windows 10 and above is supported by now).");
            }
            // Each user-defined chain is checked before it is stored. Its key must be one of the
            // three UserDefine names and its list must not be empty, or
            // ArgumentOutOfRangeException is thrown.
            if(userDefineInferWorks != null)
            {
                foreach(var inferWork in userDefineInferWorks.Keys)
                {
                    if(inferWork != EnumInferWorkName.UserDefine1
                        && inferWork != EnumInferWorkName.UserDefine2
                        && inferWork != EnumInferWorkName.UserDefine3)
                    {
                        throw new ArgumentOutOfRangeException("userDefineInferWorks", "Unexpected infer work name:" + inferWork.ToString() + " for a user define infer work.");
                    }
                    if(userDefineInferWorks[inferWork].Count <= 0)
                    {
                        throw new ArgumentOutOfRangeException("userDefineInferWorks", "Unexpected empty task list for user define infer work:" + inferWork.ToString());
                    }
                }
                // The caller's dictionary and its lists are kept as they are.
                // GetTaskListFromInferWorkName later returns those same lists, and DoDispose
                // disposes their tasks.
                this._userDefineInferWorks = userDefineInferWorks;
            }
            this._inferenceCore = inferenceCore;
            this._calCPU = calCPU;
            _workerName = workerName;
            // A null path also fails Directory.Exists and so keeps the default folder.
            if(netsDirectory != String.Empty && Directory.Exists(netsDirectory))
            {
                this._netsDirectory = netsDirectory;
            }
            // Default or an unknown work name throws here, so a constructed worker always has a
            // chain. SetTasks then loads the models that the new tasks lack.
            var tasks = GetTaskListFromInferWorkName(inferWorkName);
            SetTasks(tasks);
            // Recorded only after SetTasks returns, so the name always matches a chain that was
            // fully set up.
            _inferWorkName = inferWorkName;
        }

        /// <summary>
        /// Used by Clone. It takes a ready-made chain instead of building one by name. It keeps the
        /// user-defined chains it is given without the checks of the public constructor.
        /// </summary>
        private Worker(List<ITask> tasks, EnumInferWorkName inferWorkName, InferenceCore inferenceCore, String netsDirectory, Int32 calCPU, String workerName, Dictionary<EnumInferWorkName, List<ITask>> userDefineInferWorks = null)
        {
            var osVersion = Environment.OSVersion.Version;
            var windows8Version = new Version("6.2");//Windows 8 or Windows Server 2012
            if (osVersion.CompareTo(windows8Version) < 0 && RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                throw new Exception("Unexpected osversion(Only windows 10 and above is supported by now).");
            }
            this._inferenceCore = inferenceCore;
            this._calCPU = calCPU;
            _workerName = workerName;
            if (netsDirectory != String.Empty && Directory.Exists(netsDirectory))
            {
                this._netsDirectory = netsDirectory;
            }
            SetTasks(tasks);
            _inferWorkName = inferWorkName;
            _userDefineInferWorks = userDefineInferWorks;
        }

        /// <summary>
        /// Clone worker instance so that this instance can be runed on another device. After clonned, use SetStatus to enable running.
        /// </summary>
        /// <param name="cloneMethod"></param>
        /// <returns></returns>
        public Worker Clone(EnumCloneMethod cloneMethod, String workerName)
        {
            // Each task is cloned with the caller's method. Whether networks and models end up
            // shared or copied therefore depends on each task's Clone.
            List<ITask> clonnedTasks = new List<ITask>();

            foreach(var task in _tasks)
            {
                clonnedTasks.Add(task.Clone(cloneMethod));
            }

            // User-defined chains are cloned the same way, so the copy can switch to them without
            // touching this worker's task objects.
            Dictionary<EnumInferWorkName, List<ITask>> userDefineInferWorks = new Dictionary<EnumInferWorkName, List<ITask>>();
            foreach (var key in _userDefineInferWorks.Keys)
            {
                List<ITask> value = new List<ITask>();
                foreach (var item in _userDefineInferWorks[key])
                {
                    value.Add(item.Clone(cloneMethod));
                }
                userDefineInferWorks.Add(key, value);
            }

            // The copy starts with its own empty shared map and no thread. Its private constructor
            // runs SetTasks, which reads from _netsDirectory any model that is still missing and
            // adds it to the copy's map.
            return new Worker(clonnedTasks, _inferWorkName, _inferenceCore, _netsDirectory, _calCPU, workerName, userDefineInferWorks);
        }

        public void Dispose()
        {
            // DoDispose sets _disposing and wakes the loop rather than joining the thread, so
            // DoTasks ends on its own after its current step.
            DoDispose();
            LogHelper.InfoLog(nameof(Worker) + "." + nameof(Dispose));
        }

        /// <summary>
        /// Combine worker inputs and the worker process chain. 
        /// The processing becomes async, upon getting the results, NotifyInferFinish is invoked.
        /// </summary>
        /// <param name="input"></param>
        public void Run(IWorkerInput input)
        {
            // The input is queued before the thread check, so a thread started just below finds
            // it.
            _inputs.Enqueue(input);
            // The loop in DoTasks ends only after _disposing is set, so once a thread runs, later
            // calls only queue and reuse it.
            if (_taskRunThread == null || !_taskRunThread.IsAlive)
            {
                // A background thread does not keep the process alive at exit, and the name
                // carries the worker name for diagnostics.
                _taskRunThread = new Thread(() => { DoTasks(); }) { IsBackground = true, Name = @"AI_TaskRun_" + _workerName };// Invoke the process chain on another thread, since the Process call is sync by now.
                _taskRunThread.Start();
            }
        }

        /// <summary>
        /// Marks the worker as free (not executing). The wake event is reset, so the loop blocks
        /// in WaitOne instead of polling.
        /// </summary>
        public void SetStatus()
        {
            // ResetStatus must come before inputs can be processed; DoTasks skips the queue while
            // Executing is false.
            _workerStatus.Set();
            // A batch already inside DoTasks finishes. Only the next pass of the loop finds the
            // worker not executing and blocks on the reset event.
            _waitWorkerAwakeEvent.Reset();
        }

        /// <summary>
        /// Marks the worker as executing and sets the wake event, so the loop takes the queue,
        /// with a 1 ms sleep between passes, until SetStatus.
        /// </summary>
        public void ResetStatus()
        {
            _workerStatus.Reset();
            // Setting the event releases a loop already blocked in WaitOne, so queued inputs are
            // taken without waiting for another Run.
            _waitWorkerAwakeEvent.Set();
        }

        /// <summary>
        /// Get inference net names from infer work name.
        /// </summary>
        /// <param name="inferWorkName"></param>
        /// <returns></returns>
        public List<EnumInferenceNetworkNames> GetInferNetNamesFromInferWorkName(EnumInferWorkName inferWorkName)
        {
            // Default is rejected with ArgumentNullException, not an out-of-range error. The
            // default branch below does the same.
            if(inferWorkName == EnumInferWorkName.Default)
            {
                throw new ArgumentNullException("inferWorkName", @"Unexpected infer work name:" + inferWorkName.ToString() + @".");
            }
            // User-defined works have no fixed list of networks, so their names come from their
            // task lists through the same filter SetTasks uses.
            if(inferWorkName == EnumInferWorkName.UserDefine1
               || inferWorkName == EnumInferWorkName.UserDefine2
               || inferWorkName == EnumInferWorkName.UserDefine3)
            {
                if(_userDefineInferWorks == null)
                {
                    throw new ArgumentNullException("_userDefineInferWorks", "Getting task list from infer work name while _userDefineInferWorks is empty.");
                }
                // _userDefineInferWorks starts as an empty dictionary, so for an unregistered
                // UserDefine name this missing-key check is the one that throws.
                if(!_userDefineInferWorks.ContainsKey(inferWorkName))
                {
                    throw new ArgumentOutOfRangeException("inferWorkName", "Failed to find inferWorkName:" + inferWorkName.ToString() + " in _userDefineInferWorks");
                }
                var tasks = _userDefineInferWorks[inferWorkName];
                return GetInferNetNamesFromTaskList(tasks);
            }

            // Each preset work name switches on a set of organ flags, and the flags alone decide
            // which network names are added below.
            bool enableGallbladder = false;
            bool enableLiverLesion = false;
            bool enableBreast = false;
            bool enableCarotidArteryPlaqueSeg = false;
            bool enableThyroid = false;
            bool enableOrgan = false;
            switch(inferWorkName)
            {
                case EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO:
                    {
                        enableBreast = true;
                        enableLiverLesion = true;
                        enableThyroid = true;
                        break;
                    }
                case EnumInferWorkName.BreastYOLO_LiverYOLO:
                    {
                        enableLiverLesion = true;
                        enableBreast = true;
                        break;
                    }
                case EnumInferWorkName.BreastYOLO:
                    {
                        enableBreast = true;
                        break;
                    }
                case EnumInferWorkName.CarotidArteryPlaque:
                    {
                        enableCarotidArteryPlaqueSeg = true;
                        break;
                    }
                case EnumInferWorkName.ThyroidYOLO:
                    {
                        enableThyroid = true;
                        break;
                    }
                case EnumInferWorkName.OrganIdentification:
                    {
                        enableOrgan = true;
                        break;
                    }
                default:
                    throw new ArgumentNullException("inferWorkName", @"Unexpected infer work name:" + inferWorkName.ToString() + @".");
            }

            // Names are added in a fixed order: scan-part classifier, organ detectors, lesion
            // detectors, then contour segmenters. For example, ThyroidYOLO gives four names: the
            // classifier, the thyroid and carotid organ detector, the thyroid lesion detector and
            // the thyroid contour segmenter.
            List<EnumInferenceNetworkNames> inferNetNames = new List<EnumInferenceNetworkNames>();
            // The carotid plaque work has no scan-part classifier. GetTaskListFromInferWorkName
            // likewise gives that classifier an empty map for this work.
            if(!enableCarotidArteryPlaqueSeg)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck);
            }
            if(enableLiverLesion || enableGallbladder || enableOrgan)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXOrganDetectorAbdomen);
            }
            if(enableThyroid || enableOrgan || enableCarotidArteryPlaqueSeg)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXOrganDetectorThyroidCarotidArtery);
            }
            if (enableBreast)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionDetectBreastBIRads);
            }
            if (enableLiverLesion)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionDetectLiverYolo);
            }
            if (enableGallbladder)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionDetectCholecyst);
            }
            if (enableCarotidArteryPlaqueSeg)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXCarotidPlaqueSeg);
            }
            if (enableThyroid)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionDetectThyroidYolo);
            }
            if (enableLiverLesion)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionContourSegLiver);
            }
            if (enableThyroid)
            {
                inferNetNames.Add(EnumInferenceNetworkNames.InferNetONNXLesionContourSegThyroid);
            }
            return inferNetNames;
        }

        public void UpdatePublicLoadedNets(EnumInferenceNetworkNames netName, IInferenceNetwork net)
        {
            // A null network removes the name and disposes the stored instance; an unknown name
            // changes nothing.
            if(net == null)
            {
                _publicLoadedNets.TryRemove(netName, out var publicLoadedNet);
                publicLoadedNet?.Dispose();
            }
            else
            {
                // An existing entry stays in place, and no clone is made for it.
                if (!_publicLoadedNets.ContainsKey(netName))
                {
                    // The stored instance is the clone, not the one passed in. A later null update
                    // or DoDispose disposes that clone.
                    _publicLoadedNets.TryAdd(netName, net.Clone(EnumCloneMethod.DeepCloneIncludeModel));
                }
            }
        }

        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            // Returns the network from the first task in chain order that lists the name, or null
            // when no task lists it.
            foreach(var task in _tasks)
            {
                if(task.InferNetNames.Contains(netName))
                {
                    return task.GetInferNetFromName(netName);
                }
            }
            return null;
        }

        private void SetTasks(List<ITask> tasks)
        {
            // Only names from the filtered task types take part in this reuse step. Networks of
            // region segmentation, lesion description and the similarity task are not moved or
            // disposed here.
            var oldInferNetNames = GetInferNetNamesFromTaskList(this._tasks);
            var inferNetNames = GetInferNetNamesFromTaskList(tasks);
            //clear unused nets
            foreach(var netName in oldInferNetNames)
            {
                // A name the new chain does not use: its instances in the old tasks are disposed
                // unless the name is shared. Listeners are then told with a null network.
                if(!inferNetNames.Contains(netName))
                {
                    var nets = GetInferNet(this._tasks, netName);
                    foreach(var net in nets)
                    {
                        if(!_publicLoadedNets.ContainsKey(netName))
                        {
                            net?.Dispose();
                        }
                    }

                    NotifyInferNetUpdated?.Invoke(this, new InferNetUpdateEventArgs(netName, null));
                }
                else
                {
                    //add or remove nets
                    var oldNets = GetInferNet(this._tasks, netName);
                    // A name both chains use: the old instances are handed to the new tasks in
                    // order, and the list is trimmed or grown to the count the new chain needs.
                    // For example, with two old users and three new users, one deep clone of
                    // old[0] is added, and the new tasks get old[0], old[1] and that clone.
                    var newNets = GetInferNet(tasks, netName);
                    var oldNetsCount = oldNets.Count;
                    var newNetsCount = newNets.Count;
                    // remove excessive nets
                    if (oldNetsCount > newNetsCount)
                    {
                        // Instances beyond what the new list needs are disposed, except the one
                        // held in the shared map, which other workers or tasks may still use.
                        for(var index = newNetsCount; index < oldNetsCount; index++)
                        {
                            if (!_publicLoadedNets.Values.Contains(oldNets[index]))
                            {
                                oldNets[index]?.Dispose();
                            }
                        }
                    }
                    else
                    {
                        //add new nets
                        for (var index = oldNetsCount; index < newNetsCount; index++)
                        {
                            // Extra users get a deep clone of the first old instance with its
                            // model, so no file read is needed for them.
                            var net = oldNets[0].Clone(EnumCloneMethod.DeepCloneIncludeModel);
                            oldNets.Add(net);
                        }
                    }

                    // inferNetIndex walks oldNets in step with the new tasks that list the name,
                    // one instance per such task.
                    var inferNetIndex = 0;
                    foreach (var task in tasks)
                    {
                        if(task.InferNetNames.Contains(netName))
                        {
                            if(oldNets.Count <= inferNetIndex)
                            {
                                throw new ArgumentOutOfRangeException("nets", "Not enough nets to use in SetInferNet.");
                            }
                            // The flag depends only on whether the name is in the shared map, not
                            // on whether this particular instance is the shared one.
                            var needDisposeInferNet = true;
                            if (_publicLoadedNets.ContainsKey(netName))
                            {
                                needDisposeInferNet = false;
                            }
                            task.SetInferNetAccordingToName(netName, needDisposeInferNet, oldNets[inferNetIndex]);
                            inferNetIndex++;
                        }
                    }
                }
            }

            // The old chain is unhooked first, so a task dropped from the chain no longer reports
            // through this worker. Every task of the new chain is then hooked once.
            foreach (var task in this._tasks)
            {
                task.NotifyLog -= OnLogWrite;
            }

            foreach(var task in tasks)
            {
                //log write proxy
                task.NotifyLog += OnLogWrite;
                // Only these four task types receive _calCPU.
                if(task.TaskType == EnumTaskType.UltrasonicImageRegionSegmentation
                    || task.TaskType == EnumTaskType.LesionContourSegmentation
                    || task.TaskType == EnumTaskType.FrameSimilarityBasedCorrect
                    || task.TaskType == EnumTaskType.LesionDescription)
                {
                    task.SetCalCore(_calCPU);
                }
                // load not loaded new network if nessesary
                if (task.TaskType == EnumTaskType.ScanPartClassification
                    || task.TaskType == EnumTaskType.OrganDetection
                    || task.TaskType == EnumTaskType.LesionDetection
                    || task.TaskType == EnumTaskType.LesionContourSegmentation
                    || task.TaskType == EnumTaskType.LesionDescription)
                {
                    foreach(var netName in task.InferNetNames)
                    {
                        var net = task.GetInferNetFromName(netName);
                        if (!net.ModelLoaded)
                        {
                            // The shared instance replaces the task's unloaded one. The inner
                            // check repeats this one, so needDisposeInferNet is always false in
                            // this branch.
                            if (_publicLoadedNets.ContainsKey(netName))
                            {
                                _publicLoadedNets.TryGetValue(netName, out net);
                                var needDisposeInferNet = true;
                                if (_publicLoadedNets.ContainsKey(netName))
                                {
                                    needDisposeInferNet = false;
                                }
                                task.SetInferNetAccordingToName(netName, needDisposeInferNet, net);
                            }
                            else
                            {
                                // The file is found by the network's own name and hash code. The
                                // model is loaded with the worker's inference core and the CPU
                                // device type, whatever the core is.
                                var netData = InferenceNetworkUtils.ReadNetworkDataFromFile(_netsDirectory, net.NetworkName, net.HashCode);
                                net.LoadNetwork(_inferenceCore, EnumDeviceType.CPU, netData);

                                // From here on the instance counts as shared. SetTasks will not
                                // dispose it when tasks drop the name, and DoDispose will.
                                _publicLoadedNets.TryAdd(netName, net);
                                NotifyInferNetUpdated?.Invoke(this, new InferNetUpdateEventArgs(netName, net));
                            }
                        }
                    }
                }
            }
            // The new chain and its names are stored only after every network has been placed and
            // loaded.
            this._tasks = tasks;
            this._inferNetNames = inferNetNames;
        }

        /// <summary>
        /// Get infer networks from tasks.
        /// </summary>
        /// <param name="tasks"></param>
        /// <param name="netName"></param>
        /// <returns>List of found net names.</returns>
        private List<IInferenceNetwork> GetInferNet(List<ITask> tasks, EnumInferenceNetworkNames netName)
        {
            // One entry per task that lists the name, in chain order, so entry positions match the
            // order in which SetTasks hands instances to tasks.
            List<IInferenceNetwork> nets = new List<IInferenceNetwork>();
            foreach(var task in tasks)
            {
                if(task.InferNetNames.Contains(netName))
                {
                    nets.Add(task.GetInferNetFromName(netName));
                }
            }
            return nets;
        }

        private void DoDispose()
        {
            // Setting _disposing first makes DoTasks stop between tasks and then leave its loop.
            // The event is set afterwards so that a loop blocked in WaitOne wakes up and sees the
            // flag.
            _disposing = true;
            _workerStatus.Wait();
            _waitWorkerAwakeEvent.Set();

            // Tasks are unhooked from logging before they are disposed, and the list is emptied so
            // any later pass over _tasks finds nothing.
            if(_tasks != null)
            {
                foreach(var task in _tasks)
                {
                    task.NotifyLog -= OnLogWrite;
                    task?.Dispose();
                }
                _tasks.Clear();
            }

            // Queued inputs that never ran are disposed here, like processed ones in DoTasks.
            while(_inputs.Count > 0)
            {
                _inputs.TryDequeue(out var input);
                input?.Dispose();
            }
            if(_publicLoadedNets.Count > 0)
            {
                // Each shared network is disposed here once; the map keeps its entries.
                foreach (var key in _publicLoadedNets.Keys)
                {
                    _publicLoadedNets[key]?.Dispose();
                }
            }

            // If the current chain was a user-defined list, that same list object was emptied by
            // _tasks.Clear above. Its tasks are therefore disposed only once, in the _tasks loop.
            if(_userDefineInferWorks.Count > 0)
            {
                foreach(var inferWork in _userDefineInferWorks.Keys)
                {
                    foreach(var task in _userDefineInferWorks[inferWork])
                    {
                        task?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Collation all task results to build diagnostic results per image.
        /// </summary>
        /// <param name="diagId"></param>
        /// <param name="inferId"></param>
        /// <param name="batchSize"></param>
        /// <param name="taskResults"></param>
        /// <param name="imagesInfos"></param>
        /// <returns></returns>
        private IWorkerResult TaskResultsCollation(String diagId, String inferId, Int32 batchSize, List<ITaskResult> taskResults, Dictionary<Int32, Dictionary<String, Int32>> imagesInfos)
        {
            // Only one result is used, picked by a fixed priority: FrameSimilarityBasedCorrect,
            // then LesionDescription, LesionDetection, OrganDetection, ScanPartClassification.
            // LesionContourSegmentation is never picked directly, and the keys are image indexes
            // counted from 0.
            Dictionary<Int32, AIDiagResultPerImg> results = new Dictionary<int, AIDiagResultPerImg>();

            var frameSimilarityCorrectIndex = taskResults.FindIndex(t =>
            {
                return t.TaskType == EnumTaskType.FrameSimilarityBasedCorrect;
            });
            // Every preset chain ends with the similarity task, so after a complete run of a
            // preset this branch is the one taken.
            if(frameSimilarityCorrectIndex != -1)
            {
                // The cast relies on that task type producing a
                // TaskResultFrameSimilarityBasedCorrect; any other result class throws
                // InvalidCastException and fails the batch in DoTasks.
                var realTaskResultFrameSimilarityBasedCorrect = (TaskResultFrameSimilarityBasedCorrect)taskResults[frameSimilarityCorrectIndex];
                List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> detectedLesionPerImages = realTaskResultFrameSimilarityBasedCorrect.TaskResultWithDescription;
                for (var index = 0; index < detectedLesionPerImages.Count; index++)
                {
                    var aiDiagResultPerImg = new AIDiagResultPerImg(detectedLesionPerImages[index]);
                    results.Add(index, aiDiagResultPerImg);
                }
            }
            else
            {
                //since this task can be stacked on task LesionDetection, OrganDetection, or ScanPartClassification.
                var lesionDescriptionIndex = taskResults.FindIndex(t =>
                {
                    return t.TaskType == EnumTaskType.LesionDescription;
                });
                if (lesionDescriptionIndex != -1)
                {
                    var realTaskResultLesionDescription = (TaskResultLesionDescription)taskResults[lesionDescriptionIndex];
                    List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> detectedLesionPerImages = realTaskResultLesionDescription.TaskResult;
                    for (var index = 0; index < detectedLesionPerImages.Count; index++)
                    {
                        var aiDiagResultPerImg = new AIDiagResultPerImg(detectedLesionPerImages[index]);
                        results.Add(index, aiDiagResultPerImg);
                    }
                }
                else
                {
                    var lesionDetectionIndex = taskResults.FindIndex(t =>
                    {
                        return t.TaskType == EnumTaskType.LesionDetection;
                    });
                    if (lesionDetectionIndex != -1)
                    {
                        var realTaskResultLesionDetection = (TaskResultLesionDetection)taskResults[lesionDetectionIndex];
                        List<Dictionary<DetectedOrgan, List<DetectedLesion>>> detectedLesionPerImages = realTaskResultLesionDetection.TaskResult;
                        for (var index = 0; index < detectedLesionPerImages.Count; index++)
                        {
                            var aiDiagResultPerImg = new AIDiagResultPerImg(detectedLesionPerImages[index]);
                            results.Add(index, aiDiagResultPerImg);
                        }
                    }
                    else
                    {
                        var organDetectionIndex = taskResults.FindIndex(t =>
                        {
                            return t.TaskType == EnumTaskType.OrganDetection;
                        });
                        if (organDetectionIndex != -1)
                        {
                            var realTaskResultOrganDetection = (TaskResultOrganDetection)taskResults[organDetectionIndex];
                            List<List<DetectedOrgan>> detectedOrganPerImages = realTaskResultOrganDetection.TaskResult;
                            for (var index = 0; index < detectedOrganPerImages.Count; index++)
                            {
                                var aiDiagResultPerImg = new AIDiagResultPerImg(detectedOrganPerImages[index]);
                                results.Add(index, aiDiagResultPerImg);
                            }
                        }
                        else
                        {
                            var scanPartClassificationIndex = taskResults.FindIndex(t =>
                            {
                                return t.TaskType == EnumTaskType.ScanPartClassification;
                            });
                            if (scanPartClassificationIndex != -1)
                            {
                                var realTaskResultScanPartClassification = (TaskResultScanPartClassification)taskResults[scanPartClassificationIndex];
                                List<DetectedScanPart> detectedScanPartPerImages = realTaskResultScanPartClassification.TaskResult;
                                for (var index = 0; index < detectedScanPartPerImages.Count; index++)
                                {
                                    var aiDiagResultPerImg = new AIDiagResultPerImg(detectedScanPartPerImages[index]);
                                    results.Add(index, aiDiagResultPerImg);
                                }
                            }
                            else
                            {
                                // With none of these results, for example a user-defined chain of
                                // region segmentation only, batchSize empty results are returned,
                                // so callers still get one entry per image.
                                for (var index = 0; index < batchSize; index++)
                                {
                                    results.Add(index, new AIDiagResultPerImg());
                                }
                            }
                        }
                    }
                }
            }
            // The first argument marks success; the catch in DoTasks builds the same type with
            // false.
            return new WorkerResultBatchImages(true, diagId, inferId, results, imagesInfos);
        }

        private void OnLogWrite(Object sender, LogEventArgs e)
        {
            // A new args object is built, so listeners see this worker as the sender, not the task
            // that logged.
            NotifyLog?.Invoke(this, new LogEventArgs(e.LogType, e.Msg));
        }
        #endregion//Object methods

        #region Static methods

        #endregion//Static methods

        #region Async private

        private void DoTasks()
        {
            // _disposing is volatile, so a Dispose call from another thread is seen on the next
            // pass.
            while(!_disposing)
            {
                // When the queue is empty, or the worker is not executing, the loop blocks on the
                // wake event. The event is set only in ResetStatus or on dispose, so a free worker
                // sleeps until one of those.
                if(_inputs.Count > 0 && _workerStatus.Executing)
                {
                    // Only this thread dequeues, so after the count check TryDequeue gets an item
                    // unless dispose has cleared the queue in the meantime; the loop then goes on.
                    if (!_inputs.TryDequeue(out var input))
                    {
                        // continue skips the 1 ms sleep at the bottom and checks the loop
                        // condition again.
                        continue;
                    }
                    // Read before the try so the catch can report the batch by its ids and size.
                    var diagId = input.DiagId;
                    var inferId = input.InferId;
                    var batchSize = input.BatchSize;
                    Dictionary<String, Int32> taskInferTimes = new Dictionary<String, Int32>();
                    LogHelper.InfoLog(nameof(Worker) + "." + nameof(DoTasks) + ":", "DiagId:" + diagId, "InferId:" + inferId);
                    var inferWorkName = input.InferWorkName;

                    try
                    {
                        // An input can switch the chain to another work. Default keeps the
                        // current one. A failed switch fails the batch like any task does.
                        if (inferWorkName != EnumInferWorkName.Default && inferWorkName != _inferWorkName)
                        {
                            // The switch runs on the task thread between batches, so no batch sees
                            // a half-swapped chain.
                            var tasks = GetTaskListFromInferWorkName(input.InferWorkName);
                            SetTasks(tasks);
                            _inferWorkName = inferWorkName;
                        }
                        var taskResults = new List<ITaskResult>();
                        List<RawImage> images = new List<RawImage>();
                        Dictionary<Int32, Dictionary<String, Int32>> imagesInfos = new Dictionary<int, Dictionary<string, int>>();
                        // Defaults for inputs of other types: no images, not cropped, segmentation
                        // and description off, and scan part NotSpecified.
                        Boolean isCropped = false;
                        Boolean enableLesionSeg = false;
                        Boolean enableDescription = false;
                        EnumScanParts scanPart = EnumScanParts.NotSpecified;
                        // This is an exact type test, so a subclass of WorkerInputBatchImages
                        // takes the default path with no images.
                        if (input.GetType() == typeof(WorkerInputBatchImages))
                        {
                            var batchImagesInput = (WorkerInputBatchImages)input;
                            images = batchImagesInput.Inputs;
                            // Width and Height of each image are stored under its index, matching
                            // the per-image result keys.
                            for (var index = 0; index < images.Count; index++)
                            {
                                var info = new Dictionary<String, Int32>();
                                info.Add(@"Width", images[index].Width);
                                info.Add(@"Height", images[index].Height);
                                imagesInfos[index] = info;
                            }
                            isCropped = batchImagesInput.IsCropped;
                            enableLesionSeg = batchImagesInput.EnableLesionSeg;
                            enableDescription = batchImagesInput.EnableDescription;
                            scanPart = batchImagesInput.ScanPart;
                        }

                        // The timing covers the tasks and collation but not the chain switch
                        // above.
                        var beginProcessTime = Environment.TickCount;
                        foreach (var task in _tasks)
                        {
                            // Checked before each task. A dispose stops the batch early, but the
                            // partial results are still collated and reported as a success.
                            if (_disposing)
                            {
                                break;
                            }
                            ITaskInput taskInput = null;
                            // Each task's input is built from the images and from earlier results
                            // found by task type. If a required earlier result is missing, the
                            // batch throws and goes to the catch.
                            switch (task.TaskType)
                            {
                                case EnumTaskType.UltrasonicImageRegionSegmentation:
                                    {
                                        taskInput = new TaskInputCropUltrasonicImageRegion(images, isCropped, scanPart);
                                        break;
                                    }
                                case EnumTaskType.ScanPartClassification:
                                    {
                                        // FindIndex returns the first match, so if a chain held
                                        // two tasks of one type, only the first one's output would
                                        // feed later tasks.
                                        var index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.UltrasonicImageRegionSegmentation;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task ScanPartClassification should be stacked after task UltrasonicImageRegionSegmentation.");
                                        }
                                        var taskResultUltrasonicImageRegionSegmentation = (TaskResultUltrasonicImageRegionSegmentation)taskResults[index];
                                        List<DetectedUltrasonicRegion> detectedUltrasonicRegions = taskResultUltrasonicImageRegionSegmentation.TaskResult;
                                        // Crop boxes follow the order of the segmentation result,
                                        // one box per region it reports.
                                        List<Rect> imageCroppedSize = new List<Rect>();
                                        foreach (var detectedUltrasonicRegion in detectedUltrasonicRegions)
                                        {
                                            imageCroppedSize.Add(detectedUltrasonicRegion.BoundingBox);
                                        }

                                        taskInput = new TaskInputScanPartClassifier(images, imageCroppedSize, scanPart);
                                        break;
                                    }
                                case EnumTaskType.OrganDetection:
                                    {
                                        var index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.ScanPartClassification;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task OrganDetection should be stacked after task ScanPartClassification.");
                                        }
                                        var taskResultScanPartClassification = (TaskResultScanPartClassification)taskResults[index];
                                        List<DetectedScanPart> detectedScanPartSizes = taskResultScanPartClassification.TaskResult;
                                        taskInput = new TaskInputOrganDetect(images, detectedScanPartSizes);
                                        break;
                                    }
                                case EnumTaskType.LesionDetection:
                                    {
                                        var index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.OrganDetection;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionDetection should be stacked after task OrganDetection.");
                                        }
                                        var taskResultOrganDetection = (TaskResultOrganDetection)taskResults[index];
                                        List<List<DetectedOrgan>> detectedOrgansInRegions = taskResultOrganDetection.TaskResult;
                                        index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.UltrasonicImageRegionSegmentation;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionDetection should be stacked after task UltrasonicImageRegionSegmentation.");
                                        }
                                        var taskResultUltrasonicImageRegionSegmentation = (TaskResultUltrasonicImageRegionSegmentation)taskResults[index];
                                        List<DetectedUltrasonicRegion> detectedUltrasonicRegions = taskResultUltrasonicImageRegionSegmentation.TaskResult;
                                        List<Rect> imageCroppedSize = new List<Rect>();
                                        foreach (var detectedUltrasonicRegion in detectedUltrasonicRegions)
                                        {
                                            imageCroppedSize.Add(detectedUltrasonicRegion.BoundingBox);
                                        }

                                        taskInput = new TaskInputLesionDetect(images, detectedOrgansInRegions, imageCroppedSize);
                                        break;
                                    }
                                case EnumTaskType.LesionContourSegmentation:
                                    {
                                        var index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.LesionDetection;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionContourSegmentation should be stacked after task LesionDetection");
                                        }
                                        var taskResultLesionDetection = (TaskResultLesionDetection)taskResults[index];
                                        List<Dictionary<DetectedOrgan, List<DetectedLesion>>> detectedLesionInRegions = taskResultLesionDetection.TaskResult;
                                        index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.UltrasonicImageRegionSegmentation;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionDescription should be stacked after task UltrasonicImageRegionSegmentation");
                                        }
                                        var taskResultUltrasonicImageRegionSegmentation = (TaskResultUltrasonicImageRegionSegmentation)taskResults[index];
                                        List<DetectedUltrasonicRegion> detectedUltrasonicRegions = taskResultUltrasonicImageRegionSegmentation.TaskResult;
                                        List<Rect> imageCroppedSize = new List<Rect>();
                                        foreach (var detectedUltrasonicRegion in detectedUltrasonicRegions)
                                        {
                                            imageCroppedSize.Add(detectedUltrasonicRegion.BoundingBox);
                                        }

                                        taskInput = new TaskInputLesionContourSegmentation(images, imageCroppedSize, detectedLesionInRegions, enableLesionSeg);
                                        break;
                                    }
                                case EnumTaskType.LesionDescription:
                                    {
                                        var index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.LesionContourSegmentation;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionDescription should be stacked after task LesionContourSegmentation");
                                        }
                                        var taskResultLesionContourSegmentation = (TaskResultLesionContourSegmentation)taskResults[index];
                                        List<Dictionary<DetectedOrgan, List<DetectedLesion>>> detectedLesionWithContour = taskResultLesionContourSegmentation.TaskResult;
                                        index = taskResults.FindIndex(t =>
                                        {
                                            return t.TaskType == EnumTaskType.UltrasonicImageRegionSegmentation;
                                        });
                                        if (index == -1)
                                        {
                                            throw new Exception(@"Task LesionDescription should be stacked after task UltrasonicImageRegionSegmentation");
                                        }
                                        var taskResultUltrasonicImageRegionSegmentation = (TaskResultUltrasonicImageRegionSegmentation)taskResults[index];
                                        List<DetectedUltrasonicRegion> detectedUltrasonicRegions = taskResultUltrasonicImageRegionSegmentation.TaskResult;
                                        List<Rect> imageCroppedSize = new List<Rect>();
                                        foreach (var detectedUltrasonicRegion in detectedUltrasonicRegions)
                                        {
                                            imageCroppedSize.Add(detectedUltrasonicRegion.BoundingBox);
                                        }

                                        taskInput = new TaskInputLesionDescription(images, imageCroppedSize, detectedLesionWithContour, enableDescription);
                                        break;
                                    }
                                case EnumTaskType.FrameSimilarityBasedCorrect:
                                    {
                                        // The input flags choose which earlier result feeds the
                                        // similarity task. Both flags on uses LesionDescription,
                                        // segmentation alone uses LesionContourSegmentation, and
                                        // anything else uses LesionDetection. Description without
                                        // segmentation therefore falls to the detection branch.
                                        if (enableLesionSeg && enableDescription)
                                        {
                                            var index = taskResults.FindIndex(t =>
                                            {
                                                return t.TaskType == EnumTaskType.LesionDescription;
                                            });
                                            if (index == -1)
                                            {
                                                throw new Exception(@"Task FrameSimilarityBasedCorrect should be stacked after task LesionDescription");
                                            }
                                            var taskResultLesionDescription = (TaskResultLesionDescription)taskResults[index];
                                            List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> taskLesionWithDescription = taskResultLesionDescription.TaskResult;
                                            taskInput = new TaskInputFrameSimilarityBasedCorrect(images, taskLesionWithDescription, enableLesionSeg, enableDescription);
                                        }
                                        else if (enableLesionSeg)
                                        {
                                            var index = taskResults.FindIndex(t =>
                                            {
                                                return t.TaskType == EnumTaskType.LesionContourSegmentation;
                                            });
                                            if (index == -1)
                                            {
                                                throw new Exception(@"Task FrameSimilarityBasedCorrect should be stacked after task LesionContourSegmentation");
                                            }
                                            var taskResultLesionContourSegmentation = (TaskResultLesionContourSegmentation)taskResults[index];
                                            List<Dictionary<DetectedOrgan, List<DetectedLesion>>> taskResultWithContour = taskResultLesionContourSegmentation.TaskResult;

                                            taskInput = new TaskInputFrameSimilarityBasedCorrect(images, taskResultWithContour, enableLesionSeg, enableDescription);
                                        }
                                        else
                                        {
                                            var index = taskResults.FindIndex(t =>
                                            {
                                                return t.TaskType == EnumTaskType.LesionDetection;
                                            });
                                            if (index == -1)
                                            {
                                                throw new Exception(@"Task FrameSimilarityBasedCorrect should be stacked after task LesionDetection");
                                            }
                                            var taskResultLesionDetection = (TaskResultLesionDetection)taskResults[index];
                                            List<Dictionary<DetectedOrgan, List<DetectedLesion>>> detectedLesionPerImages = taskResultLesionDetection.TaskResult;
                                            taskInput = new TaskInputFrameSimilarityBasedCorrect(images, detectedLesionPerImages, enableLesionSeg, enableDescription);
                                        }
                                        break;
                                    }
                                // Task types not listed here get a null input, which is passed to
                                // Process unchanged.
                                default:
                                    { break; }
                            }
                            LogHelper.InfoLog(nameof(Worker) + ".Process: ", "TaskName:'" + task.TaskType.ToString(), "DiagId:" + diagId, "InferId:'" + inferId);
                            // Per-task time in milliseconds, keyed by task type name.
                            // Dictionary.Add throws on a second task of the same type, which fails
                            // the batch.
                            int beginInferTime = Environment.TickCount;
                            // Process runs synchronously on this thread, so tasks never overlap
                            // within one worker.
                            var taskResult = task.Process(taskInput);
                            int endInferTime = Environment.TickCount;
                            taskResults.Add(taskResult);
                            taskInferTimes.Add(task.TaskType.ToString(), endInferTime - beginInferTime);
                        }
                        // generate aidiagresult per image
                        var workerResult = TaskResultsCollation(diagId, inferId, batchSize, taskResults, imagesInfos);
                        var endProcessTime = Environment.TickCount;
                        // Only successful batches update the values read by LastInferTime and
                        // IdleTime.
                        _lastInferTimeSpan = endProcessTime - beginProcessTime;
                        _lastInferEndTime = endProcessTime;
                        NotifyInferFinish?.Invoke(this, new InferFinishEventArgs(workerResult, taskInferTimes, batchSize));
                    }
                    catch (Exception ex)
                    {
                        // For batch image inputs, a failure yields batchSize empty per-image
                        // results flagged as failed, with empty image infos. For other input types
                        // the event carries a null result.
                        IWorkerResult workerResult = null;
                        if (input.GetType() == typeof(WorkerInputBatchImages))
                        {
                            var results = new Dictionary<int, AIDiagResultPerImg>();
                            var imagesInfos = new Dictionary<int, Dictionary<string, int>>();
                            for (var index = 0; index < batchSize; index++)
                            {
                                results.Add(index, new AIDiagResultPerImg(new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>()));
                                imagesInfos.Add(index, new Dictionary<string, int>());
                            }
                            workerResult = new WorkerResultBatchImages(false, diagId, inferId, results, imagesInfos);
                        }

                        // The finish event fires for failures too, and before NotifyError.
                        NotifyInferFinish?.Invoke(this, new InferFinishEventArgs(workerResult, taskInferTimes, batchSize));
                        NotifyError?.Invoke(this, new ErrorEventArgs(ex));
                    }
                    // Each dequeued input is disposed after its result is reported, whether the
                    // batch succeeded or failed.
                    input?.Dispose();
                }
                else
                {
                    _waitWorkerAwakeEvent.WaitOne();
                }
                // Every pass ends with a 1 ms sleep, including a pass that just woke from WaitOne,
                // so at most one input is taken per pass.
                Thread.Sleep(1);
            }
        }

        private List<EnumInferenceNetworkNames> GetInferNetNamesFromTaskList(List<ITask> tasks)
        {
            // Only these four task types count. Duplicates are kept when two tasks list the same
            // name, and SetTasks then handles that name once per occurrence.
            var inferNetNames = new List<EnumInferenceNetworkNames>();
            foreach (var task in tasks)
            {
                if (task.TaskType == EnumTaskType.ScanPartClassification
                        || task.TaskType == EnumTaskType.OrganDetection
                        || task.TaskType == EnumTaskType.LesionDetection
                        || task.TaskType == EnumTaskType.LesionContourSegmentation)
                {
                    foreach (var inferNetName in task.InferNetNames)
                    {
                        inferNetNames.Add(inferNetName);
                    }
                }
            }

            return inferNetNames;
        }

        /// <summary>
        /// Create a list of ITask according to InferWorkName.
        /// </summary>
        /// <param name="inferWorkName"></param>
        /// <returns></returns>
        private List<ITask> GetTaskListFromInferWorkName(EnumInferWorkName inferWorkName)
        {
            if(inferWorkName == EnumInferWorkName.Default)
            {
                throw new ArgumentNullException("inferWorkName", @"Unexpected infer work name:" + inferWorkName.ToString() + @".");
            }
            // A user-defined work returns the stored list itself, not a copy, so switching back to
            // it reuses the same task objects.
            if (inferWorkName == EnumInferWorkName.UserDefine1
                || inferWorkName == EnumInferWorkName.UserDefine2
                || inferWorkName == EnumInferWorkName.UserDefine3)
            {
                if(_userDefineInferWorks == null)
                {
                    throw new ArgumentNullException("_userDefineInferWorks", "Getting task list from infer work name while _userDefineInferWorks is empty.");
                }
                if(!_userDefineInferWorks.ContainsKey(inferWorkName))
                {
                    throw new ArgumentOutOfRangeException("inferWorkName", "Failed to find inferWorkName:" + inferWorkName.ToString() + " in _userDefineInferWorks");
                }
                return _userDefineInferWorks[inferWorkName];
            }

            // Unlike GetInferNetNamesFromInferWorkName, the three-organ work here also sets
            // enableCarotidArtery. That adds carotid entries to organ detection and lesion
            // detection.
            bool enableGallbladder = false;
            bool enableLiverLesion = false;
            bool enableBreast = false;
            bool enableCarotidArtery = false;
            bool enableCarotidArteryPlaqueSeg = false;
            bool enableThyroid = false;
            bool enableOrgan = false;
            switch (inferWorkName)
            {
                case EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO:
                    {
                        enableBreast = true;
                        enableLiverLesion = true;
                        enableThyroid = true;
                        enableCarotidArtery = true;
                        break;
                    }
                case EnumInferWorkName.BreastYOLO_LiverYOLO:
                    {
                        enableLiverLesion = true;
                        enableBreast = true;
                        break;
                    }
                case EnumInferWorkName.BreastYOLO:
                    {
                        enableBreast = true;
                        break;
                    }
                case EnumInferWorkName.CarotidArteryPlaque:
                    {
                        enableCarotidArteryPlaqueSeg = true;
                        break;
                    }
                case EnumInferWorkName.ThyroidYOLO:
                    {
                        enableThyroid = true;
                        break;
                    }
                case EnumInferWorkName.OrganIdentification:
                    {
                        enableOrgan = true;
                        break;
                    }
                default:
                    throw new ArgumentNullException("inferWorkName", @"Unexpected infer work name:" + inferWorkName.ToString() + @".");
            }

            // Create the process chain.
            List<ITask> tasks = new List<ITask>();

            #region task:ultrasonic image region segmentation
            // Every scan part, NotSpecified included, is cropped with the same method.
            var crops = new Dictionary<EnumScanParts, EnumCropMethodName>();
            crops.Add(EnumScanParts.NotSpecified, EnumCropMethodName.CvCoreDll);
            crops.Add(EnumScanParts.Breast, EnumCropMethodName.CvCoreDll);
            crops.Add(EnumScanParts.Abdomen, EnumCropMethodName.CvCoreDll);
            crops.Add(EnumScanParts.Neck, EnumCropMethodName.CvCoreDll);
            var taskUltrasonicImageRegionSegmentation = new TaskUltrasonicImageRegionSegmentation(crops);
            tasks.Add(taskUltrasonicImageRegionSegmentation);
            #endregion//task:ultrasonic image region segmentation

            #region task:scan part classification
            var classifierInferNetNames = new Dictionary<EnumScanParts, EnumInferenceNetworkNames>();
            // The carotid plaque work gives the classifier no networks; every other preset uses
            // one classifier network for all four scan parts.
            if (!enableCarotidArteryPlaqueSeg)
            {
                classifierInferNetNames.Add(EnumScanParts.NotSpecified, EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck);
                classifierInferNetNames.Add(EnumScanParts.Abdomen, EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck);
                classifierInferNetNames.Add(EnumScanParts.Breast, EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck);
                classifierInferNetNames.Add(EnumScanParts.Neck, EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck);
            }

            var taskScanPartClassificationDeepLearn = new TaskScanPartClassification(classifierInferNetNames);

            tasks.Add(taskScanPartClassificationDeepLearn);
            #endregion//task:scan part classification

            #region task:organ detection
            // The keys are new list objects, and List uses reference equality, so separate
            // NotSpecified entries never collide as duplicate keys.
            Dictionary<List<EnumScanParts>, EnumInferenceNetworkNames> inferOrganNetNameAccordingToScanPart = new Dictionary<List<EnumScanParts>, EnumInferenceNetworkNames>();
            // Abdomen maps to the abdomen detector for liver and organ work. Neck maps to the
            // thyroid and carotid detector for thyroid and organ work, and NotSpecified maps to
            // that detector whenever a carotid flag is set.
            if (enableLiverLesion || enableGallbladder || enableOrgan)
            {
                inferOrganNetNameAccordingToScanPart.Add(new List<EnumScanParts>() { EnumScanParts.Abdomen }, EnumInferenceNetworkNames.InferNetONNXOrganDetectorAbdomen);
            }
            if (enableThyroid || enableOrgan)
            {
                inferOrganNetNameAccordingToScanPart.Add(new List<EnumScanParts>() { EnumScanParts.Neck }, EnumInferenceNetworkNames.InferNetONNXOrganDetectorThyroidCarotidArtery);
            }
            if (enableCarotidArtery)
            {
                inferOrganNetNameAccordingToScanPart.Add(new List<EnumScanParts>() { EnumScanParts.NotSpecified }, EnumInferenceNetworkNames.InferNetONNXOrganDetectorThyroidCarotidArtery);
            }
            if (enableCarotidArteryPlaqueSeg)
            {
                inferOrganNetNameAccordingToScanPart.Add(new List<EnumScanParts>() { EnumScanParts.NotSpecified }, EnumInferenceNetworkNames.InferNetONNXOrganDetectorThyroidCarotidArtery);
            }
            TaskOrganDetection taskOrganDetection = new TaskOrganDetection(inferOrganNetNameAccordingToScanPart);

            tasks.Add(taskOrganDetection);
            #endregion//task: organ detection

            #region task:lesion detection
            // Both carotid flags map CarotidArtery to the same plaque network. No preset sets both
            // flags, so the second Add never meets an existing key.
            var inferNetNames = new Dictionary<EnumOrgans, EnumInferenceNetworkNames>();
            var dependents = new Dictionary<EnumOrgans, List<EnumOrgans>>();
            if (enableBreast)
            {
                inferNetNames.Add(EnumOrgans.Breast, EnumInferenceNetworkNames.InferNetONNXLesionDetectBreastBIRads);
            }
            if(enableLiverLesion)
            {
                inferNetNames.Add(EnumOrgans.Liver, EnumInferenceNetworkNames.InferNetONNXLesionDetectLiverYolo);
            }
            if (enableGallbladder)
            {
                inferNetNames.Add(EnumOrgans.Cholecyst, EnumInferenceNetworkNames.InferNetONNXLesionDetectCholecyst);
            }
            if (enableCarotidArtery)
            {
                inferNetNames.Add(EnumOrgans.CarotidArtery, EnumInferenceNetworkNames.InferNetONNXCarotidPlaqueSeg);
            }
            if (enableCarotidArteryPlaqueSeg)
            {
                inferNetNames.Add(EnumOrgans.CarotidArtery, EnumInferenceNetworkNames.InferNetONNXCarotidPlaqueSeg);
            }
            if (enableThyroid)
            {
                inferNetNames.Add(EnumOrgans.Thyroid, EnumInferenceNetworkNames.InferNetONNXLesionDetectThyroidYolo);
                dependents.Add(EnumOrgans.Thyroid, new List<EnumOrgans>() { EnumOrgans.CarotidArtery});
            }
            TaskLesionDetection taskLesionDetection = new TaskLesionDetection(inferNetNames, dependents);

            tasks.Add(taskLesionDetection);
            #endregion//task:lesion detection

            #region task:lesion contour segmentation
            var contourSegNetNames = new Dictionary<EnumOrgans, EnumInferenceNetworkNames>();
            // lesionSegMethodNames stays empty for every preset, so organs are given only
            // networks.
            var lesionSegMethodNames = new Dictionary<EnumOrgans, EnumLesionSegMethodNames>();
            if(enableBreast)
            {
                contourSegNetNames.Add(EnumOrgans.Breast, EnumInferenceNetworkNames.InferNetONNXLesionContourSegBreast);
            }
            if(enableLiverLesion)
            {
                contourSegNetNames.Add(EnumOrgans.Liver, EnumInferenceNetworkNames.InferNetONNXLesionContourSegLiver);
            }
            if(enableThyroid)
            {
                contourSegNetNames.Add(EnumOrgans.Thyroid, EnumInferenceNetworkNames.InferNetONNXLesionContourSegThyroid);
            }
            // The same three numeric arguments are passed to lesion description below.
            TaskLesionContourSegmentation taskLesionContourSegmentation = new TaskLesionContourSegmentation(contourSegNetNames, lesionSegMethodNames, 15, 45, 0.15);

            tasks.Add(taskLesionContourSegmentation);
            #endregion//task: lesion contour segmentation

            #region task:lesion description
            Dictionary<EnumOrgans, EnumInferenceNetworkNames> inferDescriptionNetNameWithDescription = new Dictionary<EnumOrgans, EnumInferenceNetworkNames>();
            if (enableThyroid)
            {
                inferDescriptionNetNameWithDescription.Add(EnumOrgans.Thyroid, EnumInferenceNetworkNames.InferNetOnnxThyroidCalcificationDescription);
            }
            if (enableBreast)
            {
                inferDescriptionNetNameWithDescription.Add(EnumOrgans.Breast, EnumInferenceNetworkNames.InferNetOnnxBreastCalcificationDescription);
            }
            // Unlike the other tasks, lesion description is given _netsDirectory directly.
            TaskLesionDescription taskLesionDescription = new TaskLesionDescription(inferDescriptionNetNameWithDescription, 15, 45, 0.15, _netsDirectory);

            tasks.Add(taskLesionDescription);
            #endregion//task:lesion description

            #region task:fitness check based similarity
            // Correction settings per scan part: abdomen, breast and neck each name one organ with
            // their own thresholds and frame counts, and NotSpecified has no entry.
            var dissimilarThresh = new Dictionary<EnumScanParts, TaskFrameSimilarityBasedCorrectInfo>();
            dissimilarThresh.Add(EnumScanParts.Abdomen, new TaskFrameSimilarityBasedCorrectInfo()
            {
                CorrectBasedSimilarityThreshold = new CorrectBasedSimilarityThreshold() { DissimilarThresh = 0.3f, SimilarThresh = 0.95f },
                FramesNumBasedCorrectInfo = new Dictionary<EnumOrgans, FramesNumBasedCorrect>()
                {
                    { EnumOrgans.Liver, new FramesNumBasedCorrect() { FocalNum = 3, FocalMethodBasedCorrect = EnumMethodBasedCorrect.modify, DiffuseNum = 5, DiffuseMethodBasedCorrect = EnumMethodBasedCorrect.modify, DescriptionCorrectSign = true } }
                }
            });
            dissimilarThresh.Add(EnumScanParts.Breast, new TaskFrameSimilarityBasedCorrectInfo()
            {
                CorrectBasedSimilarityThreshold = new CorrectBasedSimilarityThreshold() { DissimilarThresh = 0.25f, SimilarThresh = 0.95f },
                FramesNumBasedCorrectInfo = new Dictionary<EnumOrgans, FramesNumBasedCorrect>()
                {
                    { EnumOrgans.Breast, new FramesNumBasedCorrect() { FocalNum = 3, FocalMethodBasedCorrect = EnumMethodBasedCorrect.Remove, DiffuseNum = 0, DiffuseMethodBasedCorrect = EnumMethodBasedCorrect.Null, DescriptionCorrectSign = true } }
                }
            });
            dissimilarThresh.Add(EnumScanParts.Neck, new TaskFrameSimilarityBasedCorrectInfo()
            {
                CorrectBasedSimilarityThreshold = new CorrectBasedSimilarityThreshold() { DissimilarThresh = 0.2f, SimilarThresh = 0.95f },
                FramesNumBasedCorrectInfo = new Dictionary<EnumOrgans, FramesNumBasedCorrect>()
                {
                    { EnumOrgans.Thyroid, new FramesNumBasedCorrect() { FocalNum = 3, FocalMethodBasedCorrect = EnumMethodBasedCorrect.Remove, DiffuseNum = 3, DiffuseMethodBasedCorrect = EnumMethodBasedCorrect.modify, DescriptionCorrectSign = true } }
                }
            });
            var taskFitnessCheck = new TaskFrameSimilarityBasedCorrect(dissimilarThresh);
            tasks.Add(taskFitnessCheck);
            #endregion//task:fitness check based similarity
            
            return tasks;
        }

        #endregion//Async private

        #endregion//methods
    }
}
