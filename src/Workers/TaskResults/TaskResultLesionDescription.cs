/*
 * Holds the output of the lesion description task: a success flag and a list of maps from each
 * detected organ to its lesions, each paired with its descriptions.
 */
using AI.Common;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultLesionDescription : ITaskResult<List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>>
    {
        protected bool _succeed;
        protected List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> _lesions;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.LesionDescription;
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
        /// Only this list is serialized; the success flag is not, so it reads false after
        /// deserialization.
        /// </summary>
        [DataMember]
        public List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> TaskResult
        {
            get
            {
                return _lesions;
            }
        }

        /// <summary>
        /// Stores the caller's list reference without copying, so later edits to it show in
        /// TaskResult.
        /// </summary>
        public TaskResultLesionDescription(bool succeed, List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> lesions)
        {
            _succeed = succeed;
            _lesions = lesions;
        }
    }
}
