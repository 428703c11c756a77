/*
 * Records a scan part classification: the scan part, its confidence and the region it refers to,
 * with the scan part's enum value as label. It carries no contours, only an empty array, so
 * IDetectedObject readers can walk Contours without a null check.
 */
using AI.Common;
using System.Runtime.Serialization;


namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract, KnownType(typeof(DetectedScanPart))]
    public class DetectedScanPart : IDetectedObject
    {
        #region properties
        private EnumScanParts _scanPart;
        [DataMember]
        public EnumScanParts Scanpart
        {
            get
            {
                return _scanPart;
            }
            set
            {
                _scanPart = value;
            }
        }

        /// <summary>
        /// Computed from the scan part, so it is not serialized and follows any change made through
        /// Scanpart.
        /// </summary>
        public int Label
        {
            get
            {
                return (int)_scanPart;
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
        /// <summary>
        /// Always empty. Only deserialization sets it, with the empty array that was serialized.
        /// </summary>
        private Point2D[][] _contours = new Point2D[0][];
        #endregion properties

        /// <summary>
        /// The region argument becomes the bounding box; contours keep their empty initializer.
        /// </summary>
        public DetectedScanPart(EnumScanParts scanpart, float confidence, Rect ultrasonicRegion)
        {
            _scanPart = scanpart;
            _confidence = confidence;
            _boundingBox = ultrasonicRegion;
        }
    }
}
