namespace AI.DiagSystem
{
    /// <summary>
    /// 表示推理网络输出的描述超声影像中所表示的结构
    /// </summary>
    public enum EnumOrgans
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
        /// 乳腺
        /// </summary>
        Breast,
        /// <summary>
        /// 腹部
        /// </summary>
        Abdomen,
        /// <summary>
        /// 肝
        /// </summary>
        Liver,
        /// <summary>
        /// 胆囊
        /// </summary>
        Cholecyst,
        /// <summary>
        /// 肾脏
        /// </summary>
        Kidney,
        /// <summary>
        /// 脾脏
        /// </summary>
        Spleen,
        /// <summary>
        /// 颈动脉
        /// </summary>
        CarotidArtery,
        /// <summary>
        /// 甲状腺
        /// </summary>
        Thyroid,
        /// <summary>
        /// 颈部
        /// </summary>
        Neck
    }
}
