/*
 * Records one ultrasonic image region found in a frame as a bounding box with a confidence. It has
 * a single class, so Label is fixed at 0, and contours stay an empty array.
 */
using AI.Common;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract, KnownType(typeof(DetectedUltrasonicRegion))]
    public class DetectedUltrasonicRegion : IDetectedObject
    {
        public int Label
        {
            get
            {
                return 0;
            }
        }

        private float _confidence;
        [DataMember]
        public float Confidence
        {
            get
            {
                return _confidence;
            }

            set
            {
                _confidence = value;
            }
        }
        private Rect _boundingBox;
        [DataMember]
        public Rect BoundingBox
        {
            get
            {
                return _boundingBox;
            }
            set
            {
                _boundingBox = value;
            }
        }

        [DataMember]
        public Point2D[][] Contours
        {
            get { return _contours; }
            private set { _contours = value; }
        }

        private Point2D[][] _contours = new Point2D[0][];

        /// <summary>
        /// Used for regions given only as rectangles, which get full confidence 1.0.
        /// </summary>
        public DetectedUltrasonicRegion(Rect ultrasonicRegion)
        {
            _boundingBox = ultrasonicRegion;
            _confidence = 1.0f;
        }

        /// <summary>
        /// Stores the confidence as given, with no range check.
        /// </summary>
        public DetectedUltrasonicRegion(Rect ultrasonicRegion, float confidence)
        {
            _boundingBox = ultrasonicRegion;
            _confidence = confidence;
        }
    }
}
