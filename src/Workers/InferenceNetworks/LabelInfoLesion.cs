using System;

namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// A class describes all the information for a specific label in a specific
    /// inference network. This version is used to avoid defining a lot of enums.
    /// </summary>
    public class LabelInfoLesion
    {
        private int _label;
        private int _priorityLevel;
        private float _priorityWeight;
        private float _priorityLevelMin;
        private float _priorityLevelMax;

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
        /// Constructs a new LabelInfoLesion instance.
        /// </summary>
        /// <param name="label">The actual label.</param>
        /// <param name="priorityLevel">The priority level of this label.</param>
        /// <param name="priorityWeight">The priority weight of this label.</param>
        /// <param name="priorityLevelMin">The minimum priority level.</param>
        /// <param name="priorityLevelMax">The maximum priority level.</param>
        public LabelInfoLesion(int label, int priorityLevel, float priorityWeight, float priorityLevelMin, float priorityLevelMax)
        {
            // These are the same numeric rules as in LabelInfo, without the enum checks;
            // priorityLevel is not range-checked.
            if (priorityWeight < 0) throw new ArgumentOutOfRangeException(nameof(priorityWeight), "PriorityWeight should be no less than 0.");
            if (priorityLevelMin <= 0) throw new ArgumentOutOfRangeException(nameof(priorityLevelMin), "PriorityLevelMin should be greater than 0.");
            // Equal min and max values pass this check.
            if (priorityLevelMax < priorityLevelMin) throw new ArgumentOutOfRangeException(nameof(priorityLevelMax), "priorityLevelMax should be greater than PriorityLevelMin,but got: Max(" + priorityLevelMax + "),Min(" + priorityLevelMin + ").");
            _label = label;
            _priorityLevel = priorityLevel;
            _priorityWeight = priorityWeight;
            _priorityLevelMin = priorityLevelMin;
            _priorityLevelMax = priorityLevelMax;
        }
    }
}
