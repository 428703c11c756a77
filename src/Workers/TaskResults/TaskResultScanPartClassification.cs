/*
 * Holds the output of scan part classification: a success flag and the list of classified scan
 * parts, with its TaskType fixed to ScanPartClassification.
 */
using AI.DiagSystem.Workers.Tasks;
using AI.Common;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultScanPartClassification : ITaskResult<List<DetectedScanPart>>
    {
        protected bool _succeed;
        protected List<DetectedScanPart> _scanparts;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.ScanPartClassification;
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
        /// The only serialized member; Succeed reads false on a deserialized result.
        /// </summary>
        [DataMember]
        public List<DetectedScanPart> TaskResult
        {
            get
            {
                return _scanparts;
            }
        }

        #region constructor
        /// <summary>
        /// Gives a failed result with an empty list, so TaskResult is never null after this
        /// constructor.
        /// </summary>
        public TaskResultScanPartClassification()
        {
            _succeed = false;
            _scanparts = new List<DetectedScanPart>();
        }
        /// <summary>
        /// Keeps the caller's list reference, so later edits to it show in TaskResult.
        /// </summary>
        public TaskResultScanPartClassification(bool succeed, List<DetectedScanPart> scanparts)
        {
            _succeed = succeed;
            _scanparts = scanparts;
        } 
        #endregion constructor
    }
}
