/*
 * Holds the per-label detection counts for one organ and compares two such sets by value, so
 * images with the same organ and label counts can be grouped together.
 */
using AI.Common;
using System;
using System.Collections.Generic;

namespace AI.DiagSystem
{
    public class LabelFreqInfosPerOrgan : IEquatable<LabelFreqInfosPerOrgan>
    {

        private EnumOrgans _organ;
        private List<LabelFreqInfo> _labelFreqInfos;

        public EnumOrgans Organ { get { return _organ; } }
        public List<LabelFreqInfo> LabelFreqInfos { get { return _labelFreqInfos; } }

        public LabelFreqInfosPerOrgan(EnumOrgans organ, List<LabelFreqInfo> labelFreqInfos)
        {
            _organ = organ;
            _labelFreqInfos = labelFreqInfos;
        }

        /// <summary>
        /// Any two instances built this way are Equal, which lets images without detections share
        /// one group.
        /// </summary>
        public LabelFreqInfosPerOrgan()
        {
            _organ = EnumOrgans.Null;
            _labelFreqInfos = new List<LabelFreqInfo>();
        }

        /// <summary>
        /// Order does not matter, but the check is count plus containment, so duplicates are not
        /// matched one for one: [a, a, b] equals [a, b, b]. Containment relies on LabelFreqInfo's
        /// own equality.
        /// </summary>
        public bool Equals(LabelFreqInfosPerOrgan other)
        {
            //  check target organ
            if (_organ != other.Organ)
            {
                return false;
            }
            //  check label counts
            if (_labelFreqInfos.Count != other.LabelFreqInfos.Count)
            {
                return false;
            }
            // check label list
            foreach (LabelFreqInfo labelFreq in _labelFreqInfos)
            {
                if (!other.LabelFreqInfos.Contains(labelFreq))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
