namespace AI.DiagSystem.Workers
{
    /// <summary>
    /// 配置锁的获取策略.
    /// </summary>
    public enum EnumWorkerSelStrategy
    {
        /// <summary>
        /// 获取第一个符合的锁，并按序分配(并行).
        /// </summary>
        Default,
        /// <summary>
        /// 遍历寻找一个未使用锁并分配.
        /// </summary>
        FreeWorker,
        /// <summary>
        /// 获取符合模型类型且未使用的锁并分配（串行）.
        /// </summary>
        BestMatch
    }
}
