/*
 * Holds one label's priority settings: a level, a non-negative weight and a min/max range. The
 * constructor checks the range before storing anything, so any instance has weight >= 0, min > 0
 * and max >= min. After construction the values can only be read.
 */
using System;
using AI.DiagSystem;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem
{
    public class LabelInfoLiver
    {
        private int _label;
        private int _priorityLevel;
        private float _priorityWeight;
        private float _priorityLevelMin;

        private float _priorityLevelMax;

        public int Label
        {
            get { return _label; }
        }

        public int PriorityLevel
        {
            get { return _priorityLevel; }
        }

        public float PriorityWeight
        {
            get { return _priorityWeight; }
        }

        public float PriorityLevelMin
        {
            get { return _priorityLevelMin; }
        }

        public float PriorityLevelMax
        {
            get { return _priorityLevelMax; }
        }

        public LabelInfoLiver(int label, int priorityLevel, float priorityWeight, float priorityLevelMin, float priorityLevelMax)
        {
            // A weight of exactly 0 passes; only negative weights are rejected.
            if (priorityWeight < 0.0f)
            {
                throw new ArgumentOutOfRangeException("priorityWeight", "PriorityWeight should be no less than 0.");
            }

            // Zero fails here as well, so the minimum must be strictly positive.
            if (priorityLevelMin <= 0.0f)
            {
                throw new ArgumentOutOfRangeException("priorityLevelMin","PriorityLevelMin should be greater than 0.");
            }

            // A max equal to the min passes: min 2.0 with max 2.0 is accepted, while min 2.0 with
            // max 1.5 throws. The message prints both values.
            if (priorityLevelMax < priorityLevelMin)
            {
                throw new ArgumentOutOfRangeException("priorityLevelMax","priorityLevelMax should be greater than PriorityLevelMin,but got: "
                    + "Max(" + priorityLevelMax.ToString() + "),Min(" + priorityLevelMin.ToString() + ").");
            }

            // Fields are assigned only after every check has passed. The label and the level are
            // stored without any check.
            _label = label;
            _priorityLevel = priorityLevel;
            _priorityWeight = priorityWeight;
            _priorityLevelMin = priorityLevelMin;
            _priorityLevelMax = priorityLevelMax;
        }
    }
}
