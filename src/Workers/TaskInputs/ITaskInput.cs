using System;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// 任务输入接口.
    /// </summary>
    public interface ITaskInput : IDisposable
    {
        /// <summary>
        /// 获取batch大小.
        /// </summary>
        int BatchSize { get; }
    }
}
