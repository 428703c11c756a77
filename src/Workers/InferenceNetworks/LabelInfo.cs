using System;

namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// A class describes all the information for a specific label in a specific
    /// inference network.
    /// </summary>
    public class LabelInfo
    {
        private EnumLabelType _labelType;
        private EnumLesionType _lesionType;
        private EnumScanParts _scanPart;
        private EnumOrgans _organ;
        private int _label;
        private int _priorityLevel;
        private float _priorityWeight;
        private float _priorityLevelMin;
        private float _priorityLevelMax;

        /// <summary>
        /// The type of this label.
        /// </summary>
        public EnumLabelType LabelType
        {
            get
            {
                return _labelType;
            }
        }
        /// <summary>
        /// The lesion type of this label.
        /// </summary>
        public EnumLesionType LesionType
        {
            get
            {
                return _lesionType;
            }
        }
        /// <summary>
        /// The scanpart type of this label.
        /// </summary>
        public EnumScanParts ScanPart
        {
            get
            {
                return _scanPart;
            }
        }
        /// <summary>
        /// The organ of this label.
        /// </summary>
        public EnumOrgans Organ
        {
            get
            {
                return _organ;
            }
        }
        /// <summary>
        /// The actual label.
        /// </summary>
        public int Label
        {
            get
            {
                return _label;
            }
        }
        /// <summary>
        /// The priority level of this label.
        /// </summary>
        public int PriorityLevel
        {
            get
            {
                return _priorityLevel;
            }
        }
        /// <summary>
        /// The priority weight of this label.
        /// </summary>
        public float PriorityWeight
        {
            get
            {
                return _priorityWeight;
            }
        }
        /// <summary>
        /// The minimum priority level.
        /// </summary>
        public float PriorityLevelMin
        {
            get
            {
                return _priorityLevelMin;
            }
        }
        /// <summary>
        /// The maximum priority level.
        /// </summary>
        public float PriorityLevelMax
        {
            get
            {
                return _priorityLevelMax;
            }
        }
        /// <summary>
        /// Constructs a new LabelInfo instance.
        /// </summary>
        /// <param name="labelType">The type of this label,which should be ImageLabel(if this LabelInfo was used for ImageLabelData)/RoiLabel(if this LabelInfo was used for RoiLabelData)/OrganLabel（if this LabelInfo was used for OrganInfo) but not DefaultLabel.</param>
        /// <param name="lesionType">The lesion type of this label, which should not be FocalLesion(if this LabelInfo was used for ImageLabelData)/FocalLesion(if this LabelInfo was used for RoiLabelData)/NoObviousAbnormality(if this LabelInfo was used for OrganLabelData).</param>
        /// <param name="scanpart">The scanpart of this label,which should be ScanParts but not null/NoObviousAbnormality(if this LabelInfo was used for OrganLabelData).</param>
        /// <param name="organ">The organ of this label,which should be Organs but not null.</param>
        /// <param name="label">The actual label.</param>
        /// <param name="priorityLevel">The priority level of this label.</param>
        /// <param name="priorityWeight">The priority weight of this label.</param>
        /// <param name="priorityLevelMin">The minimum priority level.</param>
        /// <param name="priorityLevelMax">The maximum priority level.</param>
        public LabelInfo(EnumLabelType labelType, EnumLesionType lesionType, EnumScanParts scanpart, EnumOrgans organ, int label, int priorityLevel, float priorityWeight, float priorityLevelMin, float priorityLevelMax)
        {
            // DefaultLabel is not rejected outright; only the pairing of DefaultLabel with
            // FocalLesion throws.
            if (labelType == EnumLabelType.DefaultLabel && lesionType == EnumLesionType.FocalLesion) throw new ArgumentException("LesionType should not be FocalLesion while labelType is DefaultLabel", nameof(lesionType));
            if (labelType == EnumLabelType.ImageLabel && lesionType == EnumLesionType.FocalLesion) throw new ArgumentException("LesionType should not be FocalLesion while labelType is ImageLabel", nameof(lesionType));
            // Only RoiLabel may use FocalLesion, and OrganLabel must use NoObviousAbnormality;
            // ImageLabel may use any other lesion type.
            if (labelType == EnumLabelType.RoiLabel && lesionType != EnumLesionType.FocalLesion) throw new ArgumentException("LesionType should be FocalLesion while labelType is RoiLabel", nameof(lesionType));
            if (labelType == EnumLabelType.OrganLabel && lesionType != EnumLesionType.NoObviousAbnormality) throw new ArgumentException("LesionType should be NoObviousAbnormality while labelType is OrganLabel", nameof(lesionType));
            // This passes the literal text "scanPart" rather than nameof(scanpart), whose spelling
            // differs.
            if (scanpart == EnumScanParts.Null) throw new ArgumentException("ScanPart should not be Null in the constructor of a LabelInfo instance.", "scanPart");
            if (organ == EnumOrgans.Null) throw new ArgumentException("Organ should not be Null in the constructor of a LabelInfo instance.", nameof(organ));
            // A weight of zero is allowed.
            if (priorityWeight < 0) throw new ArgumentOutOfRangeException(nameof(priorityWeight), "PriorityWeight should be no less than 0.");
            // The minimum must be strictly positive, but priorityLevel itself is not checked
            // against the min–max range.
            if (priorityLevelMin <= 0) throw new ArgumentOutOfRangeException(nameof(priorityLevelMin), "PriorityLevelMin should be greater than 0.");
            // Max may equal Min despite the message wording, so a zero-width range is accepted.
            if(priorityLevelMax < priorityLevelMin) throw new ArgumentOutOfRangeException(nameof(priorityLevelMax), "priorityLevelMax should be greater than PriorityLevelMin,but got: Max(" + priorityLevelMax + "),Min(" + priorityLevelMin + ").");
            _labelType = labelType;
            _lesionType = lesionType;
            _scanPart = scanpart;
            _organ = organ;
            _label = label;
            _priorityLevel = priorityLevel;
            _priorityWeight = priorityWeight;
            _priorityLevelMin = priorityLevelMin;
            _priorityLevelMax = priorityLevelMax;
        }
    }
}
