/*
 * Keeps diagnoses that are still collecting infer results, keyed by diagnosis id, and moves each
 * one into a bounded cache of finished results when its last infer result arrives. The flow is
 * AddNewDiag, then AddNewInfer for each batch, then AddInferResult as workers report. The
 * per-diagnosis getters work only while the diagnosis is still waiting. On completion the
 * diagnosis is removed from the waiting set, its result is cached and NotifyDiagFinish is raised
 * with it. Older cached results are evicted first-in first-out once the queue grows past the
 * buffer size.
 */
using System;
using System.Collections.Concurrent;

using AI.Common.Log;
using AI.DiagSystem.Workers;
using AI.DiagSystem.Workers.WorkerResults;

namespace AI.DiagSystem
{
    public class ResultsAggregator : IDisposable
    {
        /// <summary>
        /// Public delegate field rather than an event; it is invoked with the merged result of each
        /// finished diagnosis, and when it is null no one is told.
        /// </summary>
        public DiagFinishEventHandler NotifyDiagFinish;
        public event EventHandler<AI.Common.Log.LogEventArgs> NotifyLog;

        private readonly bool _sortbyPriorityScores;
        private readonly int _topNInferUnits;

        //等待中的诊断
        private ConcurrentDictionary<string, DiagInfo> _waittingDiags = new ConcurrentDictionary<string, DiagInfo>();
        // 已经诊断完成的诊断结果
        private ConcurrentDictionary<string, IAIDiagResult> _finishedDiagResults = new ConcurrentDictionary<string, IAIDiagResult>();
        //应注意：当诊断结果达到诊断结果缓存总量时才对较老的诊断结果进行清除
        private ConcurrentQueue<string> _readyToDeleteDiags = new ConcurrentQueue<string>();
        /// <summary>
        /// Eviction starts when the queue holds more than this many ids, so up to 21 finished
        /// results stay cached.
        /// </summary>
        private readonly int _diagResultBufferSize = 20;

        /// <summary>
        /// Set at the end of the first disposal, so later Dispose calls leave the collections
        /// untouched.
        /// </summary>
        private volatile bool _disposing;

        public ResultsAggregator(bool sortbyPriorityScores, int topN)
        {
            _sortbyPriorityScores = sortbyPriorityScores;
            _topNInferUnits = topN;
        }

        public void AddNewDiag(string diagId, int numInferUnits, bool iscropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanParts, EnumInferWorkName inferTaskName)
        {
            DiagInfo diaginfo = new DiagInfo(diagId, numInferUnits, iscropped, enableLesionSeg, enableDescription, scanParts, inferTaskName);
            // A second AddNewDiag with the same id throws while the first one is still waiting.
            bool ret = _waittingDiags.TryAdd(diagId, diaginfo);
            if (!ret)
            {
                throw new Exception("Repeated DiagId:" + diagId + ".");
            }
            return;
        }

        public void AddNewInfer(string diagId, string inferId, int inferSize)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }

            // The range check and the duplicate infer id check happen inside DiagInfo.AddInfer and
            // surface here as its exceptions.
            _waittingDiags[diagId].AddInfer(inferId, inferSize);
            return;
        }

        /// <summary>
        /// This getter and the ones like it below throw for ids that are unknown or already
        /// finished, since a finished diagnosis leaves the waiting set.
        /// </summary>
        public bool GetIsCropped(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }

            return diagInfo.IsCropped;
        }

        public bool GetEnableLesionSeg(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }
            return diagInfo.EnableLesionSeg;
        }

        public bool GetEnableDescription(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }
            return diagInfo.EnableDescription;
        }

        public EnumScanParts GetScanPart(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }

            return diagInfo.ScanPart;
        }

        public EnumInferWorkName GetInferTaskName(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                throw new ArgumentOutOfRangeException("diagId", "Unexpected DiagId:" + diagId + ".");
            }

            return diagInfo.InferTaskName;
        }

        public void AddInferResult(IWorkerResult workerResult)
        {
            string diagId = workerResult.DiagId;
            DiagInfo diagInfo;
            bool hasRemoved;

            bool ret= _waittingDiags.TryGetValue(diagId, out diagInfo);
            if(!ret)
            {
                // Reached when the diagnosis was never added, has already finished, or the
                // aggregator was disposed; the result is dropped after logging.
                LogHelper.ErrorLog("ResultAggregator.Failed at adding InferResult:"
                    , "DiagId:" + diagId
                    , "Reason: cause can't find this diagId in waitingDiags.");
                return;
            }

            string inferId = workerResult.InferId;
            diagInfo.AddInferResult(inferId, workerResult);
            if(diagInfo.DiagFinished)
            {
                // Only the caller that wins this removal goes on to cache and announce the result,
                // so two results completing together do not publish twice.
                hasRemoved = _waittingDiags.TryRemove(diagId, out diagInfo);
                if(!hasRemoved)
                {
                    return;
                }

                IAIDiagResult results = diagInfo.DiagResults;
                // A failed TryAdd means a result under this id is still cached; the new result
                // then takes its place, keeps its place in the eviction queue and is announced.
                if(_finishedDiagResults.TryAdd(diagId, results))
                {
                    // Trims before the new id is enqueued: with 21 ids queued, one is dropped to
                    // leave 20, and the enqueue below brings the count back to 21.
                    while (_readyToDeleteDiags.Count > _diagResultBufferSize)
                    {
                        string diagIdToRemove;
                        bool hasDequeued = _readyToDeleteDiags.TryDequeue(out diagIdToRemove);
                        if(!hasDequeued)
                        {
                            LogHelper.ErrorLog("ResultAggregator.Failed at dequeueing from readyToDeleteDiags.");
                            break;
                        }

                        IAIDiagResult removedResults;
                        // The id has already been dequeued, so if this removal fails the id is
                        // gone from the queue and trimming stops for this call.
                        hasRemoved = _finishedDiagResults.TryRemove(diagIdToRemove, out removedResults);
                        if(!hasRemoved)
                        {
                            LogHelper.ErrorLog("ResultAggregator.Failed at removing from finishedDiagResults.");
                            break;
                        }
                    }
                }
                else
                {
                    _finishedDiagResults[diagId] = results;
                    this.NotifyDiagFinish?.Invoke(results);
                    return;
                }
                _readyToDeleteDiags.Enqueue(diagId);
                // Subscribers run after the result is cached, so GetIsFinish and GetDiagResults
                // already see it from inside the handler.
                this.NotifyDiagFinish?.Invoke(results);
            }

        }

        /// <summary>
        /// Becomes false again once the result is evicted from the cache, so it cannot tell an
        /// evicted diagnosis from an unknown one.
        /// </summary>
        public bool GetIsFinish(string diagId)
        {
            IAIDiagResult results;
            return _finishedDiagResults.TryGetValue(diagId, out results);
        }

        /// <summary>
        /// Returns 0 for both unknown and finished diagnoses, since only waiting diagnoses are
        /// looked up.
        /// </summary>
        public int GetNumInferUnits(string diagId)
        {
            DiagInfo diagInfo;
            if (_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                return diagInfo.NumInferUnits;
            }

            return 0;
        }

        public int GetNumExistedInferUnits(string diagId)
        {
            DiagInfo diagInfo;
            if (!_waittingDiags.TryGetValue(diagId, out diagInfo))
            {
                return 0;
            }

            return _waittingDiags[diagId].NumExistedInferUnits;
        }

        /// <summary>
        /// Null means the diagnosis has not finished, is unknown, or had its result evicted.
        /// </summary>
        public IAIDiagResult GetDiagResults(string diagId)
        {
            IAIDiagResult results;
            if (_finishedDiagResults.TryGetValue(diagId, out results))
            {
                return results;
            }
            return null;
        }

        /// <summary>
        /// Logs on every call, including repeat calls where DoDispose does nothing.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("ResultsAggregator.Dispose");
        }

        /// <summary>
        /// dispose 用户主动释放资源
        /// </summary>
        private void DoDispose()
        {
            // Clears the waiting diagnoses, the cached results and the eviction queue in that
            // order; the "Disposing" log line appears only when some diagnoses were still waiting.
            if (!_disposing)
            {
                if (_waittingDiags.Count > 0)
                {
                    LogHelper.InfoLog("ResultAggregator.Disposing");
                    _waittingDiags.Clear();
                }

                if (_finishedDiagResults.Count > 0)
                {
                    _finishedDiagResults.Clear();
                }

                string diagIDToRemove;
                while (_readyToDeleteDiags.Count > 0)
                    _readyToDeleteDiags.TryDequeue(out diagIDToRemove);

                _disposing = true;
            }
            return;
        }

    }
}
