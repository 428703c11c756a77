/*
 * A rectangle given by integer x, y, width and height.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppRoiRect
    {
        public int x;
        public int y;
        public int width;
        public int height;
    }
}
