/*
 * Packs carotid plaque findings. Location and echo pattern are integer codes and the stenosis rate
 * is a float. Start and end points mark the inner diameter and the intima-media thickness.
 */
using static AI.Common.InferenceNetworkUtils;

namespace AI.DiagSystem.Workers.Tasks
{
    public struct StructCppDescriptionCarotidQlaque
    {
        public int qlaqueLocation;//0 单侧,1双侧
        public int qlaqueEchoPattern;
        public float carotidRateOfStenosis;

        public StructMyPoint carotidInnerDiameterStartPoint;
        public StructMyPoint carotidInnerDiameterEndPoint;
        public StructMyPoint carotidIntimaMediaThicknessStartPoint;
        public StructMyPoint carotidIntimaMediaThicknessEndPoint;
    };
}
