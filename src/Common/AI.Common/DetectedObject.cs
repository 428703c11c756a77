using System.Runtime.Serialization;

namespace AI.Common
{
    /// <summary>
    /// What a network reports for one found object.
    /// </summary>
    public interface IDetectedObject
    {
        int Label { get; }
        float Confidence { get; }
        Rect BoundingBox { get; }
        Point2D[][] Contours { get; }
    }

    /// <summary>
    /// A plain detected object: label, confidence, box in image pixels, contours (each an
    /// ordered closed polygon) and the descriptions of the object.
    /// </summary>
    [DataContract]
    public class DetectedObject : IDetectedObject
    {
        public DetectedObject(int label, float confidence, Rect boundingBox, Point2D[][] contours)
            : this(label, confidence, boundingBox, contours, new IDescription[0])
        {
        }

        public DetectedObject(int label, float confidence, Rect boundingBox, Point2D[][] contours, IDescription[] descriptions)
        {
            Label = label;
            Confidence = confidence;
            BoundingBox = boundingBox;
            Contours = contours ?? new Point2D[0][];
            Descriptions = descriptions ?? new IDescription[0];
        }

        [DataMember]
        public int Label { get; private set; }
        [DataMember]
        public float Confidence { get; private set; }
        [DataMember]
        public Rect BoundingBox { get; private set; }
        [DataMember]
        public Point2D[][] Contours { get; private set; }
        [DataMember]
        public IDescription[] Descriptions { get; private set; }
    }
}
