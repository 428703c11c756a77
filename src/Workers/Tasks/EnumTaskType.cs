namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 任务类型.
    /// </summary>
    public enum EnumTaskType
    {
        /// <summary>
        /// 默认值
        /// </summary>
        Null,
        /// <summary>
        /// 超声影像视野分割 
        /// </summary>
        UltrasonicImageRegionSegmentation,
        /// <summary>
        /// 切面分类 
        /// </summary>
        ScanPartClassification,
        /// <summary>
        /// 器官检测 
        /// </summary>
        OrganDetection,
        /// <summary>
        /// 病灶检测 
        /// </summary>
        LesionDetection,
        /// <summary>
        /// 病灶轮廓分割 
        /// </summary>
        LesionContourSegmentation,
        /// <summary>
        /// 病灶征像描述符 
        /// </summary>
        LesionDescription,
        /// <summary>
        /// 连续帧相似度计算(基于相似度的校正) 
        /// </summary>
        FrameSimilarityBasedCorrect
    }
}
