/*
 * Holds the outcome of the frame similarity based correction task: a success flag and a list whose
 * entries each map a detected organ to its lesions with descriptions. Unlike the other result
 * types it has no DataContract attribute.
 */
using AI.DiagSystem.Workers.Tasks;
using AI.Common;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.TaskResults
{

    public class TaskResultFrameSimilarityBasedCorrect : ITaskResult
    {
        protected bool _succeed;
        /// <summary>
        /// DetectedOrgan does not override Equals or GetHashCode, so looking up an organ in these
        /// maps needs the same instance that was used as key.
        /// </summary>
        protected List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> _lesionsWithDescription;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.FrameSimilarityBasedCorrect;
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
        /// 带有文本说明的病灶描述
        /// </summary>
        public List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> TaskResultWithDescription
        {
            get
            {
                return _lesionsWithDescription;
            }
        }

        public TaskResultFrameSimilarityBasedCorrect(bool succeed, List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> lesionsWithDescription)
        {
            _succeed = succeed;
            _lesionsWithDescription = lesionsWithDescription;
        }

    }
}
