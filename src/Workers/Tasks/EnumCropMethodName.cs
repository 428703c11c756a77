namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// ROI提取器名称
    /// </summary>
    public enum EnumCropMethodName
    {
        /// <summary>
        /// CvCoreDll版本
        /// </summary>
        CvCoreDll,
        /// <summary>
        /// EmguCVCore版本
        /// </summary>
        EmguCVCore,
    }
}
