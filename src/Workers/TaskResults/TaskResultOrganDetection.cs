/*
 * Holds the output of organ detection: a success flag and a list of organ lists, with its TaskType
 * fixed to OrganDetection.
 */
using AI.Common;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultOrganDetection : ITaskResult<List<List<DetectedOrgan>>>
    {
        protected bool _succeed;
        protected List<List<DetectedOrgan>> _organs;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.OrganDetection;
            }
        }
        public bool Succeed
        {
            get
            {
                return _succeed;
            }
        }

        /// <summary>
        /// Serialized alone; Succeed is not a data member.
        /// </summary>
        [DataMember]
        public List<List<DetectedOrgan>> TaskResult
        {
            get
            {
                return _organs;
            }
        }

        #region constructor
        /// <summary>
        /// Gives a failed result with an empty list, so callers can iterate TaskResult without a
        /// null check.
        /// </summary>
        public TaskResultOrganDetection()
        {
            _succeed = false;
            _organs = new List<List<DetectedOrgan>>();
        }

        /// <summary>
        /// Stores the caller's list as is, without a copy.
        /// </summary>
        public TaskResultOrganDetection(bool succeed, List<List<DetectedOrgan>> organs)
        {
            _succeed = succeed;
            _organs = organs;
        }
        #endregion constructor
    }
}
