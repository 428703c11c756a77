/*
 * Runs a fixed pool of inference workers behind a bounded request queue. AddInferRequest enqueues
 * a request, blocks producers while the queue is full and wakes or starts one background feeder
 * thread. FeedWorker picks a free worker round-robin, lets SelectBestMatchWorker possibly redirect
 * the request to a worker whose loaded networks fit better, and runs it. Workers report back
 * through events: results are forwarded, a freed worker re-wakes the feeder, and network updates
 * are copied to the other workers. The feeding status and two reset events coordinate producers,
 * feeder and workers.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.Tasks;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.WorkerResults;
using AI.DiagSystem.Workers.WorkerInputs;

namespace AI.DiagSystem.Workers
{
    public class WorkerManager : IDisposable
    {
        /// <summary>
        /// Static, so every WorkerManager in the process shares this one inference core, and each
        /// constructor's SetConfig call changes it for all of them.
        /// </summary>
        static private InferenceCore _inferenceCore = new InferenceCore();

        private int _numWorkers;
        /// <summary>
        /// Start offset of the round-robin scan in FeedWorker; it can reach _numWorkers, which the
        /// modulo there wraps back to 0.
        /// </summary>
        private int _nextWorkerInd = 0;
        private readonly int _calCPU = 1;
        private readonly int _quequeMaxSize;
        /// <summary>
        /// Keys run from 0 to _numWorkers minus 1 and match each worker's Name, which
        /// OnInferNetUpdated parses back into the key.
        /// </summary>
        private readonly ConcurrentDictionary<int, Worker> _workers = new ConcurrentDictionary<int, Worker>(); // key: index of worker
        private ConcurrentQueue<IWorkerInput> _inputs = new ConcurrentQueue<IWorkerInput>();
        private volatile bool _disposing = false;
        private Thread _feedThread = null;
        /// <summary>
        /// Open while the queue has room. AddInferRequest waits on it, so closing it blocks
        /// producers until the feeder frees a slot or Dispose opens it.
        /// </summary>
        private readonly ManualResetEvent _waitInputQueueValidEvent = new ManualResetEvent(true);
        /// <summary>
        /// Closing it parks the feeder thread at its wait in FeedWorker; setting it lets the thread
        /// run again.
        /// </summary>
        private readonly ManualResetEvent _waitFeederAwakeEvent = new ManualResetEvent(true);
        /// <summary>
        /// Reset marks the feeder as working, which the FeedWorker loop requires before it
        /// dequeues; Set marks it idle, so the next request or worker finish wakes it again.
        /// </summary>
        private ExecutingStatus _feedingStatus = new ExecutingStatus();
        private readonly string _netsDirectory = string.Empty;
        private readonly EnumWorkerSelStrategy _workerSelStrategy;
        /// <summary>
        /// Used when a full network match exists: the free worker wins only if it has been idle
        /// more than this many times as long as the matching worker.
        /// </summary>
        private readonly int _idleTimeRatioBestMatch = 20;
        /// <summary>
        /// Used when no full match exists: the longest-idle worker is taken only if its idle time
        /// exceeds this many times its last inference time.
        /// </summary>
        private readonly int _idleTimeRatioLongestIdle = 100;
        
        public event EventHandler<InferFinishEventArgs> NotifyInferFinish;
        public event EventHandler<ErrorEventArgs> NotifyError;
        public event EventHandler<LogEventArgs> NotifyLog;

        /// <summary>
        /// 通过指定线程数构建WorkManager
        /// </summary>
        /// <param name="numWorkers">线程数量</param>
        public WorkerManager(
            int queueMaxSize,
            int numWorkers,
            int modelCpu,
            int calCpu,
            string netsDirectory,
            EnumInferWorkName inferTaskName,
            Dictionary<EnumInferWorkName, List<ITask>> userDefineInferWorks = null)
        {
            // Default falls back to the combined breast, liver and thyroid work.
            if (inferTaskName == EnumInferWorkName.Default)
            {
                inferTaskName = EnumInferWorkName.BreastYOLO_LiverYOLO_ThyroidYOLO;
            }

            // The model CPU value goes into the shared static core, while calCpu is passed to each
            // worker separately.
            _inferenceCore.SetConfig(EnumInferCoreConfigKey.UseCPU, modelCpu.ToString(), EnumDeviceType.CPU);
            _calCPU = calCpu;
            _quequeMaxSize = queueMaxSize;

            _numWorkers = numWorkers;
            // Checked after the fields are set; zero or a negative count throws before any worker
            // is built.
            if (_numWorkers < 1)
            {
                throw new ArgumentOutOfRangeException("_numWorkers", "the expected number of workers is no less than 1, but got:" + _numWorkers.ToString() + ".");
            }

            _netsDirectory = netsDirectory;
            
            // Worker 0 is built from the work name and the networks directory; every other worker
            // is cloned from it below.
            Worker worker = new Worker(
                inferTaskName,
                _inferenceCore,
                _netsDirectory,
                _calCPU,
                "0",
                userDefineInferWorks);

            if (!_workers.TryAdd(0, worker))
            {
                throw new ArgumentOutOfRangeException("_workers", "the worker with an index of 0 is already in the dictionary.");
            }

            worker.NotifyInferFinish += OnInferFinish;
            worker.NotifyError += OnInferErrorOccur;
            worker.NotifyLog += OnLogWrite;
            worker.NotifyInferNetUpdated += OnInferNetUpdated;
            // Worker ind gets a deep clone of worker 0's networks and the name ind.ToString(),
            // e.g. worker 2 is named "2", which OnInferNetUpdated later turns back into key 2.
            for (int ind = 1; ind < numWorkers; ind++)
            {
                Worker workerNew = worker.Clone(EnumCloneMethod.NetsDeepClone, ind.ToString());

                if (!_workers.TryAdd(ind, workerNew))
                {
                    throw new ArgumentOutOfRangeException("_workers", "the worker with an index of " + ind.ToString() + " is already in the dictionary.");
                }

                workerNew.NotifyInferFinish += OnInferFinish;
                workerNew.NotifyError += OnInferErrorOccur;
                workerNew.NotifyLog += OnLogWrite;
                workerNew.NotifyInferNetUpdated += OnInferNetUpdated;
                // Each of worker 0's networks is then handed to the clone through
                // UpdatePublicLoadedNets, the same call used later when a network changes.
                List<EnumInferenceNetworkNames> inferNetNames = worker.InferNetNames;
                foreach (EnumInferenceNetworkNames inferNetName in inferNetNames)
                {
                    IInferenceNetwork net = worker.GetInferNetFromName(inferNetName);
                    workerNew.UpdatePublicLoadedNets(inferNetName, net);
                }
            }
        }

        /// <summary>
        /// 将需要进行任务需求提交给WorkerManager
        /// </summary>
        /// <param name="inputs"></param>
        public void AddInferRequest(IWorkerInput inputs)
        {
            // Once Dispose has started, a request is returned without being queued, and the input
            // stays with the caller.
            if (_disposing)
            {
                return;
            }

            // Blocks while the queue is full, until the feeder or Dispose opens the event.
            _waitInputQueueValidEvent.WaitOne();
            _inputs.Enqueue(inputs);

            // Example with a maximum of 4: the enqueue that brings the count to 4 closes the
            // event, so the next caller waits above. Several producers can pass the wait before it
            // closes, so the count can go over the maximum.
            if (_inputs.Count >= _quequeMaxSize)
            {
                _waitInputQueueValidEvent.Reset();
            }

            // Only an idle feeder is woken; a working one picks up the new item on a later pass.
            // The thread is created on the first request and whenever the previous one is no
            // longer alive.
            if (!_feedingStatus.Executing)
            {
                _feedingStatus.Reset();
                _waitFeederAwakeEvent.Set();
                if (_feedThread == null || !_feedThread.IsAlive)
                {
                    _feedThread = new System.Threading.Thread(() => { FeedWorker(); }) { IsBackground = true, Name = "AI_FeedWorker" };
                    _feedThread.Start();
                }
            }
        }

        #region dispose
        public void Dispose()
        {
            DoDispose();

            LogHelper.InfoLog("WorkerManager.Dispose");
        }

        private void DoDispose()
        {
            if (!_disposing)
            {
                // Set first, so AddInferRequest drops new requests, OnInferFinish stops forwarding
                // and the feeder loop ends on its next check.
                _disposing = true;

                // Waits on the feeding status, then wakes a feeder parked at its wait so it can
                // see _disposing and leave its loop.
                _feedingStatus.Wait();
                _waitFeederAwakeEvent.Set();

                // Each worker is disposed before its handlers are removed, so events it raises
                // while shutting down still reach this manager.
                for (int index = 0; index < _numWorkers; index++)
                {
                    if (_workers.TryGetValue(index, out Worker worker))
                    {
                        worker.Dispose();

                        worker.NotifyInferFinish -= OnInferFinish;
                        worker.NotifyError -= OnInferErrorOccur;
                        worker.NotifyLog -= OnLogWrite;
                        worker.NotifyInferNetUpdated -= OnInferNetUpdated;
                    }
                }
                _workers.Clear();

                // Requests that never reached a worker are disposed, which for batch inputs frees
                // their RGB clones.
                while (_inputs.Count > 0)
                {
                    IWorkerInput input;
                    if (_inputs.TryDequeue(out input))
                    {
                        if (input != null)
                        {
                            input.Dispose();
                        }
                    }
                }

                _nextWorkerInd = 0;
                // Producers still waiting for room in the queue are let go.
                _waitInputQueueValidEvent.Set();
            }
        }
        #endregion

        #region worker's event handle
        private void OnInferFinish(object sender, InferFinishEventArgs e)
        {
            LogHelper.InfoLog(
                "WorkerManager.InferFinish: ",
                "DiagId:" + e.WorkerResult.DiagId,
                "InferId:" + e.WorkerResult.InferId
            );

            // Results are forwarded only while not disposing, but the worker bookkeeping below
            // runs in either case.
            if (!_disposing)
            {
                NotifyInferFinish?.Invoke(this, e);
            }

            Worker worker = (Worker)sender;
            // When HasValue is false the worker is marked free and, if requests wait and the
            // feeder is idle, the feeder is woken as in AddInferRequest; this restarts a feeder
            // that parked because no worker was free.
            if (!worker.HasValue)
            {
                worker.SetStatus();
                // True when the queue still holds work.
                bool hasQueuedInputs = _inputs.Count > 0;

                if (!_feedingStatus.Executing && hasQueuedInputs && !_disposing)
                {
                    _feedingStatus.Reset();
                    _waitFeederAwakeEvent.Set();
                    if (_feedThread == null || !_feedThread.IsAlive)
                    {
                        _feedThread = new System.Threading.Thread(() => { FeedWorker(); }) { IsBackground = true, Name = "AI_FeedWorker" };
                        _feedThread.Start();
                    }
                }
            }
        }

        private void OnInferErrorOccur(object sender, ErrorEventArgs e)
        {
            NotifyError?.Invoke(this, e);
        }

        private void OnLogWrite(object sender, LogEventArgs e)
        {
            // A new LogEventArgs with the worker's type and message is raised with this manager as
            // sender.
            NotifyLog?.Invoke(this, new LogEventArgs(e.LogType, e.Msg));
        }

        private void OnInferNetUpdated(object sender, InferNetUpdateEventArgs e)
        {
            // The sender's Name is the index given in the constructor, so for example "2" gives
            // key 2.
            int workerInd = Convert.ToInt32(((Worker)sender).Name);
            EnumInferenceNetworkNames updatedNetName = e.InferNetName;
            IInferenceNetwork updatedNet = e.UpdatedInferNet;

            // Example: workers 0 and 1 hold net N and worker 1 drops it; worker 0 still lists N,
            // so nothing is cleared. Only when no other worker lists N is the shared entry cleared
            // on every worker, the sender included.
            if (updatedNet == null)//某个Worker的推断网络不用了：如果所有的Worker都不用了，则清除共享的。
            {
                bool otherWorkerUsesNet = false;
                for (int index = 0; index < _numWorkers; index++)
                {
                    if (index != workerInd)
                    {
                        if (!_workers.TryGetValue(index, out Worker worker))
                        {
                            // The exception leaves this handler and goes back to the worker that
                            // raised the event.
                            throw new ArgumentOutOfRangeException("_worker", "index: " + index.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + ".");
                        }

                        if (worker.InferNetNames.Contains(updatedNetName))
                        {
                            otherWorkerUsesNet = true;
                            break;
                        }
                    }
                }

                if (!otherWorkerUsesNet)
                {
                    for (int index = 0; index < _numWorkers; index++)
                    {
                        if (!_workers.TryGetValue(index, out Worker worker))
                        {
                            throw new ArgumentOutOfRangeException("_worker", "index: " + index.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + ".");
                        }

                        worker.UpdatePublicLoadedNets(updatedNetName, null);
                    }
                }
            }
            else//某个Worker的推断网络被更新了：更新其他Worker的对应网络
            {
                // A loaded or replaced network is handed to every other worker, so all of them
                // refer to the same network instance.
                for (int index = 0; index < _numWorkers; index++)
                {
                    if (index != workerInd)
                    {
                        if (!_workers.TryGetValue(index, out Worker worker))
                        {
                            throw new ArgumentOutOfRangeException("_worker", "index: " + index.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + ".");
                        }

                        worker.UpdatePublicLoadedNets(updatedNetName, updatedNet);
                    }
                }
            }
        }
        #endregion

        #region called by run in thread

        /// <summary>
        /// 将需要进行的推断任务指定给某个线程进行
        /// </summary>
        private void FeedWorker()
        {
            while (!_disposing)
            {
                // Works only while requests are queued and the feeder is marked working; otherwise
                // it parks at the wait in the else branch.
                if (_inputs.Count > 0 && _feedingStatus.Executing)
                {
                    int freeWorkerInd = -1;
                    for (int ind = 0; ind < _numWorkers; ind++)
                    {
                        // Example with 3 workers and _nextWorkerInd 2: indices 2, 0 and 1 are
                        // tried; if worker 0 is the first that is not running, it is picked and
                        // the next scan starts at 1.
                        int workerInd = (ind + _nextWorkerInd) % _numWorkers;
                        if (!_workers.TryGetValue(workerInd, out Worker worker))
                        {
                            LogHelper.ErrorLog(
                                "WorkerManager.FeedWorker",
                                "Index: " + workerInd.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + "."
                            );

                            // A missing key ends the scan; if no free worker was found before it,
                            // the feeder parks below.
                            break;
                        }

                        if (!worker.Runing)
                        {
                            freeWorkerInd = workerInd;
                            _nextWorkerInd = workerInd + 1;
                            break;
                        }
                    }

                    // No free worker: the feeder marks itself idle and parks on the next pass
                    // until a finishing worker or a new request wakes it, and the item stays
                    // queued.
                    if (freeWorkerInd == -1)
                    {
                        _feedingStatus.Set();
                        _waitFeederAwakeEvent.Reset();

                        continue;
                    }

                    // An empty queue here parks the feeder the same way.
                    if (!_inputs.TryDequeue(out IWorkerInput input))
                    {
                        _feedingStatus.Set();
                        _waitFeederAwakeEvent.Reset();

                        continue;
                    }

                    Worker fittedWorker = null;
                    try
                    {
                        #region 找到合适的可用worker
                        if (!_workers.TryGetValue(freeWorkerInd, out Worker worker))
                        {
                            throw new ArgumentOutOfRangeException("_worker", "index: " + freeWorkerInd.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + ".");
                        }

                        // The needed network names come from the free worker's mapping of the
                        // request's work name; SelectBestMatchWorker may then return a different
                        // index.
                        List<EnumInferenceNetworkNames> inferNetNamesNeeded = worker.GetInferNetNamesFromInferWorkName(input.InferWorkName);
                        int fittedWorkerInd = SelectBestMatchWorker(inferNetNamesNeeded, freeWorkerInd);

                        if (!_workers.TryGetValue(fittedWorkerInd, out fittedWorker))
                        {
                            throw new ArgumentOutOfRangeException("_worker", "index: " + fittedWorkerInd.ToString() + " is out of the range of 0 to " + _numWorkers.ToString() + ".");
                        }
                        #endregion

                        LogHelper.InfoLog(
                             "WorkerManager.Run:",
                             "DiagId:" + input.DiagId,
                             "InferId：" + input.InferId
                         );

                        // ResetStatus marks the chosen worker busy before Run, so later scans skip
                        // it; if Run throws, the catch below marks it free again.
                        fittedWorker.ResetStatus();
                        fittedWorker.Run(input);
                    }
                    catch (Exception ex)
                    {
                        #region 出错了停止预测
                        // A failed result is built so a finish event is still raised for the
                        // request. For batch inputs each index from 0 to BatchSize minus 1 gets an
                        // empty organ-to-lesion map and an empty info map; for other input types
                        // the result stays null.
                        IWorkerResult result = null;
                        string diagId = input.DiagId;
                        string inferId = input.InferId;
                        int batchSize = input.BatchSize;
                        Dictionary<string, int> timeElapsed = new Dictionary<string, int>();

                        if (input.GetType() == typeof(WorkerInputBatchImages))
                        {
                            Dictionary<int, AIDiagResultPerImg> resultPerImgs = new Dictionary<int, AIDiagResultPerImg>();
                            Dictionary<int, Dictionary<string, int>> imgInfos = new Dictionary<int, Dictionary<string, int>>();
                            for (int ind = 0; ind < batchSize; ind++)
                            {
                                resultPerImgs.Add(ind, new AIDiagResultPerImg(new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>()));
                                imgInfos.Add(ind, new Dictionary<string, int>());
                            }

                            result = new WorkerResultBatchImages(false, diagId, inferId, resultPerImgs, imgInfos);
                        }
                        InferFinishEventArgs errorFeedBackArgs = new InferFinishEventArgs(result, timeElapsed, batchSize);
                        // The input is disposed here, before the finish and error events are
                        // raised.
                        input.Dispose();
                        // A worker already marked busy for this input is marked free again.
                        fittedWorker?.SetStatus();

                        // The feeder is marked idle before the caller is released, so any
                        // request from then on (also from the finish handler) wakes it again;
                        // producers waiting for room in the queue are let in.
                        _feedingStatus.Set();
                        _waitFeederAwakeEvent.Reset();
                        if (_inputs.Count < _quequeMaxSize)
                        {
                            _waitInputQueueValidEvent.Set();
                        }

                        // Finish is raised before error, both with this manager as sender.
                        NotifyInferFinish?.Invoke(this, errorFeedBackArgs);
                        NotifyError?.Invoke(this, new ErrorEventArgs(ex));

                        // The feeder thread goes on and parks until the next request or worker
                        // finish wakes it.
                        continue;
                        #endregion
                    }
                    // A successful hand-off freed a queue slot, so blocked producers are let in
                    // once the count is below the maximum.
                    if (_inputs.Count < _quequeMaxSize)
                    {
                        _waitInputQueueValidEvent.Set(); // 激活输入队列
                    }

                    if (_inputs.Count <= 0)
                    {
                        _feedingStatus.Set();
                        _waitFeederAwakeEvent.Reset();
                        // A producer that enqueued while the feeder still looked busy did not
                        // wake it, so the queue is checked once more after marking idle.
                        if (_inputs.Count > 0)
                        {
                            _feedingStatus.Reset();
                            _waitFeederAwakeEvent.Set();
                        }
                    }
                }
                else
                {
                    _waitFeederAwakeEvent.WaitOne();
                }

                // Pauses 1 ms between passes of the loop.
                Thread.Sleep(1);
            }

            // Reached only after _disposing was set; the feeder is left idle with its wake event
            // closed.
            _feedingStatus.Set();
            _waitFeederAwakeEvent.Reset();
        }

        /// <summary>
        /// 根据当前空闲的Worker持有的推断网络名与新的推断任务需要的推断网络名的匹配情况，确认实际上需要分派的Worker以提高Worker直接共用加载的推断网络的机会。
        /// </summary>
        private int SelectBestMatchWorker(List<EnumInferenceNetworkNames> inferNetsNeeded, int freeWorkerInd)
        {
            // With one worker the scan result is final.
            if (_numWorkers <= 1)//只有一个Worker线程的情况直接使用
            {
                return freeWorkerInd;
            }

            if (_workerSelStrategy == EnumWorkerSelStrategy.FreeWorker)//优先空闲Worker使用的话则时因为任务队列积压，直接使用空闲Worker
            {
                return freeWorkerInd;
            }
            
            // A missing free worker falls back to the index that was passed in.
            if (!_workers.TryGetValue(freeWorkerInd, out Worker freeWorker))
            {
                return freeWorkerInd;
            }

            List<EnumInferenceNetworkNames> freeWorkerInferNetNames = freeWorker.InferNetNames;
            
            // A free worker holding exactly the needed networks scores 1 and is used at once.
            float freeWorkerDuplication = CalcInferNetsDuplication(inferNetsNeeded, freeWorkerInferNetNames);
            if (freeWorkerDuplication >= 1)//空闲的Worker和新任务需要的推断网络一致的话，空闲的Worker中充分利用了已经保持的推断网络，直接使用空闲Worker线程
            {
                return freeWorkerInd;
            }

            int bestMacthInd = -1;//拥有的推断网络和新任务需要的推断网络重合度最大的Worker的索引
            int longestIdleInd = -1;//等待时间最久的Worker的索引
            float maxDuplication = 0f;//与新任务需要的推断网络重复性最大的值，初始值为0
            int maxIdleTime = 0;//等待时间最久的Worker的等待时间

            // 找到与新任务需要的推断网络重复性最大的以及等待时间最久的Worker的索引
            for (int ind = 0; ind < _numWorkers; ind++)
            {
                // One pass over all workers tracks both the best network match and the longest
                // idle time.
                if (_workers.TryGetValue(ind, out Worker worker))
                {
                    List<EnumInferenceNetworkNames> inferNetsHeld = worker.InferNetNames;

                    float duplication = CalcInferNetsDuplication(inferNetsNeeded, inferNetsHeld);
                    if (duplication >= maxDuplication)//使用大于等于而不是大于的原因是防止出现都为0的情况下会导致Worker分配乱跑。
                    {
                        maxDuplication = duplication;
                        bestMacthInd = ind;
                    }

                    int idleTime = worker.IdleTime;
                    // The >= makes the later index win ties, so when every idle time is 0 the last
                    // worker is chosen.
                    if (idleTime >= maxIdleTime)
                    {
                        maxIdleTime = idleTime;
                        longestIdleInd = ind;
                    }
                }
            }

            // Because the >= test above accepts a score of 0, bestMacthInd is set once any worker
            // is found, and BestMatch returns the highest scorer even when that score is 0.
            if (_workerSelStrategy == EnumWorkerSelStrategy.BestMatch && bestMacthInd != -1)
            {
                return bestMacthInd;//优先重叠率原则 而且存在 重叠率最高的 的Worker，则直接使用该重叠率最高的Worker
            }

            // Reached with the other strategies; a score of 1 means some worker holds exactly the
            // needed networks.
            if (maxDuplication >= 1)//存在重叠率最高的Worker的情况
            {
                if (!_workers.TryGetValue(bestMacthInd, out Worker betMatchtWorker))
                {
                    return freeWorkerInd;
                }

                int freeWorkerIdleTime = freeWorker.IdleTime;
                int betMatchWorkerIdleTime = betMatchtWorker.IdleTime;
                // Example: free worker idle 300, matching worker idle 10; 300 > 10 * 20 = 200, so
                // the free worker is used, while at 150 the matching worker is kept.
                if (freeWorkerIdleTime > betMatchWorkerIdleTime * _idleTimeRatioBestMatch)//在不存在完美匹配的情况下，选择完美匹配时使用的功夫长了多少倍才会弃用完美匹配而去使用空闲Worker的判断因子
                {
                    return freeWorkerInd;
                }

                return bestMacthInd;
            }
            else//不存在推断网络完全重合的Worker的情况
            {
                if (!_workers.TryGetValue(longestIdleInd, out Worker longestIdleWorker))
                {
                    return freeWorkerInd;
                }

                int longestIdleWorkerLastInferTime = longestIdleWorker.LastInferTime;
                int longestIdleWorkerIdleTime = longestIdleWorker.IdleTime;

                // Example: idle 5000 with last inference time 40; 5000 > 40 * 100 = 4000, so the
                // longest-idle worker is chosen, otherwise the free one.
                if (longestIdleWorkerIdleTime > longestIdleWorkerLastInferTime * _idleTimeRatioLongestIdle)
                {
                    return longestIdleInd;
                }

                return freeWorkerInd;
            }
        }

        /// <summary>
        /// 计算两组网络名称的重合度，即两个网络数组中交集的大小，获取的值越大，重合度越高
        /// </summary>
        public float CalcInferNetsDuplication(List<EnumInferenceNetworkNames> inferNets1, List<EnumInferenceNetworkNames> inferNets2)
        {
            // The score multiplies two fractions: needed names found in the held list divided by
            // the held count, and held names found in the needed list divided by the needed count.
            // Example: needed {A, B}, held {A, B, C}: f1 = 2/3, f2 = 2/2, result about 0.67. Equal
            // lists give 1; an empty list on either side gives 0.
            float f1 = 0f;
            foreach (EnumInferenceNetworkNames netName in inferNets1)
            {
                if (inferNets2.Contains(netName))
                {
                    f1 += 1;
                }
            }

            // The count guard skips the division for an empty list, where f1 is already 0.
            if (inferNets2.Count > 0)
            {
                f1 /= inferNets2.Count;
            }


            float f2 = 0f;
            foreach (EnumInferenceNetworkNames netName in inferNets2)
            {
                if (inferNets1.Contains(netName))
                {
                    f2 += 1;
                }
            }
            if (inferNets1.Count > 0)
            {
                f2 /= inferNets1.Count;
            }

            return f1 * f2;
        }
        #endregion
    }
}
