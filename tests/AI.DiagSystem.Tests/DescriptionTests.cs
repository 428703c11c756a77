/*
 * Tests that lesion descriptions and measuring lines come out as the drawn scene implies, using
 * the whole engine as well as the description and frame-correction tasks on their own. Diagnosed
 * runs one scene through Diagnose with segmentation and description on, Lesion then takes the
 * single detected object of one organ, and Value<T> takes its single description of type T.
 * Because each of these steps uses Single, an extra lesion, organ entry or repeated description
 * fails the test as surely as a wrong value does. The two task tests keep one task object across
 * calls, so each call there is the next frame of a run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.Tasks;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Descriptions and measuring lines, computed by the native libraries through
    /// TaskLesionDescription and TaskFrameSimilarityBasedCorrect as the engine joins them. The
    /// engine corrects a frame by the frames before it, so each drawn scene gets its own engine
    /// unless the test is about a run of frames. Inputs the stand-ins never give are handed to the
    /// task itself.
    /// </summary>
    public class DescriptionTests
    {
        /// <summary>
        /// Runs all images as one batch through one engine, so later frames can be corrected by
        /// earlier ones, and returns one result per image in input order.
        /// </summary>
        private static AIDiagResultPerImg[] Diagnose(EnumInferWorkName work, bool seg, bool desc, params DrawnImages[] images)
        {
            // The work name chooses the networks, and seg and desc switch segmentation and
            // descriptions on or off.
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

        /// <summary>
        /// Each call builds a new engine for a single image, so no earlier frame takes part in
        /// correcting it.
        /// </summary>
        private static DetectedObject Diagnosed(EnumInferWorkName work, EnumOrgans organ, DrawnImages image)
        {
            return Lesion(Diagnose(work, true, true, image)[0], organ);
        }

        /// <summary>
        /// Fails unless exactly one entry matches the organ and that entry holds exactly one
        /// detected object.
        /// </summary>
        private static DetectedObject Lesion(AIDiagResultPerImg result, EnumOrgans organ)
        {
            return result.DiagResultsForEachOrgan.Single(o => o.Organ == organ).DetectedObjects.Single();
        }

        /// <summary>
        /// Builds a single four-corner contour going top-left, top-right, bottom-right,
        /// bottom-left.
        /// </summary>
        private static Point2D[][] Outline(Rect box)
        {
            return new[] { new[] { new Point2D(box.Left, box.Top), new Point2D(box.Right, box.Top), new Point2D(box.Right, box.Bottom), new Point2D(box.Left, box.Bottom) } };
        }

        private static T Value<T>(DetectedObject lesion) where T : IDescription
        {
            // Fails when the description type is missing or appears more than once.
            return lesion.Descriptions.OfType<T>().Single();
        }

        [Fact]
        public void BreastDescriptionsFollowTheLesion()
        {
            var wide = Diagnosed(EnumInferWorkName.BreastYOLO, EnumOrgans.Breast, DrawnImages.Breast(30, 20));
            Assert.Equal(EnumDesOrientationValue.Parallel, Value<DescriptionOrientation>(wide).Value);
            Assert.Equal(EnumCalcificationsValue.Absent, Value<DescriptionCalcifications>(wide).Value);
            var size = Value<DescriptionLesionSize>(wide).Value;
            // The wide lesion must measure about 60 by 40 pixels, give or take 4.
            Assert.InRange(size.HorizontalLengthInPixel, 56, 64);
            Assert.InRange(size.VerticalLengthInPixel, 36, 44);

            // A small bright square of gray 250 drawn next to the taller lesion must turn its
            // calcifications into Microcalcification; for size only the shape matters here, taller
            // than wide.
            var tall = Diagnosed(EnumInferWorkName.BreastYOLO, EnumOrgans.Breast, DrawnImages.Breast(16, 30).Rectangle(new Rect(297, 217, 6, 6), 250));
            Assert.Equal(EnumDesOrientationValue.NotParallel, Value<DescriptionOrientation>(tall).Value);
            Assert.Equal(EnumCalcificationsValue.Microcalcification, Value<DescriptionCalcifications>(tall).Value);
            Assert.True(Value<DescriptionLesionSize>(tall).Value.VerticalLengthInPixel > Value<DescriptionLesionSize>(tall).Value.HorizontalLengthInPixel);
        }

        [Fact]
        public void LiverAndThyroidDescriptionsFollowTheLesion()
        {
            // The combined Breast and Liver work is used so that the liver network runs.
            var uniform = Diagnosed(EnumInferWorkName.BreastYOLO_LiverYOLO, EnumOrgans.Liver, DrawnImages.Abdomen());
            Assert.Equal(EnumDesEchoPatternValue.Homogeneous, Value<DescriptionEchoPattern>(uniform).Value);
            Assert.InRange(Value<DescriptionLesionSize>(uniform).Value.HorizontalLengthInPixel, 46, 54);
            // A lesion with a dark core is not homogeneous.
            var cored = Diagnosed(EnumInferWorkName.BreastYOLO_LiverYOLO, EnumOrgans.Liver, DrawnImages.Abdomen().Ellipse(300, 220, 16, 13, 60));
            Assert.Equal(EnumDesEchoPatternValue.Heterogeneous, Value<DescriptionEchoPattern>(cored).Value);

            var wide = Diagnosed(EnumInferWorkName.ThyroidYOLO, EnumOrgans.Thyroid, DrawnImages.Neck());
            Assert.Equal(EnumDesThyroidShapeValue.ParallelOfBodyAxis, Value<DescriptionThyroidShape>(wide).Value);
            // The default nodule is left out, and a tall bright ellipse (12 by 24) is drawn in its
            // place to flip the shape to NotParallelOfBodyAxis.
            var tall = Diagnosed(EnumInferWorkName.ThyroidYOLO, EnumOrgans.Thyroid, DrawnImages.Neck(nodule: false).Ellipse(240, 230, 12, 24, 200));
            Assert.Equal(EnumDesThyroidShapeValue.NotParallelOfBodyAxis, Value<DescriptionThyroidShape>(tall).Value);
        }

        [Fact]
        public void CarotidPlaqueGetsItsStenosisAndMeasuringLines()
        {
            // The second scene is drawn from scratch: the vessel band gray 50 with a larger bright
            // plaque, which must give a higher stenosis rate than the default carotid scene.
            var plaques = new[] { DrawnImages.Carotid(), new DrawnImages().Rectangle(new Rect(150, 200, 340, 70), 50).Ellipse(320, 245, 40, 22, 200) }
                .Select(image => Diagnosed(EnumInferWorkName.CarotidArteryPlaque, EnumOrgans.CarotidArtery, image)).ToArray();
            float[] rates = plaques.Select(p => Value<DescriptionCarotidRateOfStenosis>(p).Value).ToArray();
            Assert.InRange(rates[0], 0.1f, 0.9f);
            Assert.True(rates[1] > rates[0]);
            var innerDiameter = Value<DescriptionCarotidInnerDiameter>(plaques[0]).Value;
            // The inner diameter endpoints must lie within the vessel band used in this file (y
            // 200 to 270), widened by 5 on each side.
            Assert.InRange(innerDiameter.StartPoint.Y, 195, 275);
            Assert.InRange(innerDiameter.EndPoint.Y, 195, 275);
            // Unequal Y values mean the diameter line is not drawn horizontally.
            Assert.NotEqual(innerDiameter.StartPoint.Y, innerDiameter.EndPoint.Y);
        }

        [Fact]
        public void DiffuseThyroidDropsTheSuspiciousNodulesInsideIt()
        {
            // Draws a gland of gray 165 with no default nodule, adds a 20 by 16 nodule of the
            // given gray, and diagnoses it with segmentation and descriptions off; the labels are
            // sorted so their order does not matter.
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

        [Fact]
        public void CarotidEntriesWithoutContoursDoNotFailTheStenosisPass()
        {
            // Built with an empty organ-to-network map, so only the hand-made organs and lesions
            // given in the input are described.
            var task = new TaskLesionDescription(new Dictionary<EnumOrgans, EnumInferenceNetworkNames>(), 15, 45, 0.15, "");
            Rect vessel = new Rect(150, 200, 340, 70), plaqueBox = new Rect(280, 238, 81, 25);
            // Label 0 gives a NoObviousAbnormality entry spanning the whole vessel, and any other
            // label gives a focal plaque in plaqueBox.
            Func<int, Point2D[][], DetectedLesion> lesion = (label, contours) => new DetectedLesion(EnumScanParts.Neck, EnumOrgans.CarotidArtery,
                label == 0 ? EnumLesionType.NoObviousAbnormality : EnumLesionType.FocalLesion, label, 0.9f, 0.5f, 0f, 1f, label == 0 ? vessel : plaqueBox, contours);
            // Wraps one carotid organ with the given vessel contours and lesions into a one-image
            // input over the Carotid scene and DrawnImages.Picture, then returns the described
            // list for that organ.
            Func<Point2D[][], DetectedLesion[], List<DetectedLesionWithDescription>> describe = (vessels, lesions) =>
            {
                var organ = new DetectedOrgan(EnumScanParts.Neck, EnumOrgans.CarotidArtery, 0.9f, vessel, vessels);
                var input = new TaskInputLesionDescription(new List<RawImage> { DrawnImages.Carotid().ToImage() }, new List<Rect> { DrawnImages.Picture },
                    new List<Dictionary<DetectedOrgan, List<DetectedLesion>>> { new Dictionary<DetectedOrgan, List<DetectedLesion>> { { organ, lesions.ToList() } } }, true);
                return ((TaskResultLesionDescription)task.Process(input)).TaskResult[0][organ];
            };

            // One vessel, with a plaque and an entry without contours beside it.
            var described = describe(Outline(vessel), new[] { lesion(1, Outline(plaqueBox)), lesion(0, new Point2D[0][]) });
            Assert.InRange(described[0].Descriptions.OfType<DescriptionCarotidRateOfStenosis>().Single().Value, 0.1f, 0.9f);
            // A vessel without contours, and two vessels with a plaque without contours.
            Assert.Single(describe(new Point2D[0][], new[] { lesion(1, Outline(plaqueBox)) }));
            Assert.Single(describe(Outline(vessel).Concat(Outline(new Rect(150, 300, 340, 60))).ToArray(), new[] { lesion(1, new Point2D[0][]) }));
        }

        [Fact]
        public void FrameCorrectionDropsANewLesionAndTheNoAbnormalityEntriesBesideAFocalOne()
        {
            // For the liver, focal lesions are counted over 3 frames and diffuse ones over 5, both
            // with the modify method, and descriptions are corrected too.
            var liverSettings = new FramesNumBasedCorrect { FocalNum = 3, FocalMethodBasedCorrect = EnumMethodBasedCorrect.modify, DiffuseNum = 5, DiffuseMethodBasedCorrect = EnumMethodBasedCorrect.modify, DescriptionCorrectSign = true };
            var task = new TaskFrameSimilarityBasedCorrect(new Dictionary<EnumScanParts, TaskFrameSimilarityBasedCorrectInfo> { { EnumScanParts.Abdomen, new TaskFrameSimilarityBasedCorrectInfo {
                CorrectBasedSimilarityThreshold = new CorrectBasedSimilarityThreshold { DissimilarThresh = 0.3f, SimilarThresh = 0.95f },
                FramesNumBasedCorrectInfo = new Dictionary<EnumOrgans, FramesNumBasedCorrect> { { EnumOrgans.Liver, liverSettings } } } } });
            // Both boxes are 61 by 41 and do not overlap, so the added lesion cannot be matched to
            // the seen one.
            Rect seen = new Rect(270, 200, 61, 41), added = new Rect(380, 260, 61, 41);
            // Focal lesions get label 2; every other type gets label 0.
            Func<Rect, EnumLesionType, IDescription[], DetectedLesionWithDescription> lesion = (box, type, descriptions) => new DetectedLesionWithDescription(
                new DetectedLesion(EnumScanParts.Abdomen, EnumOrgans.Liver, type, type == EnumLesionType.FocalLesion ? 2 : 0, 0.9f, 0.5f, 0f, 1f, box, Outline(box)), descriptions);
            // Measuring lines of 60 pixels across (x 270 to 330) and 40 pixels down (y 200 to
            // 240).
            var size = new DescriptionLesionSize(new LesionSize(new Point2D(270, 220), new Point2D(330, 220), new Point2D(300, 200), new Point2D(300, 240)));
            var liver = new DetectedOrgan(EnumScanParts.Abdomen, EnumOrgans.Liver, 0.9f, new Rect(140, 100, 361, 281));
            // Each call passes one frame to the same task object, so successive calls build the
            // frame history; liverGray sets the brightness of the drawn liver.
            Func<byte, DetectedLesionWithDescription[], List<DetectedLesionWithDescription>> correct = (liverGray, lesions) =>
            {
                var input = new TaskInputFrameSimilarityBasedCorrect(new List<RawImage> { DrawnImages.Abdomen(true, liverGray).ToImage() },
                    new List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> { new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> { { liver, lesions.ToList() } } }, true, true);
                return ((TaskResultFrameSimilarityBasedCorrect)task.Process(input)).TaskResultWithDescription[0][liver];
            };
            // A no-abnormality entry spanning the whole liver box, with no descriptions.
            Func<DetectedLesionWithDescription> noAbnormality = () => lesion(liver.BoundingBox, EnumLesionType.NoObviousAbnormality, new IDescription[0]);

            // The model's no-abnormality entry and the one added for the focal lesion both go.
            Assert.Equal(new[] { seen }, correct(90, new[] { lesion(seen, EnumLesionType.FocalLesion, new IDescription[] { size }), noAbnormality() }).Select(l => l.BoundingBox));
            // This second frame is not checked; it only adds to the history, so the seen lesion
            // has appeared three times by the next call.
            correct(100, new[] { lesion(seen, EnumLesionType.FocalLesion, new IDescription[] { size }), noAbnormality() });
            // A lesion seen in one frame only, ahead of one seen in three, is dropped; the other keeps its size.
            var third = correct(90, new[] { lesion(added, EnumLesionType.FocalLesion, new IDescription[0]), lesion(seen, EnumLesionType.FocalLesion, new IDescription[] { size }), noAbnormality() });
            Assert.Equal(new[] { seen }, third.Select(l => l.BoundingBox));
            // The kept lesion still carries the 60-pixel width it was given.
            Assert.InRange(third[0].Descriptions.OfType<DescriptionLesionSize>().Single().Value.HorizontalLengthInPixel, 56, 64);
        }
    }
}
