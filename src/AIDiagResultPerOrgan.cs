/*
 * Describes one organ found in an image: its kind, bounding box, contours, descriptions and the
 * objects detected inside it, all marked for data-contract serialization. Internal constructors
 * build an entry from a detector's organ or from an organ kind and box. AddDetectedObject then
 * appends lesions one at a time while the per-image result is assembled.
 */
using System;
using AI.Common;
using AI.DiagSystem.Workers.TaskResults;
using System.Runtime.Serialization;

namespace AI.DiagSystem
{
    [DataContract]
    public class AIDiagResultPerOrgan
    {
        private EnumOrgans _organ;
        /// <summary>
        /// Defaults are a zero rectangle and empty arrays, so a newly built instance exposes no
        /// null arrays.
        /// </summary>
        private Rect _organBoundBox = new Rect(0, 0, 0, 0);
        private Point2D[][] _organContours = new Point2D[0][];
        private IDescription[] _organDescriptions = new IDescription[0];
        private DetectedObject[] _detectedObjects = new DetectedObject[0];

        [DataMember]
        public EnumOrgans Organ
        {
            get { return _organ; } 
            set { _organ = value; } 
        }

        [DataMember]
        public Rect OrganBoundBox
        {
            get { return _organBoundBox; }
            set { _organBoundBox = value; }
        }

        [DataMember]
        public Point2D[][] OrganContours
        {
            get { return _organContours; }
            set { _organContours = value; }
        }

        [DataMember]
        public IDescription[] OrganDescriptions
        {
            get { return _organDescriptions; }
            set { _organDescriptions = value; }
        }

        [DataMember]
        public DetectedObject[] DetectedObjects
        {
            get { return _detectedObjects; }
            set { _detectedObjects = value; }
        }


        public AIDiagResultPerOrgan()
        {
            _organ = EnumOrgans.Null;
            _organBoundBox = new Rect(0,0,0,0);
            _organContours = new Point2D[0][];
            _organDescriptions = new IDescription[0];
            _detectedObjects = new DetectedObject[0];
        }

        internal AIDiagResultPerOrgan(EnumOrgans organ, Rect organBoundBox)
        {
            _organ = organ;
            _organBoundBox = organBoundBox;
            _organContours = new Point2D[0][];
            _organDescriptions = new IDescription[0];
            _detectedObjects = new DetectedObject[0];
        }

        /// <summary>
        /// Contours and descriptions are the detector organ's own arrays, not copies; detected
        /// objects start empty and are filled through AddDetectedObject.
        /// </summary>
        internal AIDiagResultPerOrgan(DetectedOrgan organ)
        {
            _organ = organ.Organ;
            _organBoundBox = organ.BoundingBox;
            _organContours = organ.Contours;
            _organDescriptions = organ.Descriptions;
            _detectedObjects = new DetectedObject[0];
        }

        /// <summary>
        /// Array.Resize creates a new array one element longer and copies the old items, so each
        /// call costs time proportional to the current count. With two objects already stored, the
        /// new one lands at index 2. Arrays obtained earlier from DetectedObjects do not see the
        /// addition.
        /// </summary>
        internal void AddDetectedObject(DetectedObject ob)
        {
            int len = _detectedObjects.Length;
            Array.Resize(ref _detectedObjects, len + 1);
            _detectedObjects[len] = ob;
        }

        /// <summary>
        /// Stores every array as given, without copying.
        /// </summary>
        public AIDiagResultPerOrgan(EnumOrgans organ, Rect organBoundBox, Point2D[][] organContours, IDescription[] descriptions, DetectedObject[] detectedObjects)
        {
            _organ = organ;
            _organBoundBox = organBoundBox;
            _organContours = organContours;
            _organDescriptions = descriptions;
            _detectedObjects = detectedObjects;
        }
    }
}
