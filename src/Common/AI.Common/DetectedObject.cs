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

        public int Label { get; }
        public float Confidence { get; }
        public Rect BoundingBox { get; }
        public Point2D[][] Contours { get; }
        public IDescription[] Descriptions { get; }
    }
}
