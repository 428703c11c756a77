/*
 * Describes one detected organ: scan part, organ, confidence, bounding box, outline contours and
 * descriptions, with the organ's enum value as its label. Detections of the same organ can be
 * merged into one object through AddContour and AddContours, which append outlines, keep the lower
 * confidence and widen the box to cover both.
 */
using AI.Common;
using System;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskResults
{
    [DataContract, KnownType(typeof(DetectedOrgan))]
    public class DetectedOrgan : IDetectedObject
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

        /// <summary>
        /// Derived from the organ, so it has no setter and no DataMember.
        /// </summary>
        public int Label
        {
            get
            {
                return (int)_organ;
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
            get
            {
                return _contours;
            }
            set
            {
                _contours = value;
            }
        }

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
        /// <summary>
        /// These initializers run before any constructor body, and each constructor then sets both
        /// fields again.
        /// </summary>
        private Point2D[][] _contours = new Point2D[0][];
        private IDescription[] _descriptions = new IDescription[0];

        #region constructor

        /// <summary>
        /// Stores both arrays as passed; a null contours array makes later AddContour or
        /// AddContours calls throw when they read its Length.
        /// </summary>
        public DetectedOrgan(EnumScanParts scanpart, EnumOrgans organ, float confidence, Rect boundingBox, Point2D[][] contours, IDescription[] descriptions)
        {
            _scanPart = scanpart;
            _organ = organ;
            _confidence = confidence;
            _boundingBox = boundingBox;
            _contours = contours;
            _descriptions = descriptions;
        }

        public DetectedOrgan(EnumScanParts scanpart, EnumOrgans organ, float confidence, Rect boundingBox, Point2D[][] contours)
        {
            _scanPart = scanpart;
            _organ = organ;
            _confidence = confidence;
            _boundingBox = boundingBox;
            _contours = contours;
            _descriptions = new IDescription[0];
        }

        /// <summary>
        /// Starts with no contours, so the first AddContour replaces this bounding box rather than
        /// widening it.
        /// </summary>
        public DetectedOrgan(EnumScanParts scanpart, EnumOrgans organ, float confidence, Rect boundingBox)
        {
            _scanPart = scanpart;
            _organ = organ;
            _confidence = confidence;
            _boundingBox = boundingBox;
            _contours = new Point2D[0][];
            _descriptions = new IDescription[0];
        } 

        #endregion constructor

        /// <summary>
        /// Adds one outline. The confidence becomes the lower of the two even for the first
        /// outline, so the constructor's value acts as a ceiling. With no outlines yet the given
        /// box replaces the current one; otherwise the box becomes the union. Example: current Left
        /// 10, Top 20, Right 40, Bottom 60 and new Left 0, Top 30, Right 20, Bottom 80 give Rect(0,
        /// 20, 40, 60).
        /// </summary>
        public void AddContour(float confidence, Rect boundingBox, Point2D[] contour)
        {
            _confidence = Math.Min(_confidence, confidence);
            if (_contours.Length == 0)
            {
                Array.Resize(ref _contours, 1);
                _contours[0] = contour;
                _boundingBox = boundingBox;
            }
            else
            {
                int orignalLength = _contours.Length;
                Array.Resize(ref _contours, 1 + orignalLength);
                _contours[orignalLength] = contour;
                int left = Math.Min(_boundingBox.Left, boundingBox.Left);
                int right = Math.Max(_boundingBox.Right, boundingBox.Right);
                int top = Math.Min(_boundingBox.Top, boundingBox.Top);
                int bottom = Math.Max(_boundingBox.Bottom, boundingBox.Bottom);
                _boundingBox = new Rect(left, top, right - left, bottom - top);
            }
        }

        /// <summary>
        /// Same merge as AddContour for a batch of outlines, copied one by one after the existing
        /// ones. An empty batch still lowers the confidence, and with no outlines yet it still
        /// replaces the box; a null batch throws on Length.
        /// </summary>
        public void AddContours(float confidence, Rect boundingBox, Point2D[][] contours)
        {
            _confidence = Math.Min(_confidence, confidence);
            int contourLength = contours.Length;
            if (_contours.Length == 0)
            {
                Array.Resize(ref _contours, contourLength);
                for(int i = 0; i< contourLength; i++)
                {
                    _contours[i] = contours[i];
                }
                _boundingBox = boundingBox;
            }
            else
            {
                int orignalLength = _contours.Length;
                // Example: 2 existing and 3 new outlines give length 5, with the new ones at
                // indices 2 to 4.
                Array.Resize(ref _contours, contourLength + orignalLength);
                for (int i = 0; i < contourLength; i++)
                {
                    _contours[i + orignalLength] = contours[i];
                }
                int left = Math.Min(_boundingBox.Left, boundingBox.Left);
                int right = Math.Max(_boundingBox.Right, boundingBox.Right);
                int top = Math.Min(_boundingBox.Top, boundingBox.Top);
                int bottom = Math.Max(_boundingBox.Bottom, boundingBox.Bottom);
                _boundingBox = new Rect(left, top, right - left, bottom - top);
            }
        }
    }
}
