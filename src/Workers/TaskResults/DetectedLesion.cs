/*
 * Describes one detected lesion: where it was found (scan part, organ), what it is (lesion type,
 * label, confidence), a priority score with its level bounds, a bounding box and outline contours.
 * DetectedLesionWithDescription pairs a lesion with descriptions and forwards each detection
 * property to the wrapped lesion, so both types can be read through IDetectedObject.
 */
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract, KnownType(typeof(DetectedLesion))]
    public class DetectedLesion : IDetectedObject
    {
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
        private EnumOrgans _organ;
        [DataMember]
        public EnumOrgans Organ
        {
            get
            {
                return _organ;
            }
            set
            {
                _organ = value;
            }
        }
        private EnumLesionType _lesionType;
        [DataMember]
        public EnumLesionType LesionType
        {
            get
            {
                return _lesionType;
            }
            set
            {
                _lesionType = value;
            }
        }
        /// <summary>
        /// The three priority values carry no DataMember, so a deserialized lesion has them at 0,
        /// since DataContractSerializer runs no constructor.
        /// </summary>
        private float _priorityScore;
        public float PriorityScore
        {
            get
            {
                return _priorityScore;
            }
            set
            {
                _priorityScore = value;
            }
        }
        private float _priorityLevelMin;
        public float PriorityLevelMin
        {
            get
            {
                return _priorityLevelMin;
            }
            set
            {
                _priorityLevelMin = value;
            }
        }
        private float _priorityLevelMax;
        public float PriorityLevelMax
        {
            get
            {
                return _priorityLevelMax;
            }
            set
            {
                _priorityLevelMax = value;
            }
        }
        /// <summary>
        /// Stored as given, unlike the organ and scan part types, whose Label is cast from their
        /// enum.
        /// </summary>
        private int _label;
        [DataMember]
        public int Label
        {
            get
            {
                return _label;
            }
            set
            {
                _label = value;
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

        /// <summary>
        /// An empty outer array means no contours; the short constructor sets that rather than
        /// null.
        /// </summary>
        private Point2D[][] _contours;

        [DataMember]
        public Point2D[][] Contours
        {
            get
            {
                return _contours;
            }
            set
            {
                _contours = value;
            }
        }

        #region constructor

        /// <summary>
        /// Leaves the contours as an empty array, so readers can take Contours.Length without a
        /// null check.
        /// </summary>
        public DetectedLesion(EnumScanParts scanpart, EnumOrgans organ, EnumLesionType lesionType, int label, float confidence, float priorityScore, float priorityLevelMin, float priorityLevelMax, Rect boundingbox)
        {
            _scanPart = scanpart;
            _organ = organ;
            _lesionType = lesionType;
            _label = label;
            _confidence = confidence;
            _priorityScore = priorityScore;
            _priorityLevelMin = priorityLevelMin;
            _priorityLevelMax = priorityLevelMax;
            _boundingBox = boundingbox;
            _contours = new Point2D[0][];
        }
        /// <summary>
        /// Stores the contours array as passed, so a null argument or the caller's later edits to
        /// the array show through Contours.
        /// </summary>
        public DetectedLesion(EnumScanParts scanpart, EnumOrgans organ, EnumLesionType lesionType, int label, float confidence, float priorityScore, float priorityLevelMin, float priorityLevelMax, Rect boundingbox, Point2D[][] contours)
        {
            _scanPart = scanpart;
            _organ = organ;
            _lesionType = lesionType;
            _label = label;
            _confidence = confidence;
            _priorityScore = priorityScore;
            _priorityLevelMin = priorityLevelMin;
            _priorityLevelMax = priorityLevelMax;
            _boundingBox = boundingbox;
            _contours = contours;
        }

        #endregion constructor
    }

    /// <summary>
    /// Only Lesion and Descriptions are data members; the forwarded properties below carry no data
    /// of their own and are read from the lesion after deserialization.
    /// </summary>
    [DataContract, KnownType(typeof(DetectedLesionWithDescription))]
    public class DetectedLesionWithDescription : IDetectedObject
    {
        private DetectedLesion _lesion;
        [DataMember]
        public DetectedLesion Lesion
        {
            get
            {
                return _lesion;
            }
            set
            {
                _lesion = value;
            }
        }
        private IDescription[] _descriptions;
        [DataMember]
        public IDescription[] Descriptions
        {
            get
            {
                return _descriptions;
            }
            set
            {
                _descriptions = value;
            }
        }

        #region IDiagResultObj

        /// <summary>
        /// Each forwarding property reads the wrapped lesion on every call, so a null lesion makes
        /// them throw NullReferenceException and later changes to the lesion show here. LesionType
        /// is reached only through Lesion.
        /// </summary>
        public EnumScanParts ScanPart => _lesion.Scanpart;

        public EnumOrgans Organ => _lesion.Organ;

        public float PriorityScore => _lesion.PriorityScore;

        public float PriorityLevelMin => _lesion.PriorityLevelMin;

        public float PriorityLevelMax => _lesion.PriorityLevelMax;

        public int Label =>_lesion.Label;

        public float Confidence => _lesion.Confidence;

        public Rect BoundingBox => _lesion.BoundingBox;

        public Point2D[][] Contours => _lesion.Contours;

        #endregion IDiagResultObj

        #region constructor

        /// <summary>
        /// Neither argument is checked or copied.
        /// </summary>
        public DetectedLesionWithDescription(DetectedLesion lesion, IDescription[] descriptions)
        {
            _lesion = lesion;
            _descriptions = descriptions;
        }

        #endregion constructor
    }
}
