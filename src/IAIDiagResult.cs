using AI.DiagSystem.Workers;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.Tasks;
using AI.Common;

namespace AI.DiagSystem
{
    /// <summary>
    /// 诊断结果接口.
    /// </summary>
    public interface IAIDiagResult
    {
        /// <summary>
        /// 获取诊断Id.
        /// </summary>
        string DiagId { get; }
    }

    /// <summary>
    /// 表示一个泛型的诊断结果接口类型.
    /// </summary>
    /// <typeparam name="T">诊断结果的类型.</typeparam>
    public interface IAIDiagResult<T> : IAIDiagResult
    {
        /// <summary>
        /// 获取当前实例的诊断结果类型.
        /// </summary>
        T DiagResult { get; }
    }

    /// <summary>
    /// 完成诊断后的完成事件.
    /// </summary>
    public delegate void DiagFinishEventHandler(IAIDiagResult diagResult);
}
