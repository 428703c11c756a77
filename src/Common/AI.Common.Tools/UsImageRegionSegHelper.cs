using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.Common.Tools
{
    /// <summary>
    /// Finds the ultrasound picture inside a screen frame.
    /// </summary>
    public static class UsImageRegionSegHelper
    {
        /// <summary>Gray values up to this are the dark screen background.</summary>
        private const int _darkThreshold = 10;
        /// <summary>The frame is looked at on a grid of at most this many cells per side.</summary>
        private const int _gridSize = 256;

        /// <summary>
        /// The rectangle of the ultrasound picture: the box of the largest connected area that is
        /// not dark, so that the dark background and the text and rulers around the picture are
        /// left out. The whole frame when nothing stands out.
        /// </summary>
        public static void CropWithCvCore(RawImage image, ref Rect region)
        {
            int step = Math.Max(1, (Math.Max(image.Width, image.Height) + _gridSize - 1) / _gridSize);
            int gridW = (image.Width + step - 1) / step;
            int gridH = (image.Height + step - 1) / step;
            var classes = new int[gridW * gridH];
            for (int gy = 0; gy < gridH; gy++)
            {
                for (int gx = 0; gx < gridW; gx++)
                {
                    int offset = (gy * step * image.Width + gx * step) * image.BytesPerPixel;
                    int gray = image.ColorType == EnumColorType.Gray16 ? image.DataBuffer[offset + 1]
                        : (image.DataBuffer[offset] + image.DataBuffer[offset + 1] + image.DataBuffer[offset + 2]) / 3;
                    classes[gy * gridW + gx] = gray > _darkThreshold ? 0 : -1;
                }
            }

            var best = new Rect(0, 0, image.Width, image.Height);
            int[] regions = ContourHelper.LabelRegions(classes, gridW, gridH, out List<int> sizes, out _);
            if (sizes.Count > 0)
            {
                // The box of the largest 8-connected bright area, in frame pixels.
                int largest = sizes.IndexOf(sizes.Max());
                int minX = gridW, minY = gridH, maxX = 0, maxY = 0;
                for (int cell = 0; cell < regions.Length; cell++)
                {
                    if (regions[cell] == largest)
                    {
                        minX = Math.Min(minX, cell % gridW);
                        minY = Math.Min(minY, cell / gridW);
                        maxX = Math.Max(maxX, cell % gridW);
                        maxY = Math.Max(maxY, cell / gridW);
                    }
                }
                int right = Math.Min((maxX + 1) * step, image.Width);
                int bottom = Math.Min((maxY + 1) * step, image.Height);
                best = new Rect(minX * step, minY * step, right - minX * step, bottom - minY * step);
            }
            region = best;
        }
    }
}
