using System;

namespace AI.Common
{
    /// <summary>
    /// One image handed to a network: the whole frame, the region of interest the network looks
    /// at, the confidence of what that region was found as, the contours of that finding, and
    /// the ultrasound region of the frame (ExtraBoundingBox). The frame is not owned: Dispose
    /// only lets go of the references.
    /// </summary>
    public class InferenceNetworkInputImage : IDisposable
    {
        public InferenceNetworkInputImage(RawImage image, Rect roi, float confidence)
            : this(image, roi, confidence, new Point2D[0][], new Rect(0, 0, image.Width, image.Height))
        {
        }

        public InferenceNetworkInputImage(RawImage image, Rect roi, float confidence, Point2D[][] contours, Rect extraBoundingBox)
        {
            Image = image;
            ROI = roi;
            Confidence = confidence;
            Contours = contours ?? new Point2D[0][];
            ExtraBoundingBox = extraBoundingBox;
            ExtraContours = new Point2D[0][];
        }

        public RawImage Image { get; private set; }
        public Rect ROI { get; }
        public float Confidence { get; }
        public Point2D[][] Contours { get; private set; }
        public Rect ExtraBoundingBox { get; }
        /// <summary>
        /// Contours of other findings in the same frame (e.g. the carotid arteries beside a
        /// thyroid), set by the task that builds the input.
        /// </summary>
        public Point2D[][] ExtraContours { get; set; }

        public void Dispose()
        {
            Image = null;
            Contours = new Point2D[0][];
            ExtraContours = new Point2D[0][];
        }
    }
}
