/*
 * Holds the output of lesion contour segmentation: a success flag and a list of maps from each
 * detected organ to the lesions found in it.
 */
using AI.Common;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultLesionContourSegmentation : ITaskResult<List<Dictionary<DetectedOrgan, List<DetectedLesion>>>>
    {
        protected bool _succeed;
        protected List<Dictionary<DetectedOrgan, List<DetectedLesion>>> _lesions;

        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.LesionContourSegmentation;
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
        /// The only data member; Succeed and TaskType are not serialized, so a deserialized result
        /// reports Succeed as false.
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
        /// Keeps the caller's list as given, with no null check or copy.
        /// </summary>
        public TaskResultLesionContourSegmentation(bool succeed, List<Dictionary<DetectedOrgan, List<DetectedLesion>>> lesions)
        {
            _succeed = succeed;
            _lesions = lesions;
        }
    }
}
