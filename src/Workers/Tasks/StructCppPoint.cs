/*
 * A plain value pair of integer x and y coordinates.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppPoint
    {
        public int x;
        public int y;
    }
}
