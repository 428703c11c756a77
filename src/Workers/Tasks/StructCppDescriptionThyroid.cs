/*
 * Holds four integer codes for thyroid shape, echo pattern, margin and echogenic foci.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppDescriptionThyroid
    {
        public int ThyroidShape;
        public int ThyroidEchoPattern;
        public int ThyroidMargin;
        public int ThyroidEchogenicFoci;
    };
}
