/*
 * Runs the region-crop task, with the crop method mapped for an unspecified scan part, on
 * hand-drawn 640x480 frames and compares the returned boxes with the drawn picture rectangle,
 * allowing a pixel tolerance. The Crop helper turns each drawing into an RGB image, runs one batch
 * through the task and returns one box per frame in input order. The histogram test compares
 * similarity scores by rank, so it relies on ordering between frames rather than exact values.
 */
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.Common.Tools;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.Tasks;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Finding the ultrasound picture in a screen frame (the first task of every chain) and the
    /// histogram similarity of two frames.
    /// </summary>
    public class ImageToolsTests
    {
        /// <summary>
        /// The box the crop task is expected to return when it keeps a frame whole: the full
        /// 640x480 screen.
        /// </summary>
        private static readonly Rect WholeFrame = new Rect(0, 0, DrawnImages.Width, DrawnImages.Height);

        /// <summary>The crop task as Worker sets it up, run on the frames.</summary>
        private static Rect[] Crop(bool isCropped, params DrawnImages[] frames)
        {
            // The task looks up the crop method by scan part, so the input below must use the same
            // NotSpecified part that is keyed here.
            var task = new TaskUltrasonicImageRegionSegmentation(new Dictionary<EnumScanParts, EnumCropMethodName>
            {
                { EnumScanParts.NotSpecified, EnumCropMethodName.CvCoreDll },
            });
            try
            {
                var input = new TaskInputCropUltrasonicImageRegion(frames.Select(f => f.ToImage()).ToList(), isCropped, EnumScanParts.NotSpecified);
                var result = (TaskResultUltrasonicImageRegionSegmentation)task.Process(input);
                return result.TaskResult.Select(r => r.BoundingBox).ToArray();
            }
            finally
            {
                // Sits in the finally block so the task is disposed even when Process throws.
                task.Dispose();
            }
        }

        /// <summary>
        /// Each of the four edges may differ by up to the tolerance; for example, an expected Left
        /// of 100 passes with any actual Left from 97 to 103 when the tolerance is 3.
        /// </summary>
        private static void AssertNear(Rect expected, Rect actual, int tolerance)
        {
            Assert.True(System.Math.Abs(expected.Left - actual.Left) <= tolerance && System.Math.Abs(expected.Top - actual.Top) <= tolerance
                && System.Math.Abs(expected.Right - actual.Right) <= tolerance && System.Math.Abs(expected.Bottom - actual.Bottom) <= tolerance,
                $"expected {expected} within {tolerance} px, got {actual}");
        }

        [Fact]
        public void CropFindsThePictureAndLeavesOutBorderAndCaption()
        {
            Rect[] regions = Crop(false, DrawnImages.Breast());

            // The caption at the top left is found first, but the picture is the larger area.
            AssertNear(DrawnImages.Picture, regions.Single(), 3);
        }

        [Fact]
        public void CropGivesTheWholeFrameWhenThereIsNothingToCutOrTheFrameIsCropped()
        {
            // Gray 60 reaches every edge, leaving no black border to cut, while allDark stays all
            // zero.
            var allPicture = new DrawnImages(false).Rectangle(WholeFrame, 60).Ellipse(300, 220, 30, 20, 200);
            var allDark = new DrawnImages(false);

            Assert.Equal(new[] { WholeFrame, WholeFrame }, Crop(false, allPicture, allDark));
            // Already cropped: the border of the screen frame is not looked at.
            Assert.Equal(new[] { WholeFrame }, Crop(true, DrawnImages.Breast()));
        }

        [Fact]
        public void HistogramSimilarityIsOneForTheSameFrameAndFallsWithTheDifference()
        {
            RawImage frame = DrawnImages.Breast().ToImage();
            Assert.True(ImageSimilarityCalcHelper.CalcSimilarity(frame, DrawnImages.Breast().ToImage(), EnumSimilaritySolutions.NormalizeImageRGBHist, out float same));
            Assert.True(ImageSimilarityCalcHelper.CalcSimilarity(frame, DrawnImages.Breast(60, 40).ToImage(), EnumSimilaritySolutions.NormalizeImageRGBHist, out float largerLesion));
            Assert.True(ImageSimilarityCalcHelper.CalcSimilarity(frame, DrawnImages.Abdomen().ToImage(), EnumSimilaritySolutions.NormalizeImageRGBHist, out float otherOrgan));

            Assert.Equal(1f, same, 4);
            Assert.InRange(largerLesion, 0.5f, 0.999f);
            // Requires the liver drawing to score at least 0.1 below the breast frame with the
            // larger lesion.
            Assert.InRange(otherOrgan, 0f, largerLesion - 0.1f);

            // An empty image cannot be measured.
            Assert.False(ImageSimilarityCalcHelper.CalcSimilarity(frame, new RawImage(EnumColorType.Rgb), EnumSimilaritySolutions.NormalizeImageRGBHist, out float empty));
            // On failure the out value is set to 0.
            Assert.Equal(0f, empty);
        }
    }
}
