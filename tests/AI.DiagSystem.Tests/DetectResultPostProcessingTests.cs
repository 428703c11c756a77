using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.DiagSystem;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// The vote on one liver / thyroid category across the frames of a pushed file.
    /// </summary>
    public class DetectResultPostProcessingTests
    {
        private static DetectedObject Box(int label, int size = 10)
        {
            return new DetectedObject(label, 0.9f, new Rect(0, 0, size, size), new Point2D[0][]);
        }

        private static Dictionary<int, AIDiagResultPerImg> Frames(EnumOrgans organ, params int[][] labels)
        {
            var results = new Dictionary<int, AIDiagResultPerImg>();
            for (int i = 0; i < labels.Length; i++)
            {
                var perOrgan = new AIDiagResultPerOrgan(organ, new Rect(0, 0, 100, 100), new Point2D[0][], new IDescription[0], labels[i].Select(l => Box(l)).ToArray());
                results[i] = new AIDiagResultPerImg(new[] { perOrgan }, 0);
            }
            return results;
        }

        private static Dictionary<int, Dictionary<string, int>> Infos(int count)
        {
            return Enumerable.Range(0, count).ToDictionary(i => i, i => new Dictionary<string, int> { { "Width", 100 }, { "Height", 100 } });
        }

        private static int[] Labels(AIDiagResultPerImg result)
        {
            return result.DiagResultsForEachOrgan[0].DetectedObjects.Select(o => o.Label).ToArray();
        }

        [Fact]
        public void LiverCategoryOfTheMajorityRelabelsEveryFrame()
        {
            var results = Frames(EnumOrgans.Liver, new[] { 5 }, new[] { 5 }, new[] { 0, 2 });
            var processed = new DetectResultPostProcessing().ResultPostProcessForMultipleImageBatches(results, Infos(3));

            Assert.Equal(new[] { 5 }, Labels(processed[0]));
            Assert.Equal(new[] { 2, 5 }, Labels(processed[2]));
            // Lesion 2 (weight 0.21 on the box/image side ratio 0.1, level minimum 0.105) plus the
            // category (0.21 * 0.9) stays under the level maximum 0.799.
            Assert.Equal(0.021f + 0.189f + 0.105f, processed[2].PriorityScore, 4);
        }

        [Fact]
        public void ThyroidCategoryNeedsSixtyPercentAndGivesWayToLesions()
        {
            var results = Frames(EnumOrgans.Thyroid, new[] { 7 }, new[] { 7 }, new[] { 7 }, new[] { 7 }, new[] { 0 }, new[] { 0 }, new[] { 0, 3 });
            var processed = new DetectResultPostProcessing().ResultPostProcessForMultipleImageBatches(results, Infos(7));

            // Four of seven votes for 7 is under 60 %, so the category falls back to 0.
            Assert.Equal(new[] { 0 }, Labels(processed[0]));
            // With the category 0, a frame with a lesion keeps only the lesion.
            Assert.Equal(new[] { 3 }, Labels(processed[6]));
            Assert.Equal(0.087f + 2.5f, processed[6].PriorityScore, 4);
        }
    }
}
