using System;
using AI.DiagSystem.Utils.LesionCompare;

namespace AI.Common.Tools
{
    /// <summary>
    /// Ways of measuring how alike two images are.
    /// </summary>
    public enum EnumSimilaritySolutions
    {
        /// <summary>SIFT key-point matching, by the native CalcuSimilarity of SIFTMatch.dll.</summary>
        CalcSimilarityWithSIFT = 0,
        /// <summary>Intersection of the normalised histograms of the R, G and B channels.</summary>
        NormalizeImageRGBHist = 1,
    }

    /// <summary>
    /// The similarity of two images, in [0, 1]; 1 for identical ones.
    /// </summary>
    public static class ImageSimilarityCalcHelper
    {
        private const int _histogramBins = 32;

        /// <summary>
        /// False, with similarity 0, when the similarity cannot be measured.
        /// </summary>
        public static bool CalcSimilarity(RawImage image1, RawImage image2, EnumSimilaritySolutions solution, out float similarity)
        {
            if (solution == EnumSimilaritySolutions.CalcSimilarityWithSIFT)
            {
                return new LesionCompareUtils().CalcLesionSimilarity(image1, image2, false, out similarity);
            }
            similarity = 0;
            if (image1.ByteCount <= 0 || image2.ByteCount <= 0)
            {
                return false;
            }
            double[] histogram1 = RgbHistogram(image1);
            double[] histogram2 = RgbHistogram(image2);
            double intersection = 0;
            for (int i = 0; i < histogram1.Length; i++)
            {
                intersection += Math.Min(histogram1[i], histogram2[i]);
            }
            similarity = (float)(intersection / 3);
            return true;
        }

        /// <summary>
        /// The three channel histograms one after the other, each summing to 1.
        /// </summary>
        private static double[] RgbHistogram(RawImage image)
        {
            var rgb = image.ColorType == EnumColorType.Rgb ? image : image.Clone(EnumColorType.Rgb);
            var histogram = new double[3 * _histogramBins];
            int pixels = rgb.Width * rgb.Height;
            for (int i = 0; i < pixels * 3; i++)
            {
                histogram[(i % 3) * _histogramBins + rgb.DataBuffer[i] * _histogramBins / 256] += 1.0 / pixels;
            }
            return histogram;
        }
    }
}
