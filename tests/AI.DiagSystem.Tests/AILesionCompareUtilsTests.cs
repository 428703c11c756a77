/*
 * Tests for AILesionCompareUtils, which scores how alike two diagnosed frames are and picks a
 * short list of image indices from a list. CompareLesions is run on scenes that the real engine
 * has diagnosed, and each scene gets its own engine. FindTopNImagePerLabel is mostly fed
 * hand-built results on the shared Tiny frame, so only priority and the organ-and-label group
 * decide what is picked. One test instead draws seeded spotted frames with no lesions, so that
 * only similarity and the topN limit decide. A last test checks that each null input is reported
 * with its argument path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Comparing the diagnosed frames and picking a short, non-redundant list of them per label group.
    /// </summary>
    public class AILesionCompareUtilsTests
    {
        /// <summary>A frame too small and plain to give SIFT key points, for the label rules.</summary>
        private static readonly RawImage Tiny = new RawImage(new byte[8 * 8 * 3], 8, 8, EnumColorType.Rgb);

        /// <summary>Selection thresholds above 1 never drop an image for its similarity.</summary>
        private const double NeverSimilar = 2.0;

        /// <summary>
        /// Adds one detected object per label given, each with confidence 0.9 and the same box, so
        /// a repeated label gives repeated objects.
        /// </summary>
        private static AIDiagResultPerOrgan Organ(EnumOrgans organ, params int[] labels)
        {
            // The box covers the whole 8 by 8 Tiny frame.
            var box = new Rect(0, 0, 8, 8);
            return new AIDiagResultPerOrgan(organ, box, new Point2D[0][], new IDescription[0],
                labels.Select(l => new DetectedObject(l, 0.9f, box, new Point2D[0][])).ToArray());
        }

        /// <summary>
        /// Every image built here shares Tiny, so with NeverSimilar only the labels and the
        /// priority tell the images apart.
        /// </summary>
        private static LesionCompareImgInfos Image(float priority, params AIDiagResultPerOrgan[] organs)
        {
            return new LesionCompareImgInfos(Tiny, new AIDiagResultPerImg(organs, priority));
        }

        /// <summary>Breast tissue with small bright and dark spots, enough texture for SIFT.</summary>
        private static DrawnImages Spotted(int seed)
        {
            var frame = DrawnImages.Breast(0);
            // A fixed seed redraws the same spots, so Spotted(1) built twice gives two copies of
            // one frame and Spotted(2) gives a different frame.
            var random = new Random(seed);
            for (int i = 0; i < 40; i++)
            {
                // Spot centres fall in x 150 to 489 and y 110 to 369, radii run from 3 to 9, and
                // each spot is gray 150 or gray 30.
                frame.Ellipse(random.Next(150, 490), random.Next(110, 370), random.Next(3, 10), random.Next(3, 10), (byte)(random.Next(2) == 0 ? 150 : 30));
            }
            return frame;
        }

        /// <summary>A fresh engine for each diagnosis, so no frame state carries over.</summary>
        private static LesionCompareImgInfos Diagnose(DrawnImages frame)
        {
            // DescriptionTests passes its segmentation and description switches in the last two
            // places of this constructor; both are off here because only the detection result is
            // compared.
            var engine = new AIDiagSystem(EnumPerformance.Low, "", EnumInferWorkName.BreastYOLO, false, false, false);
            try
            {
                AIDiagResultPerImg result = engine.EvaluateOneImage(frame.ToImage());
                Assert.NotNull(result);
                // ToImage is called again, so the comparison is handed a fresh image of the same
                // drawing rather than the one that was diagnosed.
                return new LesionCompareImgInfos(frame.ToImage(), result);
            }
            finally
            {
                // Dispose sits in finally so the engine is released even when the NotNull
                // assertion throws.
                engine.Dispose();
            }
        }

        [Fact]
        public void SameFrameDiagnosedTwiceIsMoreAlikeThanADifferentFrame()
        {
            LesionCompareImgInfos first = Diagnose(DrawnImages.Breast());
            LesionCompareImgInfos again = Diagnose(DrawnImages.Breast());
            // The same Breast scene drawn with other arguments, so it should score clearly lower
            // against first.
            LesionCompareImgInfos other = Diagnose(DrawnImages.Breast(60, 40));
            var utils = new AILesionCompareUtils();

            float same = utils.CompareLesions(first, again);
            float different = utils.CompareLesions(first, other);

            // Diagnosing one drawing twice must give a similarity of at least 0.9.
            Assert.InRange(same, 0.9f, 1f);
            // The different frame must score at least 0.1 below the same one: if same is 0.95,
            // different may be no more than 0.85.
            Assert.InRange(different, 0f, same - 0.1f);
        }

        [Fact]
        public void PicksByPriorityOneImagePerOrganAndLabelGroup()
        {
            // In priority order: 6 (1.0) is skipped for its null image, 2 (0.9) opens Breast{3}, 3
            // (0.8) opens Breast{3,3}, 5 (0.75) is kept for its open Liver{3}, 4 (0.7) and 1 (0.5)
            // find their groups full, 7 (0.4) opens the no-lesion group, and 8 (0.3) finds that
            // group full.
            var images = new List<LesionCompareImgInfos>
            {
                null,                                                                             // 0 skipped
                Image(0.5f, Organ(EnumOrgans.Breast, 3)),                                         // 1 Breast{3} already taken by 2
                Image(0.9f, Organ(EnumOrgans.Breast, 3)),                                         // 2 Breast{3}
                Image(0.8f, Organ(EnumOrgans.Breast, 3, 3)),                                      // 3 Breast{3 twice}: its own group
                Image(0.7f, Organ(EnumOrgans.Liver, 3)),                                          // 4 Liver{3} already taken by 5
                Image(0.75f, Organ(EnumOrgans.Breast, 3), Organ(EnumOrgans.Liver, 3)),            // 5 kept for its open Liver{3}
                new LesionCompareImgInfos(null, new AIDiagResultPerImg(new AIDiagResultPerOrgan[0], 1f)), // 6 skipped
                Image(0.4f, Organ(EnumOrgans.Breast)),                                            // 7 no lesion
                Image(0.3f),                                                                      // 8 no organ: also no lesion, taken by 7
            };

            // With topN 1 each group takes one image, and NeverSimilar rules out dropping an image
            // for its similarity.
            List<int> picked = new AILesionCompareUtils().FindTopNImagePerLabel(images, NeverSimilar, 1);

            Assert.Equal(new[] { 2, 3, 5, 7 }, picked);
        }

        [Fact]
        public void TopNLimitsEachLabelGroupAlsoBehindImagesWithoutLesions()
        {
            // Image 2 has no organ, so it falls in the no-lesion group and does not reset the
            // count of the Breast{3} group.
            var images = new List<LesionCompareImgInfos>
            {
                Image(0.9f, Organ(EnumOrgans.Breast, 3)),
                Image(0.8f, Organ(EnumOrgans.Breast, 3)),
                Image(0.7f),
                Image(0.6f, Organ(EnumOrgans.Breast, 3)),
            };

            // No limit at topN 0.
            Assert.Equal(new[] { 0, 1, 2, 3 }, new AILesionCompareUtils().FindTopNImagePerLabel(images, NeverSimilar, 0));
            // topN 2 from the constructor: the third Breast{3} image is left out.
            Assert.Equal(new[] { 0, 1, 2 }, new AILesionCompareUtils((float)NeverSimilar, 2).FindTopNImagePerLabel(images));
        }

        [Fact]
        public void NearDuplicateImagesAreDroppedAndDifferentOnesKept()
        {
            // All three images share this organ with no detected objects, so they form one
            // no-lesion group and topN 5 never binds; only similarity can drop an image.
            var organ = new AIDiagResultPerOrgan[] { new AIDiagResultPerOrgan(EnumOrgans.Breast, new Rect(120, 80, 400, 320), new Point2D[0][], new IDescription[0], new DetectedObject[0]) };
            var images = new List<LesionCompareImgInfos>
            {
                new LesionCompareImgInfos(Spotted(1).ToImage(), new AIDiagResultPerImg(organ, 0.9f)),
                new LesionCompareImgInfos(Spotted(2).ToImage(), new AIDiagResultPerImg(organ, 0.7f)),
                new LesionCompareImgInfos(Spotted(1).ToImage(), new AIDiagResultPerImg(organ, 0.8f)),
            };

            List<int> picked = new AILesionCompareUtils(0.5f, 5).FindTopNImagePerLabel(images);

            // Image 2 (0.8) copies image 0 (0.9) and scores above 0.5 against it, so it is
            // dropped; image 1 (0.7) has other spots and is kept.
            Assert.Equal(new[] { 0, 1 }, picked);
        }

        [Fact]
        public void MissingInputsThrowArgumentNullException()
        {
            var utils = new AILesionCompareUtils();
            var valid = Image(1f, Organ(EnumOrgans.Breast, 3));
            // Shares valid's diagnosis but has no image.
            var noImage = new LesionCompareImgInfos(null, valid.DiagResult);
            var noResult = new LesionCompareImgInfos(Tiny, null);

            // The reported ParamName names the argument and, for a null member, the member path,
            // so the test can tell which of the six checks fired.
            Assert.Equal("image1", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(null, valid)).ParamName);
            Assert.Equal("image1.Image", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(noImage, valid)).ParamName);
            Assert.Equal("image1.DiagResult", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(noResult, valid)).ParamName);
            Assert.Equal("image2", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(valid, null)).ParamName);
            Assert.Equal("image2.Image", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(valid, noImage)).ParamName);
            Assert.Equal("image2.DiagResult", Assert.Throws<ArgumentNullException>(() => utils.CompareLesions(valid, noResult)).ParamName);
            // Both overloads check the list before they read any threshold or topN.
            Assert.Equal("images", Assert.Throws<ArgumentNullException>(() => utils.FindTopNImagePerLabel(null)).ParamName);
            Assert.Equal("images", Assert.Throws<ArgumentNullException>(() => utils.FindTopNImagePerLabel(null, 0.1, 5)).ParamName);
        }
    }
}
