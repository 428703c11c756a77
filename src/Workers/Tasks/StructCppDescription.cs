/*
 * Carries six integer-coded descriptive attributes, such as shape, echo and calcification, as one
 * plain value type.
 */
namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppDescription
    {
        public int shape;
        public int orientation;
        public int echo;
        public int boundary;
        public int margin;
        public int calcification;
    };
}
