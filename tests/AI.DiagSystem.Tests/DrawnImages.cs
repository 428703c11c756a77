using System;
using AI.Common;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Gray test frames drawn by hand for the stand-in models (README, "Stand-in models"): a
    /// 640x480 screen, black, with the ultrasound picture at Picture (gray 20) and a white
    /// caption at the top left; organs and lesions are drawn in their gray bands.
    /// </summary>
    public class DrawnImages
    {
        public static readonly Rect Picture = new Rect(100, 60, 440, 360);
        public const int Width = 640;
        public const int Height = 480;

        private readonly byte[] _gray;

        public DrawnImages(bool withPicture = true)
        {
            _gray = new byte[Width * Height];
            if (withPicture)
            {
                Rectangle(Picture, 20);
                Rectangle(new Rect(10, 10, 40, 8), 255);
            }
        }

        public DrawnImages Rectangle(Rect rect, byte gray)
        {
            for (int y = rect.Top; y < rect.Bottom; y++)
            {
                for (int x = rect.Left; x < rect.Right; x++)
                {
                    _gray[y * Width + x] = gray;
                }
            }
            return this;
        }

        public DrawnImages Ellipse(int centerX, int centerY, int radiusX, int radiusY, byte gray)
        {
            for (int y = centerY - radiusY; y <= centerY + radiusY; y++)
            {
                for (int x = centerX - radiusX; x <= centerX + radiusX; x++)
                {
                    double dx = (x - centerX) / (double)radiusX, dy = (y - centerY) / (double)radiusY;
                    if (dx * dx + dy * dy <= 1)
                    {
                        _gray[y * Width + x] = gray;
                    }
                }
            }
            return this;
        }

        public RawImage ToImage()
        {
            var rgb = new byte[Width * Height * 3];
            for (int i = 0; i < _gray.Length; i++)
            {
                rgb[i * 3] = rgb[i * 3 + 1] = rgb[i * 3 + 2] = _gray[i];
            }
            return new RawImage(rgb, Width, Height, EnumColorType.Rgb);
        }

        /// <summary>Breast tissue (gray 60) with, optionally, a bright lesion around (300, 220).</summary>
        public static DrawnImages Breast(int lesionRadiusX = 30, int lesionRadiusY = 20)
        {
            var image = new DrawnImages().Rectangle(new Rect(120, 80, 400, 320), 60);
            return lesionRadiusX > 0 ? image.Ellipse(300, 220, lesionRadiusX, lesionRadiusY, 200) : image;
        }

        /// <summary>A liver (gray 90 by default) with, optionally, a bright lesion around (300, 220).</summary>
        public static DrawnImages Abdomen(bool lesion = true, byte liverGray = 90)
        {
            var image = new DrawnImages().Ellipse(320, 240, 180, 140, liverGray);
            return lesion ? image.Ellipse(300, 220, 25, 20, 200) : image;
        }

        /// <summary>A thyroid (gray 140) with a carotid artery (gray 50) beside it and, optionally, a nodule.</summary>
        public static DrawnImages Neck(bool nodule = true, byte thyroidGray = 140)
        {
            var image = new DrawnImages().Ellipse(260, 240, 120, 90, thyroidGray).Ellipse(460, 240, 30, 30, 50);
            return nodule ? image.Ellipse(240, 230, 20, 16, 200) : image;
        }

        /// <summary>A carotid artery (gray 50) along the picture with, optionally, a plaque inside it.</summary>
        public static DrawnImages Carotid(bool plaque = true)
        {
            var image = new DrawnImages().Rectangle(new Rect(150, 200, 340, 70), 50);
            return plaque ? image.Ellipse(320, 250, 40, 12, 200) : image;
        }
    }
}
