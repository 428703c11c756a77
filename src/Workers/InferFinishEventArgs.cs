/*
 * Carries a finished infer's worker result, a string-keyed integer timing dictionary and the
 * infer's size to event handlers. The dictionary is stored by reference, so later changes by the
 * sender show through TimeElapsed.
 */
using AI.DiagSystem.Workers.WorkerResults;
using System;
using System.Collections.Generic;
namespace AI.DiagSystem.Workers
{
    public class InferFinishEventArgs : EventArgs
    {
        private IWorkerResult _workerResult;
        private Dictionary<string, int> _timeElapsed;
        private int _inferSize;

        public IWorkerResult WorkerResult => _workerResult;
        public Dictionary<string, int> TimeElapsed => _timeElapsed;
        public int InferSize => _inferSize;

        public InferFinishEventArgs(IWorkerResult result, Dictionary<string, int> timeElapsed, int inferSize)
        {
            this._workerResult = result;
            this._timeElapsed = timeElapsed;

            this._inferSize = inferSize;

        }
    }
}
