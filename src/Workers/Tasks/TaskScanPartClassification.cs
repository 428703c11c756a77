/*
 * Classifies the scan part of each image in a batch. If the batch's declared scan part has a
 * registered network, every image is run through it and must yield exactly one DetectedScanPart.
 * Otherwise each image simply gets the declared scan part with confidence 1 and its own ROI. The
 * constructor maps scan parts to network names and keeps one shared network per name; Clone
 * rebuilds both tables with cloned networks, and Dispose releases the networks.
 */
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.InferenceNetworks.Onnx;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.Tasks
{
    public class TaskScanPartClassification : ITask
    {
        public event EventHandler<LogEventArgs> NotifyLog;

        /// <summary>
        /// Scan part to network name; Process looks up the batch's single declared scan part here.
        /// </summary>
        ConcurrentDictionary<EnumScanParts, EnumInferenceNetworkNames> _netNames;
        /// <summary>
        /// One network per name, shared by all scan parts mapped to that name.
        /// </summary>
        ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> _inferNetworks;

        public EnumTaskType TaskType => EnumTaskType.ScanPartClassification;

        /// <summary>
        /// Only InferNetONNXScanPartClrBreastAbdomenNeck is accepted; any other name throws. A
        /// network object is created for every entry, but only the first one created for a name is
        /// stored.
        /// </summary>
        public TaskScanPartClassification(Dictionary<EnumScanParts, EnumInferenceNetworkNames> netNames)
        {
            _netNames = new ConcurrentDictionary<EnumScanParts, EnumInferenceNetworkNames>();
            _inferNetworks = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();

            //get the inference networks according to the names
            foreach (EnumScanParts scanPart in netNames.Keys)
            {
                EnumInferenceNetworkNames netName = netNames[scanPart];
                IInferenceNetwork network = null;
                switch (netName)
                {
                    case EnumInferenceNetworkNames.InferNetONNXScanPartClrBreastAbdomenNeck:
                        network = new InferNetOnnxScanPartClrBreastAbdomenNeck();
                        break;

                    default:
                        throw new ArgumentOutOfRangeException("netNames", "Unexpected net name:" + netName.ToString() + " for TaskScanPartClassification.");
                }

                if (!_netNames.TryAdd(scanPart, netName))
                {
                    throw new ArgumentException("scanPart", "the scanPart of " + scanPart.ToString() + " is already in the dictionary of _netNames.");
                }

                IInferenceNetwork net;
                if (!_inferNetworks.TryGetValue(netName, out net))
                {
                    _inferNetworks.TryAdd(netName, network);
                }
            }
        }

        /// <summary>
        /// Stores the given tables by reference without copying; Clone passes freshly built tables
        /// here.
        /// </summary>
        public TaskScanPartClassification(ConcurrentDictionary<EnumScanParts, EnumInferenceNetworkNames> netNames, ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> inferNets)
        {
            _netNames = netNames;
            _inferNetworks = inferNets;
        }

        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("TaskScanPartClassification.Dispose");
        }

        /// <summary>
        /// The whole batch shares one declared ScanPart, and the result holds one DetectedScanPart
        /// per image in input order.
        /// </summary>
        public ITaskResult Process(ITaskInput taskInput)
        {
            //check the taskInput's type
            if (taskInput.GetType() != typeof(TaskInputScanPartClassifier))
            {
                throw new Exception("The expected taskInput type of TaskScanPartClassifier is:" + typeof(TaskInputScanPartClassifier).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
            }

            TaskInputScanPartClassifier expectedTaskInput = (TaskInputScanPartClassifier)taskInput;

            //process each of images of TaskInputScanPartClassifier
            List<DetectedScanPart> detectedScanParts = new List<DetectedScanPart>();

            EnumInferenceNetworkNames netName;
            if (_netNames.TryGetValue(expectedTaskInput.ScanPart, out netName))
            {
                IInferenceNetwork inferNet;
                if (!_inferNetworks.TryGetValue(netName, out inferNet))
                {
                    throw new ArgumentOutOfRangeException("_inferenceNetworks", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
                }

                // The network path counts Images, while the fallback path below counts BatchSize.
                List<InferenceNetworkInputImage> netInputs = expectedTaskInput.Images;
                int batchSize = netInputs.Count;
                for (int i = 0; i < batchSize; i++)
                {
                    IDetectedObject[] netDetections = inferNet.Process(netInputs[i]);
                    // Each image must yield exactly one detection; zero or several throws and
                    // discards the results gathered so far.
                    if (netDetections.Length != 1)
                    {
                        throw new Exception("The expected number of DetectedScanPart for each image is 1, but got:" + netDetections.Length.ToString() + ".");
                    }
                    IDetectedObject detectedOb = netDetections[0];
                    // The single detection must be exactly a DetectedScanPart; any other type
                    // makes the whole call throw.
                    if (detectedOb.GetType() != typeof(DetectedScanPart))
                    {
                        throw new Exception("The expected detected object type for a scanpart classifier is DetectedScanPart, but got:" + detectedOb.GetType().ToString() + ".");
                    }

                    detectedScanParts.Add((DetectedScanPart)detectedOb);
                }
            }
            else
            {
                // No network for the declared part, so each image keeps that part with confidence
                // 1 and its own ROI as the box. Example: a Breast batch of two images with no
                // Breast entry gives two Breast results at confidence 1.
                for (int i = 0; i < expectedTaskInput.BatchSize; i++)
                {
                    DetectedScanPart detectedScanPart = new DetectedScanPart(expectedTaskInput.ScanPart, 1f, expectedTaskInput.Images[i].ROI);
                    detectedScanParts.Add(detectedScanPart);
                }
            }

            // The success flag is always true; errors are thrown instead.
            return new TaskResultScanPartClassification(true, detectedScanParts);
        }

        /// <summary>
        /// Clones every network with cloneMethod and copies the name table, whose enum values need
        /// no deeper copy. The clone's tables are separate from these; whether its networks share
        /// state with the originals depends on IInferenceNetwork.Clone.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> clonedNets = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
            foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
            {
                IInferenceNetwork originalNet;
                if (!_inferNetworks.TryGetValue(netName, out originalNet))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName: " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
                }

                ///put the cloned Net to the dictionary
                if (!clonedNets.TryAdd(netName, originalNet.Clone(cloneMethod)))
                {
                    throw new ArgumentException("netName", "the netName: " + netName.ToString() + " is already in the dictionary of clonedNets");
                }
            }

            ConcurrentDictionary<EnumScanParts, EnumInferenceNetworkNames> clonedNetNames = new ConcurrentDictionary<EnumScanParts, EnumInferenceNetworkNames>();
            foreach (EnumScanParts scanPart in _netNames.Keys)
            {
                EnumInferenceNetworkNames originalNetName;
                if (!_netNames.TryGetValue(scanPart, out originalNetName))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart: " + scanPart.ToString() + " is not in the dictionary of _netNames");
                }

                if (!clonedNetNames.TryAdd(scanPart, originalNetName))
                {
                    throw new ArgumentException("scanPart", "the scanPart: " + scanPart.ToString() + " is already in the dictionary of clonedNetNames");
                }
            }

            return new TaskScanPartClassification(clonedNetNames, clonedNets);
        }

        /// <summary>
        /// Builds a new list of the registered names on each call.
        /// </summary>
        public List<EnumInferenceNetworkNames> InferNetNames
        {
            get
            {
                List<EnumInferenceNetworkNames> netNames = new List<EnumInferenceNetworkNames>();
                foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
                {
                    if (!netNames.Contains(netName))
                    {
                        netNames.Add(netName);
                    }
                }

                return netNames;
            }
        }

        /// <summary>
        /// Throws ArgumentOutOfRangeException for a name that was not registered at construction.
        /// </summary>
        public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
        {
            if (!_inferNetworks.ContainsKey(netName))
            {
                throw new ArgumentOutOfRangeException("netName", "Unexpected netName:" + netName.ToString() + ".");
            }
            else
            {
                return _inferNetworks[netName];
            }
        }

        /// <summary>
        /// Replaces the instance under an already registered name, disposing the old one first when
        /// disposeOldNet is set.
        /// </summary>
        public void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net)
        {
            IInferenceNetwork curNet;
            if (!_inferNetworks.TryGetValue(netName, out curNet))
            {
                throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
            }

            if (disposeOldNet && curNet != null)
            {
                curNet.Dispose();
            }

            // TryUpdate swaps only while the stored value is still curNet; if another thread
            // replaced it in between, this throws.
            if (!_inferNetworks.TryUpdate(netName, net, curNet))
            {
                throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
            }
        }

        /// <summary>
        /// Always throws NotSupportedException; this task takes no CPU core setting.
        /// </summary>
        public void SetCalCore(int calCPU)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Disposes each non-null network, then clears and nulls both tables; a repeated Dispose
        /// skips these steps.
        /// </summary>
        private void DoDispose()
        {
            if (_inferNetworks != null)
            {
                foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
                {
                    IInferenceNetwork inferNetwork;
                    if (_inferNetworks.TryGetValue(netName, out inferNetwork))
                    {
                        if (inferNetwork != null)
                        {
                            inferNetwork.Dispose();
                        }
                    }
                }

                _inferNetworks.Clear();
                _inferNetworks = null;
            }

            if (_netNames != null)
            {
                _netNames?.Clear();
                _netNames = null;
            }
        }
    }
}
