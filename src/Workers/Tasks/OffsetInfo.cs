/*
 * Holds an original length together with the start and end index of a span inside it.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// 相对于图像原始尺寸的偏移信息
    /// </summary>
    public struct OffsetInfo
    {
        public int origLength;
        public int startIndex;
        public int endIndex;
    }
}
