/*
 * Extends a task input with what a worker needs: diagnosis and inference ids, a cropped flag, the
 * scan part and the inference work name. The generic form also carries a typed list of inputs.
 */
using AI.DiagSystem.Workers.TaskInputs;

namespace AI.DiagSystem.Workers.WorkerInputs
{
    public interface IWorkerInput:ITaskInput
    {
        string DiagId { get; }
        string InferId { get; }
        bool IsCropped { get; }
        EnumScanParts ScanPart { get; }

        /// <summary>
        /// 对应推理工作名，如liver,breast,gallbladder,thyroid,carotidSheet,carotidFlowInfoPos,carotidFlowInfoWall
        /// </summary>
        EnumInferWorkName InferWorkName { get; }
    }

    public interface IWorkerInput<T> : IWorkerInput
    {
        System.Collections.Generic.List<T> Inputs { get; }
    }
}
