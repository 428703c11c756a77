using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 甲状腺连续检测结节信息
    /// </summary>
    public struct ContinuousLesionInfo
    {
        /// <summary>
        /// 图像下标（检测图像结果，连续检测缓存的主键）
        /// </summary>
        public int imageIndex;

        /// <summary>
        /// 检测器官
        /// </summary>
        public DetectedOrgan detectedOrgan;

        /// <summary>
        /// 病灶（结节）在检测结果当中下标（检测图像结果，连续检测缓存的子键）
        /// </summary>
        public int lesionIndex;
    }
}
