/*
 * Drives ResultsAggregator through registering a diagnosis, splitting it into infer units and
 * pushing their results. A diagnosis finishes only once every registered unit has reported. It
 * then raises NotifyDiagFinish once, with per-image results reindexed across units. Unknown
 * diagnoses and over-capacity units are refused.
 */
using System;
using System.Collections.Generic;
using AI.DiagSystem;
using AI.DiagSystem.Workers.WorkerResults;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// Collecting the results of a diagnosis split into infer units.
    /// </summary>
    public class ResultsAggregatorTests
    {
        /// <summary>
        /// Builds a unit result with images keyed 0..count-1 locally, scored firstScore+i and sized
        /// 10x10.
        /// </summary>
        private static WorkerResultBatchImages Result(string diagId, string inferId, int count, float firstScore)
        {
            var results = new Dictionary<int, AIDiagResultPerImg>();
            var infos = new Dictionary<int, Dictionary<string, int>>();
            for (int i = 0; i < count; i++)
            {
                results[i] = new AIDiagResultPerImg(new AIDiagResultPerOrgan[0], firstScore + i);
                infos[i] = new Dictionary<string, int> { { "Width", 10 }, { "Height", 10 } };
            }
            return new WorkerResultBatchImages(true, diagId, inferId, results, infos);
        }

        [Fact]
        public void PushedUnitsAreCollatedInPushOrderAndFinishOnce()
        {
            var aggregator = new ResultsAggregator(false, -1);
            var finished = new List<IAIDiagResult>();
            aggregator.NotifyDiagFinish += r => finished.Add(r);
            aggregator.AddNewDiag("d", 3, false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.BreastYOLO);
            aggregator.AddNewInfer("d", "a", 2);
            // Unit a gets images 0 and 1, and b gets image 2, in registration order.
            aggregator.AddNewInfer("d", "b", 1);

            // Only one of the three images is in, so nothing is finished or readable yet.
            aggregator.AddInferResult(Result("d", "b", 1, 100));
            Assert.Empty(finished);
            Assert.Null(aggregator.GetDiagResults("d"));
            aggregator.AddInferResult(Result("d", "a", 2, 10));

            var batch = (AIDiagResultBatchImages)Assert.Single(finished);
            Assert.True(aggregator.GetIsFinish("d"));
            // b's score of 100 lands last even though b reported first, so placement follows
            // registration, not arrival.
            Assert.Equal(new float[] { 10, 11, 100 }, new[] { batch.DiagResult[0].PriorityScore, batch.DiagResult[1].PriorityScore, batch.DiagResult[2].PriorityScore });
            Assert.Equal(10, batch.ImagesInfos[2]["Width"]);
        }

        [Fact]
        public void UnknownDiagsAndOverPushesAreRefused()
        {
            var aggregator = new ResultsAggregator(false, -1);
            // A result for an unregistered diagnosis is dropped without throwing.
            aggregator.AddInferResult(Result("unknown", "x", 1, 0));
            Assert.Null(aggregator.GetDiagResults("unknown"));
            Assert.Throws<ArgumentOutOfRangeException>(() => aggregator.AddNewInfer("unknown", "x", 1));
            Assert.Throws<ArgumentOutOfRangeException>(() => aggregator.GetScanPart("unknown"));

            aggregator.AddNewDiag("d", 2, true, false, true, EnumScanParts.Neck, EnumInferWorkName.ThyroidYOLO);
            // Registering the same id twice throws exactly Exception.
            Assert.Throws<Exception>(() => aggregator.AddNewDiag("d", 2, true, false, true, EnumScanParts.Neck, EnumInferWorkName.ThyroidYOLO));
            aggregator.AddNewInfer("d", "a", 1);
            // Only 1 of the 2 images is left, so a 2-image unit is refused and not counted.
            Assert.Throws<ArgumentOutOfRangeException>(() => aggregator.AddNewInfer("d", "b", 2));
            Assert.Equal(1, aggregator.GetNumExistedInferUnits("d"));
            Assert.Equal(EnumScanParts.Neck, aggregator.GetScanPart("d"));
        }

        [Fact]
        public void ConcurrentPushesGetTheirOwnImageIndexes()
        {
            var aggregator = new ResultsAggregator(false, -1);
            var finished = new List<IAIDiagResult>();
            aggregator.NotifyDiagFinish += r => finished.Add(r);
            aggregator.AddNewDiag("d", 20000, false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.BreastYOLO);
            // Registration runs concurrently, so a single finish with 20000 entries shows that no
            // two units shared an index.
            System.Threading.Tasks.Parallel.For(0, 20000, i => aggregator.AddNewInfer("d", i.ToString(), 1));
            for (int i = 0; i < 20000; i++)
            {
                aggregator.AddInferResult(Result("d", i.ToString(), 1, i));
            }
            Assert.Equal(20000, ((AIDiagResultBatchImages)Assert.Single(finished)).DiagResult.Count);
        }
    }
}
