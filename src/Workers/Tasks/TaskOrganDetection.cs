/*
 * Runs organ detection over a batch of images. Each image is routed, according to its classified
 * scan part, to the inference networks registered for that part, and the results are gathered into
 * one list of detected organs per image. The first constructor builds three tables from a map of
 * scan-part lists to network names: the network instances by name, the name for each scan-part
 * list, and the list of names for each single scan part. Images whose scan part has no network, or
 * whose networks find nothing, get a single fallback organ taken from the scan part. Clone
 * rebuilds the tables with cloned networks, and Dispose releases the networks and drops all
 * tables.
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
    public class TaskOrganDetection : ITask
    {
        public event EventHandler<LogEventArgs> NotifyLog;
        public EnumTaskType TaskType => EnumTaskType.OrganDetection;

        /// <summary>
        /// Network instances keyed by name; one instance per name is shared by every scan part that
        /// maps to it, and Dispose releases these.
        /// </summary>
        private ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> _inferNetworks;
        /// <summary>
        /// Keys are List references, which compare by identity, so two lists holding the same parts
        /// count as different keys; Clone copies this table but Process does not read it.
        /// </summary>
        private ConcurrentDictionary<List<EnumScanParts>, EnumInferenceNetworkNames> _netNames;
        /// <summary>
        /// Lookup used by Process: for one scan part, every network name whose input list named it,
        /// in the order the input map was enumerated.
        /// </summary>
        private ConcurrentDictionary<EnumScanParts, List<EnumInferenceNetworkNames>> _netPerScanPart;

        /// <summary>
        /// Throws ArgumentOutOfRangeException for any network name other than the three organ
        /// networks handled in the switch below.
        /// </summary>
        public TaskOrganDetection(Dictionary<List<EnumScanParts>, EnumInferenceNetworkNames> netNames)
        {
            _inferNetworks = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
            _netNames = new ConcurrentDictionary<List<EnumScanParts>, EnumInferenceNetworkNames>();
            _netPerScanPart = new ConcurrentDictionary<EnumScanParts, List<EnumInferenceNetworkNames>>();

            //get the inference networks according to the names
            foreach (List<EnumScanParts> scanParts in netNames.Keys)
            {
                EnumInferenceNetworkNames netName = netNames[scanParts];
                IInferenceNetwork network;
                // A network already created for an earlier key is reused, so keys that share a
                // name share one instance.
                if (!_inferNetworks.TryGetValue(netName, out network))
                {
                    switch (netName)
                    {
                        case EnumInferenceNetworkNames.InferNetONNXOrganDetectorAbdomen:
                            network = new InferNetOnnxOrganDetectorAbdomen();
                            break;

                        case EnumInferenceNetworkNames.InferNetONNXCarotidArterySeg:
                            network = new InferNetOnnxCarotidArterySeg();
                            break;

                        case EnumInferenceNetworkNames.InferNetONNXOrganDetectorThyroidCarotidArtery:
                            network = new InferNetOnnxOrganDetectorThyroidCarotidArtery();
                            break;

                        default:
                            throw new ArgumentOutOfRangeException("netNames", "Unexpected net name:" + netName.ToString() + " for TaskOrganDetection.");
                    }

                    IInferenceNetwork net;
                    if (!_inferNetworks.TryGetValue(netName, out net))
                    {
                        _inferNetworks.TryAdd(netName, network);
                    }
                }

                foreach (EnumScanParts scanPart in scanParts)
                {
                    List<EnumInferenceNetworkNames> listOfNetNames;
                    if (!_netPerScanPart.TryGetValue(scanPart, out listOfNetNames))
                    {
                        if (!_netPerScanPart.TryAdd(scanPart, new List<EnumInferenceNetworkNames>() { netName }))
                        {
                            throw new ArgumentOutOfRangeException("scanPart", "the scanPart:" + scanPart.ToString() + " is already in the dictionary of _netPerScanPart.");
                        }
                    }
                    else
                    {
                        // The stored list is not changed in place: a copy with netName appended
                        // replaces it through TryUpdate, which succeeds only if the stored value
                        // is still the list reference read above. Example: Neck listed under two
                        // keys with names A then B ends up with the list [A, B].
                        List<EnumInferenceNetworkNames> newValue = new List<EnumInferenceNetworkNames>();
                        foreach (EnumInferenceNetworkNames name in listOfNetNames)
                        {
                            newValue.Add(name);
                        }

                        newValue.Add(netName);
                        if (!_netPerScanPart.TryUpdate(scanPart, newValue, listOfNetNames))
                        {
                            throw new ArgumentException("_netPerScanPart", "failed at updating the value with the key of " + scanPart.ToString() + ".");
                        }
                    }
                }

                if (!_netNames.TryAdd(scanParts, netName))
                {
                    throw new ArgumentOutOfRangeException("scanParts", "the scanParts:" + scanParts?.ToString() + " is already in the dictionary of _netNames.");
                }
            }
        }

        /// <summary>
        /// Stores the three tables by reference without copying, so they stay shared with the
        /// caller; Clone uses this with freshly built tables.
        /// </summary>
        public TaskOrganDetection(ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> inferNets, ConcurrentDictionary<List<EnumScanParts>, EnumInferenceNetworkNames> netNames, ConcurrentDictionary<EnumScanParts, List<EnumInferenceNetworkNames>> netPerScanPart)
        {
            _inferNetworks = inferNets;
            _netNames = netNames;
            _netPerScanPart = netPerScanPart;
        }

        /// <summary>
        /// Releases the networks and empties the tables; a second call finds the fields null and
        /// only logs again.
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("TaskOrganDetection.Dispose");
        }

        /// <summary>
        /// Returns one list of DetectedOrgan per image in input order, so entry i of the result
        /// belongs to Images[i]; ScanParts and Images must hold at least BatchSize entries.
        /// </summary>
        public ITaskResult Process(ITaskInput taskInput)
        {
            //check the taskInput's type
            if (taskInput.GetType() != typeof(TaskInputOrganDetect))
            {
                throw new Exception("The expected taskInput type of TaskOrganDetect is:" + typeof(TaskInputOrganDetect).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
            }

            TaskInputOrganDetect expectedTaskInput = (TaskInputOrganDetect)taskInput;

            //process each of images of TaskInputOrganDetect
            Dictionary<EnumInferenceNetworkNames, List<InferenceNetworkInputImage>> netImageInputs = new Dictionary<EnumInferenceNetworkNames, List<InferenceNetworkInputImage>>();
            // Images are grouped per network, and netIndice keeps each queued image's batch index
            // so results can be written back to the right slot. Example: in a batch of three where
            // images 0 and 2 map to one network, that network gets [img0, img2] with indices [0,
            // 2].
            Dictionary<EnumInferenceNetworkNames, List<int>> netIndice = new Dictionary<EnumInferenceNetworkNames, List<int>>();
            List<List<DetectedOrgan>> listOfListOfDetectedOrgan = new List<List<DetectedOrgan>>();

            for (int i = 0; i < expectedTaskInput.BatchSize; i++)
            {
                //first check if the image's scanPart has inference networks associted
                EnumScanParts scanPart = expectedTaskInput.ScanParts[i].Scanpart;
                float scanPartConf = expectedTaskInput.ScanParts[i].Confidence;
                List<EnumInferenceNetworkNames> netNames;
                if (_netPerScanPart.TryGetValue(scanPart, out netNames))
                {
                    foreach (EnumInferenceNetworkNames netName in netNames)
                    {
                        //only the images with the same scanpart will be passed to the same network
                        if (!netImageInputs.ContainsKey(netName))
                        {
                            netImageInputs.Add(netName, new List<InferenceNetworkInputImage>());
                            netIndice.Add(netName, new List<int>());
                        }

                        netImageInputs[netName].Add(expectedTaskInput.Images[i]);
                        netIndice[netName].Add(i);
                    }

                    // An empty placeholder keeps this list aligned with the batch index; network
                    // results fill it later, or the compensation pass does if none arrive.
                    listOfListOfDetectedOrgan.Add(new List<DetectedOrgan>());
                }
                else
                {
                    // No network for this scan part: the image gets one organ taken from the scan
                    // part itself, with the scan-part confidence, the image ROI as its box and no
                    // contours.
                    List<DetectedOrgan> detectedOrgans = new List<DetectedOrgan>();
                    EnumOrgans organEnum;
                    // Only Breast, Abdomen and Neck map to an organ; every other scan part gives
                    // EnumOrgans.Null.
                    switch (scanPart)
                    {
                        case EnumScanParts.Breast:
                            organEnum = EnumOrgans.Breast;
                            break;

                        case EnumScanParts.Abdomen:
                            organEnum = EnumOrgans.Abdomen;
                            break;

                        case EnumScanParts.Neck:
                            organEnum = EnumOrgans.Neck;
                            break;

                        default:
                            organEnum = EnumOrgans.Null;
                            break;
                    }
                    DetectedOrgan detectedOrgan = new DetectedOrgan(scanPart, organEnum, 1f * scanPartConf, expectedTaskInput.Images[i].ROI, new Point2D[0][]);
                    detectedOrgans.Add(detectedOrgan);

                    listOfListOfDetectedOrgan.Add(detectedOrgans);
                }
            }

            // Each network processes its queued images one at a time, in the order they were
            // queued.
            foreach (EnumInferenceNetworkNames netName in netImageInputs.Keys)
            {
                List<InferenceNetworkInputImage> netImages = netImageInputs[netName];
                List<int> indice = netIndice[netName];
                IInferenceNetwork network;
                if (!_inferNetworks.TryGetValue(netName, out network))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName " + netName.ToString() + " is not in the dictionary of _inferNetworks.");
                }

                for (int j = 0; j < netImages.Count; j++)
                {
                    IDetectedObject[] detectedObjects = network.Process(netImages[j]);
                    int index = indice[j];
                    foreach (IDetectedObject detectedOb in detectedObjects)
                    {
                        // Every detection must be exactly a DetectedOrgan; any other type makes
                        // the whole call throw.
                        if (detectedOb.GetType() != typeof(DetectedOrgan))
                        {
                            throw new Exception("The expected detected object type for a organ detect is DetectedScanPart, but got:" + detectedOb.GetType().ToString() + ".");
                        }

                        DetectedOrgan detectedObTrans = (DetectedOrgan)detectedOb;
                        // When an organ is reported again for the same image, by the same or
                        // another network, its confidence, box and contours are passed to
                        // AddContours on the entry already in the list instead of adding a second
                        // entry.
                        int sameOrganIndex = listOfListOfDetectedOrgan[index].FindIndex(x => x.Organ == detectedObTrans.Organ);
                        if (sameOrganIndex != -1)
                        {
                            listOfListOfDetectedOrgan[index][sameOrganIndex].AddContours(detectedObTrans.Confidence, detectedObTrans.BoundingBox, detectedObTrans.Contours);
                        }
                        else
                        {
                            listOfListOfDetectedOrgan[index].Add(detectedObTrans);
                        }
                    }
                }
            }

            //compensate the images without any detected organ
            for (int i = 0; i < expectedTaskInput.BatchSize; i++)
            {
                if (listOfListOfDetectedOrgan[i].Count <= 0)
                {
                    EnumScanParts scanPart = expectedTaskInput.ScanParts[i].Scanpart;
                    float scanPartConf = expectedTaskInput.ScanParts[i].Confidence;
                    EnumOrgans organEnum;
                    switch (scanPart)
                    {
                        case EnumScanParts.Breast:
                            organEnum = EnumOrgans.Breast;
                            break;

                        case EnumScanParts.Abdomen:
                            organEnum = EnumOrgans.Abdomen;
                            break;

                        case EnumScanParts.Neck:
                            organEnum = EnumOrgans.Neck;
                            break;

                        default:
                            organEnum = EnumOrgans.Null;
                            break;
                    }
                    DetectedOrgan detectedOrgan = new DetectedOrgan(scanPart, organEnum, 1f * scanPartConf, expectedTaskInput.Images[i].ROI, new Point2D[0][]);
                    listOfListOfDetectedOrgan[i].Add(detectedOrgan);
                }
            }

            // The success flag is always true here; failures surface as exceptions instead.
            return new TaskResultOrganDetection(true, listOfListOfDetectedOrgan);
        }

        /// <summary>
        /// Builds separate tables: each network is cloned with cloneMethod, and every scan-part
        /// list and name list is copied into a new List before all are passed to the table
        /// constructor. The copied list keys are new instances, so they never match the original's
        /// keys by reference.
        /// </summary>
        public ITask Clone(EnumCloneMethod cloneMethod)
        {
            ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> clonedNets = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
            foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
            {
                IInferenceNetwork originalNet;
                if (!_inferNetworks.TryGetValue(netName, out originalNet))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName :" + netName.ToString() + " is not in the dictionary of _inferNetworks.");
                }

                ///put the cloned Net to the dictionary
                if (!clonedNets.TryAdd(netName, originalNet.Clone(cloneMethod)))
                {
                    throw new ArgumentOutOfRangeException("netName", "the netName :" + netName.ToString() + "is already in the dictionary of clonedNets.");
                }
            }

            ConcurrentDictionary<List<EnumScanParts>, EnumInferenceNetworkNames> clonedNetNames = new ConcurrentDictionary<List<EnumScanParts>, EnumInferenceNetworkNames>();
            foreach (List<EnumScanParts> scanParts in _netNames.Keys)
            {
                EnumInferenceNetworkNames originalNetName;
                if (!_netNames.TryGetValue(scanParts, out originalNetName))
                {
                    throw new ArgumentOutOfRangeException("scanParts", "the scanParts" + scanParts?.ToString() + " is not in the dictionary of _netNames.");
                }

                List<EnumScanParts> clonedScanParts = new List<EnumScanParts>();
                foreach (EnumScanParts scanPart in scanParts)
                {
                    clonedScanParts.Add(scanPart);
                }
                if (!clonedNetNames.TryAdd(clonedScanParts, originalNetName))
                {
                    throw new ArgumentOutOfRangeException("clonedScanParts", "the clonedScanParts " + clonedScanParts?.ToString() + " is already in the dictionary of clonedNetNames.");
                }
            }

            ConcurrentDictionary<EnumScanParts, List<EnumInferenceNetworkNames>> clonedNetPerScanPart = new ConcurrentDictionary<EnumScanParts, List<EnumInferenceNetworkNames>>();
            foreach (EnumScanParts scanPart in _netPerScanPart.Keys)
            {
                List<EnumInferenceNetworkNames> netList;
                if (!_netPerScanPart.TryGetValue(scanPart, out netList))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart" + scanPart.ToString() + "is not in the dictionary of _netPerScanPart.");
                }

                List<EnumInferenceNetworkNames> clonedNetList = new List<EnumInferenceNetworkNames>();
                foreach (EnumInferenceNetworkNames netName in netList)
                {
                    clonedNetList.Add(netName);
                }

                if (!clonedNetPerScanPart.TryAdd(scanPart, clonedNetList))
                {
                    throw new ArgumentOutOfRangeException("scanPart", "the scanPart " + scanPart.ToString() + " is already in the dictionary of clonedNetPerScanPart.");
                }
            }

            return new TaskOrganDetection(clonedNets, clonedNetNames, clonedNetPerScanPart);
        }

        /// <summary>
        /// Builds a new list of the registered network names on each call; changing it does not
        /// affect the task.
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
        /// Replaces the instance under an already registered name; new names cannot be added this
        /// way. With disposeOldNet set, the old instance is disposed before the swap, so callers
        /// must not keep using it.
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
        /// Disposes every non-null network, then clears and nulls all three tables; members that
        /// read the tables should not be called after this.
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

            if (_netPerScanPart != null)
            {
                _netPerScanPart?.Clear();
                _netPerScanPart = null;
            }
        }
    }
}
