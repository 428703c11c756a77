namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 病灶分割算法名称
    /// </summary>
    public enum EnumLesionSegMethodNames
    {
        /// <summary>
        /// 乳腺连续分割算法
        /// </summary>
        BreastLesionSegBLS,
    }
}
