/*
 * Groups two pairs of integer points, one pair for the horizontal axis and one for the vertical
 * axis.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 对应TU-S指标识别输出的结构体
    /// </summary>
    public struct StructCppAxisPoint
    {
        public StructCppPoint horizonPt1;
        public StructCppPoint horizonPt2;

        public StructCppPoint verticalPt1;
        public StructCppPoint verticalPt2;
    };
}
