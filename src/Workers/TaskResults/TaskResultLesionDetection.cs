/*
 * Holds the output of lesion detection: a success flag and a list of maps from each detected organ
 * to the lesions detected in it.
 */
using AI.Common;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultLesionDetection : ITaskResult<List<Dictionary<DetectedOrgan, List<DetectedLesion>>>>
    {
        protected bool _succeed;
        protected List<Dictionary<DetectedOrgan, List<DetectedLesion>>> _lesions;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.LesionDetection;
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
        /// The only data member; the organ keys are compared by reference, since DetectedOrgan
        /// keeps default equality.
        /// </summary>
        [DataMember]
        public List<Dictionary<DetectedOrgan, List<DetectedLesion>>> TaskResult
        {
            get
            {
                return _lesions;
            }
        }

        /// <summary>
        /// Takes the list as given; null is accepted and returned by TaskResult.
        /// </summary>
        public TaskResultLesionDetection(bool succeed, List<Dictionary<DetectedOrgan, List<DetectedLesion>>> lesions)
        {
            _succeed = succeed;
            _lesions = lesions;
        }
    }
}
