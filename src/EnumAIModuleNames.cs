namespace AI.DiagSystem
{
    /// <summary>
    /// AI模块名称
    /// </summary>
    public enum EnumAIModuleNames
    {
        /// <summary>
        /// 乳腺BIRADS病灶检测
        /// </summary>
        BreastLesionDetectBIRADS,
        /// <summary>
        /// 肝脏病灶检测
        /// </summary>
        LiverLesionDetect,
        /// <summary>
        /// 甲状腺病灶检测
        /// </summary>
        ThyroidLesionDetect,
    }
}
