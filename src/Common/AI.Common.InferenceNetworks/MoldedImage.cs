/*
 * Molding is set up wholly by the constructor, whose settings never change, and runs once per call
 * to Process. Process picks the region and works out a source rectangle, scales and offsets for
 * the resize mode. Then, for each input pixel, it maps the pixel's centre back into the image. If
 * the nearest image pixel lies in the allowed region and mask, it samples bilinearly there, and it
 * maps the value into DataBuffer. The returned MoldedImageMetas carry the same geometry, so
 * results can be mapped back to image pixels. DataBuffer is overwritten on each call, which is why
 * InferNetOnnxBasic copies it out.
 */
using System;

namespace AI.Common.InferenceNetworks
{
    /// <summary>
    /// Turns the region of interest of an image into a network input: the region is cut out
    /// (optionally masked by the input contours), brought to the input size by the resize mode
    /// (zero where the image does not reach), and every 8-bit value g is mapped to
    /// (g - mean) / scale and then normalised. The values land in DataBuffer, planar or
    /// interleaved by the axis order.
    /// </summary>
    public class MoldedImage
    {
        private readonly int _netImgH;
        private readonly int _netImgW;
        private readonly int _netImgC;
        private readonly EnumResizeMode _resizeMode;
        private readonly float[] _means;
        private readonly float[] _scales;
        private readonly EnumNormalizationType _normType;
        private readonly bool _reverseInputChannels;
        private readonly EnumAxisOrder _axisOrder;
        private readonly bool _useExtraBoundBoxAsRoi;
        private readonly int _roiExpandSize;
        private readonly bool _useContoursAsMask;
        private readonly int _contourMaskKernelSize;

        public MoldedImage(int netImgH, int netImgW, int netImgC, EnumResizeMode resizeMode, EnumMeanValueType meanValueType, float meanR, float meanG, float meanB,
            EnumScaleValueType scaleType, float scaleR, float scaleG, float scaleB, EnumNormalizationType normType, bool reverseInputChannels, EnumAxisOrder axisOrder,
            bool useExtraBoundBoxAsRoi, int roiExpandSize, bool useContoursAsMask, int contourMaskKernelSize)
        {
            _netImgH = netImgH;
            _netImgW = netImgW;
            _netImgC = netImgC;
            _resizeMode = resizeMode;
            // The means are zero unless the type is MeanValue, in which case the default mapping
            // only divides by the scale.
            _means = meanValueType == EnumMeanValueType.MeanValue ? new[] { meanR, meanG, meanB } : new float[3];
            // Divide uses the given scales, FixScaler divides by 255, and any other type divides
            // by 1. For example, FixScaler with zero means maps 255 to 1.
            _scales = scaleType == EnumScaleValueType.Divide ? new[] { scaleR, scaleG, scaleB }
                : scaleType == EnumScaleValueType.FixScaler ? new[] { 255f, 255f, 255f } : new[] { 1f, 1f, 1f };
            _normType = normType;
            _reverseInputChannels = reverseInputChannels;
            _axisOrder = axisOrder;
            _useExtraBoundBoxAsRoi = useExtraBoundBoxAsRoi;
            _roiExpandSize = roiExpandSize;
            _useContoursAsMask = useContoursAsMask;
            _contourMaskKernelSize = contourMaskKernelSize;
            DataBuffer = new float[netImgH * netImgW * netImgC];
        }

        /// <summary>
        /// The last molded input, H * W * C values.
        /// </summary>
        public float[] DataBuffer { get; }

        public MoldedImageMetas Process(InferenceNetworkInputImage image)
        {
            RawImage raw = image.Image;
            var imageRect = new Rect(0, 0, raw.Width, raw.Height);
            Rect roi = _useExtraBoundBoxAsRoi ? image.ExtraBoundingBox : image.ROI;
            // The region grows by _roiExpandSize on every side and is clipped to the image: a 20
            // by 20 region at (10, 10) with 5 becomes 30 by 30 at (5, 5).
            roi = ContourHelper.Intersect(new Rect(roi.Left - _roiExpandSize, roi.Top - _roiExpandSize, roi.Width + 2 * _roiExpandSize, roi.Height + 2 * _roiExpandSize), imageRect);
            // A region left with no area after clipping falls back to the whole image.
            if (roi.Area <= 0)
            {
                roi = imageRect;
            }

            // The source rectangle that fills the input, its scale and its offset in the input.
            Rect source = roi;
            // Resize stretches each axis on its own.
            float scaleX = (float)_netImgW / roi.Width;
            float scaleY = (float)_netImgH / roi.Height;
            float offsetX = 0;
            float offsetY = 0;
            if (_resizeMode == EnumResizeMode.SquareCutout)
            {
                // Example: a 100 by 60 region at (0, 20) gives a 100 by 100 source at (0, 0),
                // since (60 - 100) / 2 is -20. The source may reach past the image.
                int side = Math.Max(roi.Width, roi.Height);
                source = new Rect(roi.Left + (roi.Width - side) / 2, roi.Top + (roi.Height - side) / 2, side, side);
                scaleX = (float)_netImgW / side;
                scaleY = (float)_netImgH / side;
            }
            else if (_resizeMode != EnumResizeMode.Resize)
            {
                // The remaining modes keep the aspect ratio by taking the smaller scale, and
                // PartialResize also never enlarges.
                float scale = Math.Min(scaleX, scaleY);
                if (_resizeMode == EnumResizeMode.PartialResize)
                {
                    scale = Math.Min(scale, 1f);
                }
                scaleX = scaleY = scale;
                if (_resizeMode == EnumResizeMode.AffineMapping)
                {
                    // This centres the content. A 448 by 224 region in a 224 by 224 input gets
                    // scale 0.5 and offsetY (224 - 112) / 2 = 56, so only rows 56 to 167 are
                    // filled.
                    offsetX = (_netImgW - roi.Width * scale) / 2;
                    offsetY = (_netImgH - roi.Height * scale) / 2;
                }
            }

            // A square cutout shows the image around the region too; the other modes only the region.
            Rect region = _resizeMode == EnumResizeMode.SquareCutout ? ContourHelper.Intersect(source, imageRect) : roi;
            // With masking off or no contours, the mask is null and the whole region counts.
            bool[] mask = _useContoursAsMask && image.Contours.Length > 0 ? ContourMask(image.Contours, region) : null;
            int bytesPerPixel = raw.BytesPerPixel;
            byte[] data = raw.DataBuffer;
            var pixel = new float[3];
            for (int v = 0; v < _netImgH; v++)
            {
                for (int u = 0; u < _netImgW; u++)
                {
                    // Maps the centre of input pixel (u, v) back to image coordinates. At scale
                    // 0.5 with no offset, u = 0 lands at source.Left + 0.5, between the first two
                    // image columns.
                    float x = source.Left + (u + 0.5f - offsetX) / scaleX - 0.5f;
                    float y = source.Top + (v + 0.5f - offsetY) / scaleY - 0.5f;
                    int nx = (int)Math.Round(x);
                    int ny = (int)Math.Round(y);
                    // The nearest image pixel decides inclusion. Outside the region or mask the
                    // pixel is 0 before mapping, which ScaleMinus1ToPlus1 then turns into -1.
                    bool inside = nx >= region.Left && ny >= region.Top && nx < region.Right && ny < region.Bottom
                        && (mask == null || mask[(ny - region.Top) * region.Width + nx - region.Left]);
                    for (int c = 0; c < 3; c++)
                    {
                        // Math.Min lets an image with one byte per pixel feed its single channel
                        // to all three.
                        pixel[c] = inside ? Sample(data, raw.Width, bytesPerPixel, region, x, y, Math.Min(c, bytesPerPixel - 1)) : 0;
                    }
                    for (int c = 0; c < _netImgC; c++)
                    {
                        // A one-channel input takes the mean of the three values. Otherwise,
                        // reversing reads channel 2 - c, which swaps the first and third channels.
                        float g = _netImgC == 1 ? (pixel[0] + pixel[1] + pixel[2]) / 3 : pixel[_reverseInputChannels ? 2 - c : c];
                        // NCHW writes plane by plane; any other order keeps each pixel's channels
                        // together.
                        int index = _axisOrder == EnumAxisOrder.NCHW ? (c * _netImgH + v) * _netImgW + u : (v * _netImgW + u) * _netImgC + c;
                        DataBuffer[index] = MapValue(g, Math.Min(c, 2));
                    }
                }
            }
            return new MoldedImageMetas(source, region, scaleX, scaleY, offsetX, offsetY, _netImgW, _netImgH, _netImgC);
        }

        private float MapValue(float g, int channel)
        {
            switch (_normType)
            {
                case EnumNormalizationType.MinMax:
                    return g / 255f;
                case EnumNormalizationType.ScaleMinus1ToPlus1:
                    // Maps 0 to -1 and 255 to 1.
                    return g / 127.5f - 1f;
                default:
                    return (g - _means[channel]) / _scales[channel];
            }
        }

        /// <summary>
        /// Bilinear sample of one channel at (x, y), clamped to the region.
        /// </summary>
        private static float Sample(byte[] data, int width, int bytesPerPixel, Rect region, float x, float y, int channel)
        {
            // Clamping to the region keeps all four neighbours inside it, so the sample never
            // reads pixels beyond the region.
            x = Math.Min(Math.Max(x, region.Left), region.Right - 1);
            y = Math.Min(Math.Max(y, region.Top), region.Bottom - 1);
            int x0 = (int)x;
            int y0 = (int)y;
            int x1 = Math.Min(x0 + 1, region.Right - 1);
            int y1 = Math.Min(y0 + 1, region.Bottom - 1);
            // At x = 10.25, column 10 weighs 0.75 and column 11 weighs 0.25.
            float fx = x - x0;
            float fy = y - y0;
            float top = data[(y0 * width + x0) * bytesPerPixel + channel] * (1 - fx) + data[(y0 * width + x1) * bytesPerPixel + channel] * fx;
            float bottom = data[(y1 * width + x0) * bytesPerPixel + channel] * (1 - fx) + data[(y1 * width + x1) * bytesPerPixel + channel] * fx;
            return top * (1 - fy) + bottom * fy;
        }

        /// <summary>
        /// Which pixels of the region lie inside the filled contours, grown by the kernel size.
        /// </summary>
        private bool[] ContourMask(Point2D[][] contours, Rect region)
        {
            // The mask is indexed row by row relative to the region, matching how Process reads
            // it.
            bool[] mask = ContourHelper.FillPolygons(contours, region);
            // Each pass adds every pixel that has a set 4-neighbour in the previous mask, growing
            // it by one pixel; a kernel size of 0 keeps the plain fill.
            for (int k = 0; k < _contourMaskKernelSize; k++)
            {
                // Writing into a copy means each pass reads only the old mask, so one pass never
                // grows more than one pixel.
                var grown = (bool[])mask.Clone();
                for (int y = 0; y < region.Height; y++)
                {
                    for (int x = 0; x < region.Width; x++)
                    {
                        if (mask[y * region.Width + x])
                        {
                            continue;
                        }
                        grown[y * region.Width + x] = (x > 0 && mask[y * region.Width + x - 1]) || (x < region.Width - 1 && mask[y * region.Width + x + 1])
                            || (y > 0 && mask[(y - 1) * region.Width + x]) || (y < region.Height - 1 && mask[(y + 1) * region.Width + x]);
                    }
                }
                mask = grown;
            }
            return mask;
        }
    }
}
