namespace AI.DiagSystem
{
    /// <summary>
    /// 表示模型切换模式
    /// </summary>
    public enum EnumPerformance
    {
        /// <summary>
        /// 低
        /// </summary>
        Low,
        /// <summary>
        /// 中
        /// </summary>
        Medium,
        /// <summary>
        /// 高
        /// </summary>
        High,
        /// <summary>
        /// 最大
        /// </summary>
        Maximum,
    }
}
