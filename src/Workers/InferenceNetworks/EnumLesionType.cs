namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// 病灶类型枚举
    /// </summary>
    public enum EnumLesionType
    {
        /// <summary>
        /// 未见明显异常
        /// </summary>
        NoObviousAbnormality,    
        /// <summary>
        /// 弥漫性病灶
        /// </summary>
        DiffuseLesion,
        /// <summary>
        /// 局灶性病灶
        /// </summary>
        FocalLesion,
    }
}
