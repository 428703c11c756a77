/*
 * Holds four integer codes for liver shape, echo, boundary and echo texture.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppDescriptionLiver
    {
        public int liverShape;
        public int liverEcho;//回声
        public int liverBoundary;
        public int liverEchotexture;
    };
}
