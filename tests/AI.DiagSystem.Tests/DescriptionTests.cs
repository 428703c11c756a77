using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Descriptions and measuring lines, computed by the native libraries through
    /// TaskLesionDescription and TaskFrameSimilarityBasedCorrect as the engine joins them. The
    /// engine corrects a frame by the frames before it, so each drawn scene gets its own engine
    /// unless the test is about a run of frames.
    /// </summary>
    public class DescriptionTests
    {
        private static AIDiagResultPerImg[] Diagnose(EnumInferWorkName work, bool seg, bool desc, params DrawnImages[] images)
        {
            var system = new AIDiagSystem(EnumPerformance.Low, "", work, false, seg, desc);
            try
            {
                var results = system.EvaluateBatchOfImages(images.Select(i => i.ToImage()).ToList());
                return Enumerable.Range(0, images.Length).Select(i => results[i]).ToArray();
            }
            finally
            {
                system.Dispose();
            }
        }

        private static DetectedObject Diagnosed(EnumInferWorkName work, EnumOrgans organ, DrawnImages image)
        {
            return Lesion(Diagnose(work, true, true, image)[0], organ);
        }

        private static DetectedObject Lesion(AIDiagResultPerImg result, EnumOrgans organ)
        {
            return result.DiagResultsForEachOrgan.Single(o => o.Organ == organ).DetectedObjects.Single();
        }

        private static T Value<T>(DetectedObject lesion) where T : IDescription
        {
            return lesion.Descriptions.OfType<T>().Single();
        }

        [Fact]
        public void BreastDescriptionsFollowTheLesion()
        {
            var wide = Diagnosed(EnumInferWorkName.BreastYOLO, EnumOrgans.Breast, DrawnImages.Breast(30, 20));
            Assert.Equal(EnumDesOrientationValue.Parallel, Value<DescriptionOrientation>(wide).Value);
            Assert.Equal(EnumCalcificationsValue.Absent, Value<DescriptionCalcifications>(wide).Value);
            var size = Value<DescriptionLesionSize>(wide).Value;
            Assert.InRange(size.HorizontalLengthInPixel, 56, 64);
            Assert.InRange(size.VerticalLengthInPixel, 36, 44);

            var tall = Diagnosed(EnumInferWorkName.BreastYOLO, EnumOrgans.Breast, DrawnImages.Breast(16, 30).Rectangle(new Rect(297, 217, 6, 6), 250));
            Assert.Equal(EnumDesOrientationValue.NotParallel, Value<DescriptionOrientation>(tall).Value);
            Assert.Equal(EnumCalcificationsValue.Microcalcification, Value<DescriptionCalcifications>(tall).Value);
            Assert.True(Value<DescriptionLesionSize>(tall).Value.VerticalLengthInPixel > Value<DescriptionLesionSize>(tall).Value.HorizontalLengthInPixel);
        }

        [Fact]
        public void LiverAndThyroidDescriptionsFollowTheLesion()
        {
            var uniform = Diagnosed(EnumInferWorkName.BreastYOLO_LiverYOLO, EnumOrgans.Liver, DrawnImages.Abdomen());
            Assert.Equal(EnumDesEchoPatternValue.Homogeneous, Value<DescriptionEchoPattern>(uniform).Value);
            Assert.InRange(Value<DescriptionLesionSize>(uniform).Value.HorizontalLengthInPixel, 46, 54);
            // A lesion with a dark core is not homogeneous.
            var cored = Diagnosed(EnumInferWorkName.BreastYOLO_LiverYOLO, EnumOrgans.Liver, DrawnImages.Abdomen().Ellipse(300, 220, 16, 13, 60));
            Assert.Equal(EnumDesEchoPatternValue.Heterogeneous, Value<DescriptionEchoPattern>(cored).Value);

            var wide = Diagnosed(EnumInferWorkName.ThyroidYOLO, EnumOrgans.Thyroid, DrawnImages.Neck());
            Assert.Equal(EnumDesThyroidShapeValue.ParallelOfBodyAxis, Value<DescriptionThyroidShape>(wide).Value);
            var tall = Diagnosed(EnumInferWorkName.ThyroidYOLO, EnumOrgans.Thyroid, DrawnImages.Neck(nodule: false).Ellipse(240, 230, 12, 24, 200));
            Assert.Equal(EnumDesThyroidShapeValue.NotParallelOfBodyAxis, Value<DescriptionThyroidShape>(tall).Value);
        }

        [Fact]
        public void CarotidPlaqueGetsItsStenosisAndMeasuringLines()
        {
            var plaques = new[] { DrawnImages.Carotid(), new DrawnImages().Rectangle(new Rect(150, 200, 340, 70), 50).Ellipse(320, 245, 40, 22, 200) }
                .Select(image => Diagnosed(EnumInferWorkName.CarotidArteryPlaque, EnumOrgans.CarotidArtery, image)).ToArray();
            float[] rates = plaques.Select(p => Value<DescriptionCarotidRateOfStenosis>(p).Value).ToArray();
            Assert.InRange(rates[0], 0.1f, 0.9f);
            Assert.True(rates[1] > rates[0]);
            var innerDiameter = Value<DescriptionCarotidInnerDiameter>(plaques[0]).Value;
            Assert.InRange(innerDiameter.StartPoint.Y, 195, 275);
            Assert.InRange(innerDiameter.EndPoint.Y, 195, 275);
            Assert.NotEqual(innerDiameter.StartPoint.Y, innerDiameter.EndPoint.Y);
        }

        [Fact]
        public void DiffuseThyroidDropsTheSuspiciousNodulesInsideIt()
        {
            Func<byte, int[]> labels = noduleGray => Diagnose(EnumInferWorkName.ThyroidYOLO, false, false, DrawnImages.Neck(false, 165).Ellipse(240, 230, 20, 16, noduleGray))[0]
                .DiagResultsForEachOrgan.Single(o => o.Organ == EnumOrgans.Thyroid).DetectedObjects.Select(l => l.Label).OrderBy(l => l).ToArray();
            // A TI-RADS 4 nodule inside a diffusely diseased gland is dropped; a TI-RADS 2 one is kept.
            Assert.Equal(new[] { 7 }, labels(215));
            Assert.Equal(new[] { 2, 7 }, labels(190));
        }

        [Fact]
        public void FramesOfOneLesionKeepItsSizeAndTheDescriptionsItWasGiven()
        {
            // A BI-RADS 1 lesion (gray 184): the description task writes its echo in one
            // vocabulary, the frame correction reads and rewrites it in the other.
            var frames = Enumerable.Range(0, 4).Select(i => new DrawnImages().Rectangle(new Rect(120, 80, 400, 320), 60).Ellipse(300 + 2 * i, 220, 30, 20, 184)).ToArray();
            foreach (var result in Diagnose(EnumInferWorkName.BreastYOLO, true, true, frames))
            {
                var lesion = Lesion(result, EnumOrgans.Breast);
                Assert.Equal(1, lesion.Label);
                Assert.Equal(EnumDesEchoPatternValue.Heterogeneous, Value<DescriptionEchoPattern>(lesion).Value);
                var size = Value<DescriptionLesionSize>(lesion).Value;
                Assert.InRange(size.HorizontalLengthInPixel, 56, 64);
                Assert.InRange(size.VerticalLengthInPixel, 36, 44);
            }
        }
    }
}
