using System;

namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// A class describes all the information for a rough lower limit of confidence in a specific inference network.
    /// </summary>
    public class ConfidenceInfo
    {
        private float _minConfidence;
        private float _maxConfidence;
        private float _minimumThreshold;
        private float _maximumThreshold;
        /// <summary>
        /// Maps a confidence inside [minConfidence, maxConfidence] linearly onto [minimumThreshold, maximumThreshold].
        /// Confidences outside that range are returned unchanged.
        /// </summary>
        /// <param name="confidence">The confidence to map.</param>
        /// <returns>The mapped confidence.</returns>
        public float CalculateMappedConfidence(float confidence)
        {
            // Values outside the range are passed through unchanged, so the output jumps at both
            // edges of the range.
            if (confidence < _minConfidence) return confidence;
            if (confidence > _maxConfidence) return confidence;
            // The mapping is linear. For example, with the range 0.2–0.6 mapped to 0.5–0.9, a
            // confidence of 0.4 becomes 0.4 × 0.2 / 0.4 + 0.5 = 0.7. The constructor rules out a
            // zero denominator.
            return (_maximumThreshold - _minimumThreshold) * (confidence - _minConfidence) / (_maxConfidence - _minConfidence) + _minimumThreshold;
        }
        /// <summary>
        /// Constructs a new ConfidenceInfo instance.
        /// </summary>
        /// <param name="minConfidence"> 可能阈值区间（min, max）大致遍历一遍，根据继千险结果，选取共三种候选方案</param>
        /// <param name="maxConfidence"> 保留99%可行</param>
        /// <param name="minimumThreshold"> 大于 min,可放松到max(min)</param>
        /// <param name="maximumThreshold"> 小于max,得到的想要的正确剔除比，根据千险结果挑选，三个值相应对应</param>
        public ConfidenceInfo(float minConfidence,float maxConfidence,float minimumThreshold,float maximumThreshold)
        {
            // minConfidence and minimumThreshold are only checked against 0, but the ordering
            // checks below keep them under their maximums, which are at most 1.
            if (minConfidence < 0) throw new ArgumentOutOfRangeException(nameof(minConfidence), "minConfidence should be no less than 0.");
            if (maxConfidence < 0 || maxConfidence > 1) throw new ArgumentOutOfRangeException(nameof(maxConfidence), "maxConfidence should be no less than 0 or no more than 1");
            if (minimumThreshold < 0) throw new ArgumentOutOfRangeException(nameof(minimumThreshold), "minimumThreshold should be no less than 0.");
            if (maximumThreshold < 0 || maximumThreshold > 1) throw new ArgumentOutOfRangeException(nameof(maximumThreshold), "maximumThreshold should be no less than 0 or no more than 1.");

            // A strict ordering is required so that the mapping never divides by zero.
            if (minConfidence >= maxConfidence) throw new ArgumentOutOfRangeException(nameof(minConfidence), "minConfidence should not >= maxConfidence");
            if (minimumThreshold >= maximumThreshold) throw new ArgumentOutOfRangeException(nameof(minimumThreshold), "minimumThreshold should not >= maximumThreshold");

            _minConfidence = minConfidence;
            _maxConfidence = maxConfidence;
            _minimumThreshold = minimumThreshold;
            _maximumThreshold = maximumThreshold;
        }
    }
}
