using AI.Common;
using AI.DiagSystem.Workers.Tasks;

namespace AI.DiagSystem.Workers.TaskResults
{
    /// <summary>
    /// 任务结果接口.
    /// </summary>
    public interface ITaskResult
    {
        /// <summary>
        /// 获取任务结果的实际类型.
        /// </summary>
        EnumTaskType TaskType { get; }

        /// <summary>
        /// 获取任务是否执行成功.
        /// </summary>
        bool Succeed { get; }
    }

    /// <summary>
    /// 表示一个泛型的任务结果接口类型.
    /// </summary>
    /// <typeparam name="T">任务子类下的实际结果类型.</typeparam>
    public interface ITaskResult<T> : ITaskResult
    {
        /// <summary>
        /// 获取当前实例的任务结果类型.
        /// </summary>
        T TaskResult { get; }
    }
}
