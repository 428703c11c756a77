namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// A classifier: the output holds one score per class.
    /// </summary>
    public abstract class InferNetOnnxClassifierBasic : InferNetOnnxBasic
    {
        /// <summary>
        /// One object: the class with the highest score (the lowest index on a tie) as its label,
        /// that score as its confidence, on the input's region and contours.
        /// </summary>
        public override IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            int label = 0;
            for (int i = 1; i < _detectedResultData.Length; i++)
            {
                if (_detectedResultData[i] > _detectedResultData[label])
                {
                    label = i;
                }
            }
            return new IDetectedObject[] { new DetectedObject(label, _detectedResultData[label], image.ROI, image.Contours) };
        }
    }
}
