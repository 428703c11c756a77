namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 算法依據病灶的标记方法 
    /// </summary>
    public enum EnumMethodBasedCorrect
    {
        /// <summary>
        /// 不做标记
        /// </summary>
        Null = 0,
        /// <summary>
        /// 标记(不满足依据要求的)
        /// </summary>
        Remove = 1,
        /// <summary>
        /// 修改(不满足依据要求的进行匹配后修改)
        /// </summary>
        modify = 2
    }
}
