namespace AI.DiagSystem.Workers.WorkerResults
{
    /// <summary>
    /// Catpure result for worker
    /// </summary>
    public interface IWorkerResult
    {
        /// <summary>
        /// These ids match those of the IWorkerInput that produced the result.
        /// </summary>
        string DiagId { get; }
        string InferId { get; }
        /// <summary>
        /// When Succeed is false, callers should not rely on WorkerResult.
        /// </summary>
        bool Succeed { get; }
    }

    /// <summary>
    /// Capture results with T results
    /// </summary>
    /// <typeparam name="T">The results type</typeparam>
    public interface IWorkerResult<T>: IWorkerResult
    {
        T WorkerResult { get; }
    }
}
