/*
 * Holds the crop task's output: a success flag and a list of detected ultrasonic regions. It can
 * be built from ready detections or from plain rectangles, which are wrapped one by one in the
 * same order.
 */
using AI.Common;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract]
    public class TaskResultUltrasonicImageRegionSegmentation : ITaskResult<List<DetectedUltrasonicRegion>>
    {
        protected bool _succeed;
        protected List<DetectedUltrasonicRegion> _detectedUltrasonicRegion;
        public EnumTaskType TaskType
        {
            get
            {
                return EnumTaskType.UltrasonicImageRegionSegmentation;
            }
        }
        public bool Succeed
        {
            get
            {
                return _succeed;
            }
        }
        [DataMember]
        public List<DetectedUltrasonicRegion> TaskResult
        {
            get
            {
                return _detectedUltrasonicRegion;
            }
        }

        /// <summary>
        /// Gives a failed result with no regions.
        /// </summary>
        public TaskResultUltrasonicImageRegionSegmentation()
        {
            _succeed = false;
            _detectedUltrasonicRegion = new List<DetectedUltrasonicRegion>();
        }

        /// <summary>
        /// Wraps each rectangle at confidence 1.0, keeping their order; a null list throws.
        /// Example: two rectangles give two regions at indices 0 and 1, both with Label 0.
        /// </summary>
        public TaskResultUltrasonicImageRegionSegmentation(bool succeed, List<Rect> cropRects)
        {
            _succeed = succeed;
            _detectedUltrasonicRegion = new List<DetectedUltrasonicRegion>();
            foreach (Rect rect in cropRects)
            {
                _detectedUltrasonicRegion.Add(new DetectedUltrasonicRegion(rect));
            }
        }

        /// <summary>
        /// Stores the caller's list without copying.
        /// </summary>
        public TaskResultUltrasonicImageRegionSegmentation(bool succeed, List<DetectedUltrasonicRegion> detectedUltrasonicRegion)
        {
            _succeed = succeed;
            _detectedUltrasonicRegion = detectedUltrasonicRegion;
        }
    }
}
