using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks.Onnx;
using AI.DiagSystem.Workers.TaskResults;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// The inference-network layer on the stand-in models, loaded as Worker loads them
    /// (ReadNetworkDataFromFile, then LoadNetwork).
    /// </summary>
    public class NetworkTests
    {
        private static readonly string _networks = Path.Combine(AppContext.BaseDirectory, "Networks");

        private static T Loaded<T>() where T : IInferenceNetwork, new()
        {
            // The new() constraint lets the network report its own file name and hash before
            // anything is loaded.
            var net = new T();
            net.LoadNetwork(new InferenceCore(), EnumDeviceType.CPU, InferenceNetworkUtils.ReadNetworkDataFromFile(_networks, net.NetworkName, net.HashCode));
            return net;
        }

        /// <summary>
        /// Each of the four edges is checked on its own, so a box shifted by up to 4 pixels passes
        /// and one shifted by 5 fails.
        /// </summary>
        private static void AssertBox(Rect expected, Rect actual, int tolerance = 4)
        {
            Assert.InRange(actual.Left, expected.Left - tolerance, expected.Left + tolerance);
            Assert.InRange(actual.Top, expected.Top - tolerance, expected.Top + tolerance);
            Assert.InRange(actual.Right, expected.Right - tolerance, expected.Right + tolerance);
            Assert.InRange(actual.Bottom, expected.Bottom - tolerance, expected.Bottom + tolerance);
        }

        private static Point2D[][] Outline(Rect box)
        {
            // Corners run clockwise from the top left, using Right and Bottom as given by Rect.
            return new[] { new[] { new Point2D(box.Left, box.Top), new Point2D(box.Right, box.Top), new Point2D(box.Right, box.Bottom), new Point2D(box.Left, box.Bottom) } };
        }

        [Fact]
        public void EngineStartsWithEveryBuiltInWorkAndRefusesTheOthers()
        {
            foreach (var work in new[] { EnumInferWorkName.Default, EnumInferWorkName.BreastYOLO_LiverYOLO, EnumInferWorkName.BreastYOLO,
                EnumInferWorkName.ThyroidYOLO, EnumInferWorkName.OrganIdentification, EnumInferWorkName.CarotidArteryPlaque })
            {
                // Each built-in work must both start and dispose without throwing.
                new AIDiagSystem(EnumPerformance.Low, _networks, work).Dispose();
            }
            // BreastDSOD is refused with ArgumentNullException, and a user work with no
            // definitions with ArgumentOutOfRangeException.
            Assert.Throws<ArgumentNullException>(() => new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.BreastDSOD));
            Assert.Throws<ArgumentOutOfRangeException>(() => new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.UserDefine1));

            string partial = Directory.CreateTempSubdirectory().FullName;
            // Only the abdomen organ detector is copied. OrganIdentification also needs the
            // scan-part classifier, and the thrown message must name that missing file.
            File.Copy(Path.Combine(_networks, new InferNetOnnxOrganDetectorAbdomen().NetworkName), Path.Combine(partial, new InferNetOnnxOrganDetectorAbdomen().NetworkName));
            var missing = Assert.Throws<FileNotFoundException>(() => new AIDiagSystem(EnumPerformance.Low, partial, EnumInferWorkName.OrganIdentification));
            Assert.Contains(new InferNetOnnxScanPartClrBreastAbdomenNeck().NetworkName, missing.Message);
        }

        [Fact]
        public void ResultsMapBackToTheImageFromEveryResizeMode()
        {
            // Pad: the picture is scaled to fit, at the top left.
            var organs = Loaded<InferNetOnnxOrganDetectorAbdomen>().Process(new InferenceNetworkInputImage(DrawnImages.Abdomen(lesion: false).ToImage(), DrawnImages.Picture, 1f));
            var liver = Assert.Single(organs.Cast<DetectedOrgan>(), o => o.Organ == EnumOrgans.Liver);
            // The liver ellipse is centred at (320, 240) with radii 180 and 140. That spans x 140
            // to 500 and y 100 to 380, giving width 361 and height 281.
            AssertBox(new Rect(140, 100, 361, 281), liver.BoundingBox);

            // AffineMapping: scaled to fit, centred.
            var breast = DrawnImages.Breast().ToImage();
            var lesions = Loaded<InferNetOnnxLesionDetectBreastBIRads>().Process(new InferenceNetworkInputImage(breast, DrawnImages.Picture, 1f, new Point2D[0][], DrawnImages.Picture));
            // The lesion ellipse at (300, 220) with radii 30 and 20 gives 270 to 330 and 200 to
            // 240.
            AssertBox(new Rect(270, 200, 61, 41), Assert.Single(lesions).BoundingBox);

            // PartialResize: the ultrasound region (larger than the input) is shrunk; a small one is not.
            var neck = DrawnImages.Neck().ToImage();
            // The thyroid ellipse at (260, 240) with radii 120 and 90 spans 140 to 380 and 150 to
            // 330.
            var thyroid = new Rect(140, 150, 241, 181);
            var tirads = Loaded<InferNetOnnxThyroidTIRadsFocalObd>();
            // The full picture and a 200 × 120 region inside it must give the same nodule box.
            foreach (var region in new[] { DrawnImages.Picture, new Rect(180, 180, 200, 120) })
            {
                var nodules = tirads.Process(new InferenceNetworkInputImage(neck, thyroid, 1f, Outline(thyroid), region));
                // The nodule at (240, 230) with radii 20 and 16 spans 220 to 260 and 214 to 246.
                AssertBox(new Rect(220, 214, 41, 33), Assert.Single(nodules).BoundingBox);
            }
        }

        [Fact]
        public void DetectorKeepsOneBoxPerBlobAndNoneWithoutOne()
        {
            var net = Loaded<InferNetOnnxLesionDetectBreastBIRads>();
            Func<DrawnImages, IDetectedObject[]> detect = image => net.Process(new InferenceNetworkInputImage(image.ToImage(), DrawnImages.Picture, 0.9f, new Point2D[0][], DrawnImages.Picture));

            // Nothing passes the thresholds: only the default lesion on the whole region.
            var none = Assert.Single(detect(DrawnImages.Breast(0, 0)));
            Assert.Equal(0, none.Label);
            // The default lesion has label 0 and covers exactly the region passed in.
            Assert.Equal(DrawnImages.Picture, none.BoundingBox);

            // The stand-in reports a small blob on two grids; the overlap filter keeps one box per
            // blob, and two blobs apart keep two.
            Assert.Single(detect(DrawnImages.Breast()));
            var two = detect(DrawnImages.Breast().Ellipse(440, 330, 20, 15, 230));
            Assert.Equal(2, two.Length);
            // Both labels, sorted, must be 3 and 6.
            Assert.Equal(new[] { 3, 6 }, two.Select(l => l.Label).OrderBy(l => l));
        }

        [Fact]
        public void SegmentationKeepsOnlyRegionsThatPassTheAreaRules()
        {
            var organDetector = Loaded<InferNetOnnxOrganDetectorThyroidCarotidArtery>();
            Func<DrawnImages, EnumOrgans[]> organs = image => organDetector.Process(new InferenceNetworkInputImage(image.ToImage(), DrawnImages.Picture, 1f)).Cast<DetectedOrgan>().Select(o => o.Organ).ToArray();
            // A thyroid under 4 % of the region is dropped; the carotid artery needs 1 %.
            Assert.Equal(new[] { EnumOrgans.Thyroid, EnumOrgans.CarotidArtery }, organs(DrawnImages.Neck(nodule: false)));
            // A 30 × 20 ellipse is about π·30·20 ≈ 1885 pixels, or 1.2 % of the 440 × 360 =
            // 158400-pixel picture, so the thyroid is dropped. The 30-radius artery is about 2827
            // pixels (1.8 %), so it stays.
            Assert.Equal(new[] { EnumOrgans.CarotidArtery }, organs(new DrawnImages().Ellipse(260, 240, 30, 20, 140).Ellipse(460, 240, 30, 30, 50)));

            // Calcifications need 15 image pixels: a 6x6 dot is kept, a 3x3 dot is not.
            var calcification = Loaded<InferNetOnnxBreastCalcificationDescription>();
            var lesionBox = new Rect(270, 200, 61, 41);
            Func<int, IDetectedObject[]> calcifications = size => calcification.Process(new InferenceNetworkInputImage(
                DrawnImages.Breast().Rectangle(new Rect(297, 217, size, size), 250).ToImage(), lesionBox, 0.9f, Outline(lesionBox), DrawnImages.Picture));
            // The dot sits inside the lesion box. 6 × 6 = 36 pixels is enough for label 1, while 3
            // × 3 = 9 falls under 15 and gives label 0.
            Assert.Equal(1, Assert.Single(calcifications(6)).Label);
            Assert.Equal(0, Assert.Single(calcifications(3)).Label);
        }

        [Fact]
        public void CloneRunsLikeItsSourceAndOutlivesIt()
        {
            var source = Loaded<InferNetOnnxLesionDetectLiverYolo>();
            var clone = source.Clone(EnumCloneMethod.DeepCloneIncludeModel);
            var liver = new Rect(140, 100, 361, 281);
            Func<IInferenceNetwork, IDetectedObject[]> run = net => net.Process(new InferenceNetworkInputImage(DrawnImages.Abdomen().ToImage(), liver, 0.9f, Outline(liver), DrawnImages.Picture));

            var expected = run(source);
            Assert.Contains(expected, l => l.Label > 0);
            // The source is disposed before the clone runs. The clone's identical labels and boxes
            // show it holds its own model.
            source.Dispose();
            Assert.False(source.ModelLoaded);
            var actual = run(clone);
            Assert.Equal(expected.Select(l => (l.Label, l.BoundingBox)), actual.Select(l => (l.Label, l.BoundingBox)));
        }

        [Fact]
        public void ResultsWithoutContoursStillHaveNoneAfterADataContractRoundTrip()
        {
            var scanPart = Loaded<InferNetOnnxScanPartClrBreastAbdomenNeck>().Process(new InferenceNetworkInputImage(DrawnImages.Breast().ToImage(), DrawnImages.Picture, 1f)).Single();
            foreach (var result in new IDetectedObject[] { scanPart, new DetectedUltrasonicRegion(DrawnImages.Picture) })
            {
                var serializer = new DataContractSerializer(result.GetType());
                var stream = new MemoryStream();
                serializer.WriteObject(stream, result);
                stream.Position = 0;
                // Assert.Empty fails on null, so the contours must come back as an empty array
                // after deserializing.
                Assert.Empty(((IDetectedObject)serializer.ReadObject(stream)).Contours);
            }
        }
    }
}
