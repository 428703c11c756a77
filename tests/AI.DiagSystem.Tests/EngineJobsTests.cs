/*
 * Runs the library's jobs on frames drawn by DrawnImages and checks the organs, lesion boxes,
 * labels, events and files they produce. The jobs go through AIDiagSystem, WorkerManager, single
 * tasks and CalCore. Asynchronous answers are caught by handlers that add to BlockingCollections,
 * and tests take from them with a timeout, so a missing event fails the test instead of hanging
 * it. The Field helper reads private state by reflection, such as the worker table, a network's
 * session options and the disposing flag. This lets tests check thread counts and shutdown, which
 * have no public accessor.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.Tasks;
using AI.DiagSystem.Workers.WorkerInputs;
using AI.DiagSystem.Workers.WorkerResults;
using Microsoft.ML.OnnxRuntime;
using Xunit;

namespace AI.DiagSystem.Tests
{
    /// <summary>
    /// The library's jobs as a caller runs them, on drawn frames over the stand-ins.
    /// </summary>
    public class EngineJobsTests
    {
        private static readonly string _networks = Path.Combine(AppContext.BaseDirectory, "Networks");

        /// <summary>
        /// Keeps the order the result lists organs in. Tests compare whole arrays, so a neck frame
        /// must give Thyroid before CarotidArtery.
        /// </summary>
        private static EnumOrgans[] Organs(AIDiagResultPerImg result)
        {
            return result.DiagResultsForEachOrgan.Select(o => o.Organ).ToArray();
        }

        /// <summary>
        /// Both Single calls throw unless there is exactly one breast organ holding exactly one
        /// object. Calling this alone therefore asserts that the frame yielded one lesion.
        /// </summary>
        private static DetectedObject BreastLesion(AIDiagResultPerImg result)
        {
            return result.DiagResultsForEachOrgan.Single(o => o.Organ == EnumOrgans.Breast).DetectedObjects.Single();
        }

        /// <summary>
        /// Walks from the runtime type up through its base types, because GetField with NonPublic
        /// does not return private fields declared on a base class. The most derived match wins. A
        /// renamed field ends in MissingFieldException carrying the type and field name.
        /// </summary>
        private static object Field(object owner, string name)
        {
            for (var type = owner.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (field != null)
                {
                    return field.GetValue(owner);
                }
            }
            throw new MissingFieldException(owner.GetType().Name, name);
        }

        [Fact]
        public void EveryPerformanceLevelDiagnosesAndGivesItsThreadsToTheNetworks()
        {
            foreach (var performance in new[] { EnumPerformance.Low, EnumPerformance.Medium, EnumPerformance.High, EnumPerformance.Maximum })
            {
                var system = new AIDiagSystem(performance, _networks, EnumInferWorkName.OrganIdentification);
                // Looks up key 0 in the manager's private worker table, and the indexer throws if
                // no worker has that key.
                var workers = (ConcurrentDictionary<int, Worker>)Field(Field(system, "_workerManager"), "_workers");
                var sessionOption = (SessionOptions)Field(workers[0].GetInferNetFromName(EnumInferenceNetworkNames.InferNetONNXOrganDetectorAbdomen), "_sessionOption");
                // Expected threads per level: a fraction of the cores, rounded, at least 1 and
                // capped. With 10 cores, Maximum gives round(8)=8, cap 8, so 8. High gives
                // round(6)=6, capped to 4. Medium gives round(4)=4, capped to 2. Low is always 1.
                // With 1 core, Medium's round(0.4)=0 is raised to 1.
                int expected = performance == EnumPerformance.Maximum ? Math.Min(Math.Max((int)Math.Round(Environment.ProcessorCount * 0.8), 1), 8) : performance == EnumPerformance.High ? Math.Min(Math.Max((int)Math.Round(Environment.ProcessorCount * 0.6), 1), 4) : performance == EnumPerformance.Medium ? Math.Min(Math.Max((int)Math.Round(Environment.ProcessorCount * 0.4), 1), 2) : 1;
                Assert.Equal(expected, sessionOption.IntraOpNumThreads);
                // Thread settings must not change the answer: at every level the abdomen frame
                // gives only the liver.
                Assert.Equal(new[] { EnumOrgans.Liver }, Organs(system.EvaluateOneImage(DrawnImages.Abdomen().ToImage())));
                // Disposed inside the loop, so each level's engine is released before the next one
                // is built.
                system.Dispose();
            }
        }

        [Fact]
        public void OneImageBlockingAndNotBlocking()
        {
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.BreastYOLO);
            var finished = new BlockingCollection<IAIDiagResult>();
            var times = new BlockingCollection<InferTimeEventArgs>();
            system.NotifyDiagFinish += r => finished.Add(r);
            system.NotifyInferTime += (s, e) => times.Add(e);

            // The blocking call still raises NotifyDiagFinish and NotifyInferTime, checked just
            // below with a one-second wait.
            var lesion = BreastLesion(system.EvaluateOneImage(DrawnImages.Breast().ToImage()));
            // Full-frame coordinates: the lesion ellipse is centred at x 300 with radius 30, so
            // its left edge is 270, allowed within 4 pixels.
            Assert.InRange(lesion.BoundingBox.Left, 266, 274);
            Assert.Empty(lesion.Contours);
            Assert.True(finished.TryTake(out _, 1000));
            Assert.True(times.TryTake(out _, 1000));

            // A frame already cut to the picture, with the options given per call.
            var cropped = DrawnImages.Breast().ToImage().CropRect(DrawnImages.Picture);
            // The call's own scan part and work take the place of the engine's BreastYOLO work for
            // this request only. The call returns an id at once, and the answer arrives through
            // NotifyDiagFinish.
            string diagId = system.EvaluateOneImageAsync(cropped, true, true, false, EnumScanParts.Breast, EnumInferWorkName.Default);
            Assert.True(finished.TryTake(out IAIDiagResult result, 30000));
            Assert.Equal(diagId, result.DiagId);
            var seg = BreastLesion(((AIDiagResultBatchImages)result).DiagResult[0]);
            // The frame was cut to the picture, whose left edge is 100, so the same lesion now
            // starts near 270 − 100 = 170.
            Assert.InRange(seg.BoundingBox.Left, 166, 174);
            // Unlike the blocking call above, this request produces contours, and the timing keys
            // below show that contour segmentation ran.
            Assert.NotEmpty(seg.Contours);
            Assert.True(times.TryTake(out InferTimeEventArgs time, 1000));
            // One frame was sent, so one frame is reported as inferred.
            Assert.Equal(1, time.InferSize);
            Assert.Contains("LesionContourSegmentation", time.TimeElapsed.Keys);
            system.Dispose();
        }

        [Fact]
        public void BatchBlockingAndNotBlocking()
        {
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.OrganIdentification);
            // The third frame is converted to Bgr, while the first two stay Rgb as ToImage makes
            // them. Mixed color types in one batch must all still be diagnosed.
            var frames = new List<RawImage> { DrawnImages.Abdomen().ToImage(), DrawnImages.Neck().ToImage(), DrawnImages.Breast().ToImage().Clone(EnumColorType.Bgr) };
            var results = system.EvaluateBatchOfImages(frames);
            // The caller's own RGB frames are left to it; only the RGB copy of the last is freed.
            Assert.Equal(DrawnImages.Width, frames[0].Width);
            // Results are indexed in the order of the frames passed in.
            Assert.Equal(new[] { EnumOrgans.Liver }, Organs(results[0]));
            Assert.Equal(new[] { EnumOrgans.Thyroid, EnumOrgans.CarotidArtery }, Organs(results[1]));
            Assert.Equal(new[] { EnumOrgans.Breast }, Organs(results[2]));

            var finished = new BlockingCollection<IAIDiagResult>();
            system.NotifyDiagFinish += r => finished.Add(r);
            // The same list goes in again, which works only because the blocking call left the
            // caller's frames usable, as checked above.
            string diagId = system.EvaluateBatchOfImagesAsync(frames);
            Assert.True(finished.TryTake(out IAIDiagResult result, 30000));
            Assert.Equal(diagId, result.DiagId);
            // The async answer comes as one AIDiagResultBatchImages holding every frame's result
            // in its DiagResult.
            Assert.Equal(new[] { EnumOrgans.Breast }, Organs(((AIDiagResultBatchImages)result).DiagResult[2]));
            system.Dispose();
        }

        [Fact]
        public void LongFilePushedInChunks()
        {
            // Frames filled by the thyroid, so that a normal frame is too unlike a diffuse one to be
            // corrected by the frames before it.
            Func<byte, RawImage> thyroid = gray => new DrawnImages(false).Rectangle(new Rect(0, 0, 640, 480), 20).Rectangle(new Rect(20, 20, 600, 440), gray).ToImage();
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.ThyroidYOLO);
            var finished = new BlockingCollection<IAIDiagResult>();
            system.NotifyDiagFinish += r => finished.Add(r);
            // Declares three frames in all. Pushes are counted against this total, and results can
            // only be fetched once it is reached.
            string diagId = system.StartEvalutationOfMultipleImageBatches(3);
            // The two frames at gray 165 are the ones the vote below counts as diffuse. The last
            // frame, at gray 140, is the normal one.
            system.PushOneBatchOfImagesAsync(diagId, new List<RawImage> { thyroid(165), thyroid(165) });
            // Pushing more than declared is refused before anything is queued.
            Assert.Throws<ArgumentOutOfRangeException>(() => system.PushOneBatchOfImagesAsync(diagId, new List<RawImage> { thyroid(140), thyroid(140) }));
            // Asking before every frame was pushed is refused.
            Assert.Throws<ArgumentOutOfRangeException>(() => system.GetEvaluationsOfPushedMultipleImageBatches(diagId));
            system.PushOneBatchOfImagesAsync(diagId, new List<RawImage> { thyroid(140) });

            // Fetched only after all three frames are pushed. The dictionary key is the frame's
            // position in the file, so results are ordered by key before comparing.
            var results = system.GetEvaluationsOfPushedMultipleImageBatches(diagId);
            // Only one second is allowed: the test expects the per-frame answer to have been
            // raised by the time the file's results are returned.
            Assert.True(finished.TryTake(out IAIDiagResult raw, 1000));
            Func<AIDiagResultPerImg, int> label = r => r.DiagResultsForEachOrgan.Single(o => o.Organ == EnumOrgans.Thyroid).DetectedObjects.Single().Label;
            // The last frame alone is normal; the file's vote (two of three diffuse) makes it diffuse.
            Assert.Equal(0, label(((AIDiagResultBatchImages)raw).DiagResult[2]));
            // Label 7 is what this test reads as diffuse and 0 as normal. The file's vote sets
            // every frame, the last one included, to 7.
            Assert.Equal(new[] { 7, 7, 7 }, results.OrderBy(r => r.Key).Select(r => label(r.Value)));
            system.Dispose();
        }

        [Fact]
        public void FailedRequestsGiveEmptyResultsErrorsAndLogsAtOnce()
        {
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.BreastYOLO);
            var errors = new BlockingCollection<ErrorEventArgs>();
            var logs = new BlockingCollection<LogEventArgs>();
            system.NotifyError += (s, e) => errors.Add(e);
            system.NotifyLog += (s, e) => logs.Add(e);
            // Runs the blocking call on a pool thread with a 60-second limit. A request that never
            // returns then fails the assertion instead of stalling the test run.
            Func<EnumScanParts, EnumInferWorkName, AIDiagResultPerImg> evaluate = (scanPart, work) =>
            {
                // The three false flags and explicit scan part and work override the engine's
                // defaults for this call.
                var request = Task.Run(() => system.EvaluateOneImage(DrawnImages.Breast().ToImage(), false, false, false, scanPart, work));
                Assert.True(request.Wait(60000));
                return request.Result;
            };

            // A scan part the crop has no method for fails the chain; an unsupported work fails
            // the dispatch. Both come back at once as an empty result, with an error.
            Assert.Empty(evaluate(EnumScanParts.Heart, EnumInferWorkName.Default).DiagResultsForEachOrgan);
            Assert.True(errors.TryTake(out _, 1000));
            Assert.Empty(evaluate(EnumScanParts.NotSpecified, EnumInferWorkName.BreastDSOD).DiagResultsForEachOrgan);
            Assert.True(errors.TryTake(out _, 1000));

            // A work whose network file is missing fails the switch on the worker, and comes back
            // the same way.
            string folder = Directory.CreateTempSubdirectory().FullName;
            // Copies every network file except the thyroid ones. The BreastYOLO engine below can
            // still start, but a switch to ThyroidYOLO cannot load its network.
            foreach (string file in Directory.GetFiles(_networks).Where(f => !f.Contains("Thyroid")))
            {
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            }
            // The first engine is disposed before the second is built on the partial folder.
            system.Dispose();
            system = new AIDiagSystem(EnumPerformance.Low, folder, EnumInferWorkName.BreastYOLO);
            // Errors are subscribed again on the new engine, but logs are not. The Bgr warning
            // asserted below therefore comes from the first engine's Rgb frames.
            system.NotifyError += (s, e) => errors.Add(e);
            Assert.Empty(evaluate(EnumScanParts.NotSpecified, EnumInferWorkName.ThyroidYOLO).DiagResultsForEachOrgan);
            Assert.True(errors.TryTake(out _, 1000));

            // A frame that is not Bgr is only a warning.
            Assert.Contains(logs, l => l.LogType == EnumLogType.WARN && l.Msg.Contains("Bgr"));
            system.Dispose();
            // The temporary folder is deleted only after the engine holding its networks is
            // disposed.
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ARequestFromTheFinishHandlerOfAFailedDispatchIsAnswered()
        {
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.BreastYOLO);
            var finished = new BlockingCollection<IAIDiagResult>();
            int asked = 0;
            // The handler both records each answer and, once, makes a new request from inside the
            // finish event.
            system.NotifyDiagFinish += r =>
            {
                finished.Add(r);
                // Exchange lets only the first finish trigger a request, so the answer to that
                // request does not start an endless chain.
                if (Interlocked.Exchange(ref asked, 1) == 0)
                {
                    system.EvaluateOneImageAsync(DrawnImages.Breast().ToImage());
                }
            };

            // BreastDSOD fails at dispatch, as the failure test shows. Its empty finish event is
            // what triggers the follow-up request.
            system.EvaluateOneImageAsync(DrawnImages.Breast().ToImage(), false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.BreastDSOD);
            Assert.True(finished.TryTake(out _, 10000));
            // The second finish must be the follow-up being answered. BreastLesion throws unless
            // it holds exactly one breast lesion.
            Assert.True(finished.TryTake(out IAIDiagResult next, 10000));
            BreastLesion(((AIDiagResultBatchImages)next).DiagResult[0]);
            system.Dispose();
        }

        [Fact]
        public void ProducersWaitingForRoomInAFullQueueAreLetIn()
        {
            // Every request carries a breast frame and differs only by id and work, so the work
            // alone decides whether dispatch fails.
            Func<string, EnumInferWorkName, WorkerInputBatchImages> input = (id, work) => new WorkerInputBatchImages(id, id, DrawnImages.Breast().ToImage(), false, false, false, EnumScanParts.NotSpecified, work);

            // A queue of one: a request behind a failed dispatch is let in and answered.
            var manager = new WorkerManager(1, 1, 1, 1, _networks, EnumInferWorkName.BreastYOLO);
            var finished = new BlockingCollection<IWorkerResult>();
            manager.NotifyInferFinish += (s, e) => finished.Add(e.WorkerResult);
            manager.AddInferRequest(input("a", EnumInferWorkName.BreastDSOD));
            // Run on a pool thread with a time limit: the second request waits for room. It must
            // get in once the failed request leaves the single slot, and not stay blocked.
            Assert.True(Task.Run(() => manager.AddInferRequest(input("b", EnumInferWorkName.BreastYOLO))).Wait(10000));
            Assert.True(finished.TryTake(out _, 10000));
            Assert.True(finished.TryTake(out IWorkerResult answered, 10000));
            Assert.True(((WorkerResultBatchImages)answered).Succeed);
            manager.Dispose();

            // While the worker is busy and the queue is full, disposing lets the waiting request go.
            var gate = new ManualResetEventSlim();
            manager = new WorkerManager(1, 1, 1, 1, _networks, EnumInferWorkName.BreastYOLO);
            // Each finish handler blocks on the gate. This keeps the worker busy inside the event,
            // so the queue stays full and later pushes must wait.
            manager.NotifyInferFinish += (s, e) => gate.Wait();
            var pushes = Task.Run(() =>
            {
                foreach (string id in new[] { "a", "b", "c" })
                {
                    manager.AddInferRequest(input(id, EnumInferWorkName.BreastYOLO));
                }
            });
            // After one second the producer has still not finished, so at least one push is
            // waiting for room.
            Assert.False(pushes.Wait(1000));
            var dispose = Task.Run(() => manager.Dispose());
            // The gate opens only after Dispose has set the private _disposing flag. The worker
            // thus finishes its job while shutdown is already under way.
            Assert.True(SpinWait.SpinUntil(() => (bool)Field(manager, "_disposing"), 10000));
            gate.Set();
            Assert.True(dispose.Wait(10000));
            // The blocked producer must return once disposal has begun, instead of waiting forever
            // for room.
            Assert.True(pushes.Wait(10000));
        }

        [Fact]
        public void DebugSwitchesWriteTheLogAndTheInputImages()
        {
            string logs = Path.Combine(AppContext.BaseDirectory, "Logs");
            string images = Path.Combine(AppContext.BaseDirectory, "DebugImages");
            // Leftover folders from earlier runs are removed, so the absence check below starts
            // from nothing.
            foreach (var folder in new[] { logs, images })
            {
                if (Directory.Exists(folder))
                {
                    Directory.Delete(folder, true);
                }
            }
            var system = new AIDiagSystem(EnumPerformance.Low, _networks, EnumInferWorkName.OrganIdentification);
            system.EvaluateOneImage(DrawnImages.Abdomen().ToImage());
            // With both switches off, an evaluation creates neither folder.
            Assert.False(Directory.Exists(logs) || Directory.Exists(images));

            system.EnableDebugLogWrite = true;
            system.EnableDebugImageWrite = true;
            system.EvaluateOneImage(DrawnImages.Abdomen().ToImage());
            // The switches are turned off before the files are read, so no later write can add to
            // the checks.
            system.EnableDebugLogWrite = false;
            system.EnableDebugImageWrite = false;
            // Assert.Single requires exactly one log file, and it must name the method that ran.
            Assert.Contains("AIDiagSystem.EvaluateOneImage", File.ReadAllText(Assert.Single(Directory.GetFiles(logs))));
            byte[] saved = File.ReadAllBytes(Assert.Single(Directory.GetFiles(images)));
            // A binary PPM of the whole frame: 640 × 480 × 3 = 921600 pixel bytes, plus the
            // 15-byte header "P6\n640 480\n255\n", gives 921615 bytes.
            Assert.Equal(DrawnImages.Width * DrawnImages.Height * 3 + "P6\n640 480\n255\n".Length, saved.Length);
            system.Dispose();
        }

        [Fact]
        public void ValidModuleNamesForTheCloud()
        {
            // Both the members and their order are fixed by this comparison.
            Assert.Equal(new[] { EnumAIModuleNames.BreastLesionDetectBIRADS, EnumAIModuleNames.LiverLesionDetect, EnumAIModuleNames.ThyroidLesionDetect }, AIDiagSystem.GetValidModuleNamesForVclound());
        }

        [Fact]
        public void WorkerManagerRunsUserDefinedWorksAndRefusesBadOnes()
        {
            var crop = new Dictionary<EnumScanParts, EnumCropMethodName> { { EnumScanParts.NotSpecified, EnumCropMethodName.CvCoreDll } };
            var scanPart = new Dictionary<EnumScanParts, EnumInferenceNetworkNames> { { EnumScanParts.NotSpecified, EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck } };
            var abdomen = new Dictionary<List<EnumScanParts>, EnumInferenceNetworkNames> { { new List<EnumScanParts> { EnumScanParts.Abdomen }, EnumInferenceNetworkNames.InferNetONNXOrganDetectorAbdomen } };
            var lesions = new Dictionary<EnumOrgans, EnumInferenceNetworkNames> { { EnumOrgans.Liver, EnumInferenceNetworkNames.InferNetONNXLesionDetectLiver }, { EnumOrgans.Cholecyst, EnumInferenceNetworkNames.InferNetONNXLesionDetectCholecyst } };
            var carotid = new Dictionary<List<EnumScanParts>, EnumInferenceNetworkNames> { { new List<EnumScanParts> { EnumScanParts.NotSpecified }, EnumInferenceNetworkNames.InferNetONNXCarotidArterySeg } };
            // UserDefine1 chains crop, scan-part classification, abdomen organ detection and liver
            // and gallbladder lesion detection. UserDefine2 classifies with an empty map, then
            // finds the carotid artery under the NotSpecified scan part.
            var works = new Dictionary<EnumInferWorkName, List<ITask>>
            {
                { EnumInferWorkName.UserDefine1, new List<ITask> { new TaskUltrasonicImageRegionSegmentation(crop), new TaskScanPartClassification(scanPart), new TaskOrganDetection(abdomen), new TaskLesionDetection(lesions) } },
                { EnumInferWorkName.UserDefine2, new List<ITask> { new TaskUltrasonicImageRegionSegmentation(crop), new TaskScanPartClassification(new Dictionary<EnumScanParts, EnumInferenceNetworkNames>()), new TaskOrganDetection(carotid) } },
            };
            // The manager starts on UserDefine1, and the dictionary makes both user works
            // available to requests.
            var manager = new WorkerManager(16, 1, 1, 1, _networks, EnumInferWorkName.UserDefine1, works);
            var finished = new BlockingCollection<WorkerResultBatchImages>();
            manager.NotifyInferFinish += (s, e) => finished.Add((WorkerResultBatchImages)e.WorkerResult);

            // A small dark ellipse (gray 40) beside the liver. The assertion below expects it to
            // come out as a Cholecyst organ.
            var abdomenFrame = DrawnImages.Abdomen().Ellipse(420, 300, 30, 20, 40).ToImage();
            manager.AddInferRequest(new WorkerInputBatchImages("a", "a", abdomenFrame, false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.UserDefine1));
            Assert.True(finished.TryTake(out var first, 30000));
            var organs = first.WorkerResult[0].DiagResultsForEachOrgan;
            // At least one liver object must carry a label from 1 to 4.
            Assert.Contains(organs.Single(o => o.Organ == EnumOrgans.Liver).DetectedObjects, l => l.Label >= 1 && l.Label <= 4);
            Assert.Single(organs, o => o.Organ == EnumOrgans.Cholecyst);

            // The result goes through the data contract serializer as its attributes declare.
            var serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(WorkerResultBatchImages));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, first);
            stream.Position = 0;
            var copied = (WorkerResultBatchImages)serializer.ReadObject(stream);
            Assert.Equal(organs.Select(o => o.Organ), copied.WorkerResult[0].DiagResultsForEachOrgan.Select(o => o.Organ));
            // The per-frame image information survives the round trip along with the organ list.
            Assert.Equal(first.ImagesInfos[0]["Width"], copied.ImagesInfos[0]["Width"]);

            // This request names UserDefine2, so the worker switches works between requests on the
            // same manager.
            manager.AddInferRequest(new WorkerInputBatchImages("b", "b", DrawnImages.Carotid().ToImage(), false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.UserDefine2));
            Assert.True(finished.TryTake(out var second, 30000));
            Assert.Equal(new[] { EnumOrgans.CarotidArtery }, Organs(second.WorkerResult[0]));
            manager.Dispose();

            // Redefining a built-in work name is refused when the manager is built.
            Assert.Throws<ArgumentOutOfRangeException>(() => new WorkerManager(16, 1, 1, 1, _networks, EnumInferWorkName.BreastYOLO,
                new Dictionary<EnumInferWorkName, List<ITask>> { { EnumInferWorkName.BreastYOLO, works[EnumInferWorkName.UserDefine1] } }));
            // A user work with an empty task list is refused in the same way.
            Assert.Throws<ArgumentOutOfRangeException>(() => new WorkerManager(16, 1, 1, 1, _networks, EnumInferWorkName.BreastYOLO,
                new Dictionary<EnumInferWorkName, List<ITask>> { { EnumInferWorkName.UserDefine3, new List<ITask>() } }));
        }

        [Fact]
        public void ParallelCropAnswersEachBatchWithItsOwnFrames()
        {
            var crop = new Dictionary<EnumScanParts, EnumCropMethodName> { { EnumScanParts.NotSpecified, EnumCropMethodName.CvCoreDll } };
            var works = new Dictionary<EnumInferWorkName, List<ITask>>
            {
                { EnumInferWorkName.UserDefine1, new List<ITask> { new TaskUltrasonicImageRegionSegmentation(crop), new TaskScanPartClassification(new Dictionary<EnumScanParts, EnumInferenceNetworkNames>()) } },
            };
            var manager = new WorkerManager(16, 1, 1, 2, _networks, EnumInferWorkName.UserDefine1, works);
            var finished = new BlockingCollection<WorkerResultBatchImages>();
            manager.NotifyInferFinish += (s, e) => finished.Add((WorkerResultBatchImages)e.WorkerResult);

            var first = new List<RawImage> { DrawnImages.Breast().ToImage(), DrawnImages.Neck().ToImage() };
            manager.AddInferRequest(new WorkerInputBatchImages("a", "a", first, false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.UserDefine1));
            Assert.True(finished.TryTake(out var firstResult, 30000));
            // The second frame's result carries a box within 3 pixels of the 440-pixel picture
            // width. The crop kept each frame's own region.
            Assert.InRange(firstResult.WorkerResult[1].DiagResultsForEachOrgan[0].OrganBoundBox.Width, DrawnImages.Picture.Width - 3, DrawnImages.Picture.Width);

            // A scan part with no crop method fails its batch only.
            manager.AddInferRequest(new WorkerInputBatchImages("h", "h", first, false, false, false, EnumScanParts.Heart, EnumInferWorkName.UserDefine1));
            Assert.True(finished.TryTake(out var failed, 30000));
            // The failed batch reports Succeed false, and the manager goes on to answer the next
            // batch.
            Assert.False(failed.Succeed);

            // No picture is drawn here: a gray-60 rectangle spans x 50 to 350 and y 40 to 240,
            // unlike the earlier frames.
            var smaller = new DrawnImages(false).Rectangle(new Rect(50, 40, 300, 200), 60).ToImage();
            manager.AddInferRequest(new WorkerInputBatchImages("b", "b", smaller, false, false, false, EnumScanParts.NotSpecified, EnumInferWorkName.UserDefine1));
            Assert.True(finished.TryTake(out var secondResult, 30000));
            var box = Assert.Single(secondResult.WorkerResult).Value.DiagResultsForEachOrgan[0].OrganBoundBox;
            // The left edge near 50 and bottom near 240 come from this frame's own rectangle, not
            // from a region left over from the earlier batches.
            Assert.InRange(box.Left, 50, 53);
            Assert.InRange(box.Bottom, 237, 240);
            manager.Dispose();
        }

        [Fact]
        public void AFailedComputationIsReportedAtOnceAndNotAsAnOverrun()
        {
            // int.Parse throws on the text given to it, so the computation fails at once.
            var core = new CalCore<string, int>(int.Parse);
            var errors = new BlockingCollection<ErrorEventArgs>();
            int overruns = 0;
            core.NotifyError += (s, e) => errors.Add(e);
            core.NotifyOverTime += (s, e) => overruns++;
            var watch = System.Diagnostics.Stopwatch.StartNew();
            // Allowed 3000 ms, but the run must end within 2000. The failure has to end the wait,
            // not let it run out the limit.
            core.Run(0, "not a number", 3000);
            Assert.InRange(watch.ElapsedMilliseconds, 0, 2000);
            Assert.True(errors.TryTake(out _, 1000));
            // A failure is reported only as an error, never counted as an overrun.
            Assert.Equal(0, overruns);
        }

        [Fact]
        public void ContourSegmentationKeepsALesionItFindsNothingInAndOutlivesADisposedClone()
        {
            var netName = EnumInferenceNetworkNames.InferNetONNXLesionContourSegBreast;
            var task = new TaskLesionContourSegmentation(new Dictionary<EnumOrgans, EnumInferenceNetworkNames> { { EnumOrgans.Breast, netName } }, new Dictionary<EnumOrgans, EnumLesionSegMethodNames>(), 15, 45, 0.15);
            var net = task.GetInferNetFromName(netName);
            // Loaded the way a worker loads a network: its file is read by name and hash, then
            // loaded on CPU.
            net.LoadNetwork(new InferenceCore(), EnumDeviceType.CPU, InferenceNetworkUtils.ReadNetworkDataFromFile(_networks, net.NetworkName, net.HashCode));
            // A deep clone including the model is disposed at once. The source task must still run
            // afterwards.
            task.Clone(EnumCloneMethod.DeepCloneIncludeModel).Dispose();

            var breast = new DetectedOrgan(EnumScanParts.Breast, EnumOrgans.Breast, 0.9f, DrawnImages.Picture);
            // The lesion box fits the drawn ellipse (300 ± 30, 220 ± 20, so 270 to 330 and 200 to
            // 240). The second box lies on plain gray-60 tissue.
            Rect lesion = new Rect(270, 200, 61, 41), plainTissue = new Rect(150, 120, 60, 40);
            var lesions = new[] { lesion, plainTissue }.Select(box => new DetectedLesion(EnumScanParts.Breast, EnumOrgans.Breast, EnumLesionType.FocalLesion, 3, 0.9f, 0.5f, 0f, 1f, box)).ToList();
            var input = new TaskInputLesionContourSegmentation(new List<RawImage> { DrawnImages.Breast().ToImage() }, new List<Rect> { DrawnImages.Picture },
                new List<Dictionary<DetectedOrgan, List<DetectedLesion>>> { new Dictionary<DetectedOrgan, List<DetectedLesion>> { { breast, lesions } } }, true);
            var segmented = ((TaskResultLesionContourSegmentation)task.Process(input)).TaskResult[0][breast];
            // The real lesion gets one contour, while the box over plain tissue gets none.
            Assert.Equal(new[] { 1, 0 }, segmented.Select(l => l.Contours.Length));
            // A lesion with nothing found in it is still returned, with its box unchanged.
            Assert.Equal(plainTissue, segmented[1].BoundingBox);
            task.Dispose();
        }
    }
}
