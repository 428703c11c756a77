using System;

namespace AI.DiagSystem
{
    /// <summary>
    /// 최종 Deep artn 결과에서 Label 고윳값 별 빈도 정보를 저장하는 class로서,
    /// Non-suspicious label로 판독된 bbox 정보는 제외, Non-floating type의 structure로 value임을 유의
    /// </summary>
    public struct LabelFreqInfo : IEquatable<LabelFreqInfo>
    {
        /// <summary>
        /// Immutable pair; equality compares both label and frequency.
        /// </summary>
        private int _label;     public int Label        { get { return _label; } }
        private int _frequency; public int Frequency    { get { return _frequency; } }

        public LabelFreqInfo(int label, int frequency)
        {
            _label     = label;
            _frequency = frequency;
        }

        /// <summary>
        /// Object.Equals and GetHashCode are not overridden, so boxed comparisons and hashing do
        /// not use this method.
        /// </summary>
        public bool Equals(LabelFreqInfo other)
        {
            if ((_label == other.Label) && (_frequency == other.Frequency))
                return true;

            return false;
        }
    }
}
