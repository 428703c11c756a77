using System;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// Where a molded network input came from: a point (x, y) of the image lies at
    /// u = OffsetX + (x - SourceRect.Left) * ScaleX, v = OffsetY + (y - SourceRect.Top) * ScaleY
    /// of the network input. ImageRegion is the part of the image the input shows.
    /// </summary>
    public class MoldedImageMetas
    {
        public MoldedImageMetas(Rect sourceRect, Rect imageRegion, float scaleX, float scaleY, float offsetX, float offsetY, int netImgWidth, int netImgHeight, int netImgInputChannels)
        {
            SourceRect = sourceRect;
            ImageRegion = imageRegion;
            ScaleX = scaleX;
            ScaleY = scaleY;
            OffsetX = offsetX;
            OffsetY = offsetY;
            NetImgWidth = netImgWidth;
            NetImgHeight = netImgHeight;
            NetImgInputChannels = netImgInputChannels;
        }

        public Rect SourceRect { get; }
        public Rect ImageRegion { get; }
        public float ScaleX { get; }
        public float ScaleY { get; }
        public float OffsetX { get; }
        public float OffsetY { get; }
        public int NetImgWidth { get; }
        public int NetImgHeight { get; }
        public int NetImgInputChannels { get; set; }

        /// <summary>
        /// The image point of network-input point (u, v), kept inside ImageRegion.
        /// </summary>
        public Point2D NetToImage(float u, float v)
        {
            return new Point2D(Clamp(SourceRect.Left + (u - OffsetX) / ScaleX, ImageRegion.Left, ImageRegion.Right - 1),
                Clamp(SourceRect.Top + (v - OffsetY) / ScaleY, ImageRegion.Top, ImageRegion.Bottom - 1));
        }

        /// <summary>
        /// The image point of point (u, v) of a network output of outputWidth x outputHeight
        /// that covers the whole network input.
        /// </summary>
        public Point2D OutputToImage(float u, float v, int outputWidth, int outputHeight)
        {
            return NetToImage(u * NetImgWidth / outputWidth, v * NetImgHeight / outputHeight);
        }

        /// <summary>
        /// The image box of the network-input box (u1, v1)-(u2, v2).
        /// </summary>
        public Rect NetToImage(float u1, float v1, float u2, float v2)
        {
            int x1 = Clamp(SourceRect.Left + (u1 - OffsetX) / ScaleX, ImageRegion.Left, ImageRegion.Right);
            int y1 = Clamp(SourceRect.Top + (v1 - OffsetY) / ScaleY, ImageRegion.Top, ImageRegion.Bottom);
            int x2 = Clamp(SourceRect.Left + (u2 - OffsetX) / ScaleX, ImageRegion.Left, ImageRegion.Right);
            int y2 = Clamp(SourceRect.Top + (v2 - OffsetY) / ScaleY, ImageRegion.Top, ImageRegion.Bottom);
            return new Rect(x1, y1, Math.Max(x2 - x1, 0), Math.Max(y2 - y1, 0));
        }

        private static int Clamp(float value, int min, int max)
        {
            return Math.Min(Math.Max((int)Math.Round(value), min), Math.Max(max, min));
        }
    }
}
