namespace AI.DiagSystem
{
    /// <summary>
    /// 表示检测到超声视野所属有机体部分
    /// </summary>
    public enum EnumScanParts
    {
        /// <summary>
        /// 空值
        /// </summary>
        Null,
        /// <summary>
        /// 未指明
        /// </summary>
        NotSpecified,
        /// <summary>
        /// 乳腺类
        /// </summary>
        Breast,
        /// <summary>
        /// 腹部类
        /// </summary>
        Abdomen,
        /// <summary>
        /// 盆腔类
        /// </summary>
        PelvicCavity,
        /// <summary>
        /// 颈部类
        /// </summary>
        Neck,
        /// <summary>
        /// 心脏类
        /// </summary>
        Heart,
        /// <summary>
        /// 产科类
        /// </summary>
        Obstetric,
        /// <summary>
        /// 肝类
        /// </summary>
        Liver,
        /// <summary>
        /// 肾类
        /// </summary>
        Kidney,
        /// <summary>
        /// 颈动脉类
        /// </summary>
        CarotiArtery,
        /// <summary>
        /// 甲状腺类
        /// </summary>
        Thyroid
    }

}
