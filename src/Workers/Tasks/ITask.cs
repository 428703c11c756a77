/*
 * Defines a disposable inference task. It reports its type and turns a task input into a result.
 * It can be cloned and raises log events. It lists its inference networks by name, so callers can
 * fetch or replace each one and set a CPU count.
 */
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using System;
using System.Collections.Generic;
using static AI.DiagSystem.Workers.InferenceNetworks.EnumInferenceNetworkNames;

namespace AI.DiagSystem.Workers.Tasks
{
    public interface ITask:IDisposable
    {
        EnumTaskType TaskType { get; }
        ITaskResult Process(ITaskInput taskInput);
        ITask Clone(EnumCloneMethod cloneMethod);

        event EventHandler<LogEventArgs> NotifyLog;

        List<EnumInferenceNetworkNames> InferNetNames { get;}
        IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName);
        void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net);
        void SetCalCore(int calCPU);
    }
}
