namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// 输出标签类型
    /// </summary>
    public enum EnumLabelType
    {
        /// <summary>
        /// 默认标签（未检测到病灶）
        /// </summary>
        DefaultLabel,
        /// <summary>
        /// 图像标签（分类算法、描述符等整个图像）
        /// </summary>
        ImageLabel,
        /// <summary>
        /// roi标签（（定位、分割等，主要是roi区域检测算法输出结果））
        /// </summary>
        RoiLabel,
        /// <summary>
        /// 器官标签（器官检测使用）
        /// </summary>
        OrganLabel,
    }
}
