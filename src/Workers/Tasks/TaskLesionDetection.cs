/*
 * Runs lesion detection on a batch of images, sending each image to an inference network chosen by
 * the organ detected in it and gathering the lesions found under their organs for each image. The
 * first constructor creates one network per distinct network name and maps organs to those names;
 * the second stores ready-made dictionaries, which Clone uses after cloning each network. Process
 * groups image infos by network, may attach contours of other organs from the same image, runs
 * each network over its group, and files each lesion into a per-image map from organ to lesions.
 * Dispose disposes the networks and clears and nulls all three dictionaries.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using AI.Common.Log;
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.InferenceNetworks.Onnx;
using AI.DiagSystem.Workers.TaskInputs;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.Tasks
{
  public class TaskLesionDetection : ITask
  {
    /// <summary>
    /// Several organs may map to the same network name, and they all share one instance; for
    /// example, two organs both mapped to InferNetONNXLesionDetectLiver produce a single
    /// InferNetOnnxLesionDetectLiver.
    /// </summary>
    public TaskLesionDetection(Dictionary<EnumOrgans, EnumInferenceNetworkNames> netNames, Dictionary<EnumOrgans, List<EnumOrgans>> extraContoursParams = null)
    {
      _inferNetworks = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
      _netNames = new ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames>();
      _extraContoursParams = new ConcurrentDictionary<EnumOrgans, List<EnumOrgans>>();

      // Each key organ lists the other organ types whose contours are handed to that organ's
      // network in Process; the lists are stored by reference, not copied.
      if (extraContoursParams !=null)
      {
        foreach (EnumOrgans org in extraContoursParams.Keys)
          _extraContoursParams.TryAdd(org, extraContoursParams[org]);
      }

      foreach (EnumOrgans organ in netNames.Keys)
      {
        EnumInferenceNetworkNames netName = netNames[organ];
        IInferenceNetwork inferNet = null;
        // The network is only built the first time its name appears, so the switch runs once per
        // distinct name.
        if (!_inferNetworks.TryGetValue(netName, out inferNet))
        {
          switch (netName)
          {
            case EnumInferenceNetworkNames.InferNetONNXLesionDetectBreastBIRads:
              {
                inferNet = new InferNetOnnxLesionDetectBreastBIRads();
              }
              break;
            case EnumInferenceNetworkNames.InferNetONNXLesionDetectLiver:
              {
                inferNet = new InferNetOnnxLesionDetectLiver();
              }
              break;
            case EnumInferenceNetworkNames.InferNetONNXLesionDetectLiverYolo:
              {
                inferNet = new InferNetOnnxLesionDetectLiverYolo();
              }
              break;
            case EnumInferenceNetworkNames.InferNetONNXLesionDetectCholecyst:
                {
                    inferNet = new InferNetOnnxLesionDetectCholecyst();
                }
                break;
            case EnumInferenceNetworkNames.InferNetONNXCarotidPlaqueSeg:
                {
                    inferNet = new InferNetOnnxCarotidPlaqueSeg();
                }
                break;
            case EnumInferenceNetworkNames.InferNetONNXLesionDetectThyroidYolo:
                {
                    inferNet = new InferNetOnnxLesionDetectThyroidYolo();
                }break;
            // An unknown name throws at that point, and any networks created for earlier organs
            // stay in _inferNetworks.
            default:
              throw new ArgumentOutOfRangeException("netNames", "Unexpected net name:" + netName.ToString() + " for TaskLesionDetection.");
          }
          IInferenceNetwork net = null;
          if (!_inferNetworks.TryGetValue(netName, out net))
            _inferNetworks.TryAdd(netName, inferNet);
        }
        if (!_netNames.TryAdd(organ, netName))
          throw new ArgumentOutOfRangeException("organ", "the organ:" + organ.ToString() + " is already in the dictionary of _netNames.");
      }
    }

    /// <summary>
    /// The three dictionaries are kept as given, so the caller and this task share them and later
    /// changes on either side are visible to both.
    /// </summary>
    public TaskLesionDetection(ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> inferNets, ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames> netNames, ConcurrentDictionary<EnumOrgans, List<EnumOrgans>> extraContoursParams)
    {
      _inferNetworks = inferNets;
      _netNames = netNames;      
      _extraContoursParams = extraContoursParams;
    }

    public EnumTaskType TaskType
    {
      get { return EnumTaskType.LesionDetection; }
    }

    public void Dispose()
    {
      DoDispose();
      LogHelper.InfoLog("TaskLesionDetection.Dispose");
    }

    public ITaskResult Process(ITaskInput taskInput)
    {
      // The check compares exact types, so an object of a subclass of TaskInputLesionDetect is
      // rejected.
      if(taskInput.GetType() != typeof(TaskInputLesionDetect))
        throw new Exception("The expected taskInput type of TaskInputLesionDetect is:" + typeof(TaskInputLesionDetect).ToString() + ",but got:" + taskInput.GetType().ToString() + ".");
      TaskInputLesionDetect taskIn = (TaskInputLesionDetect)taskInput;
      // Keyed by image index; every detected organ starts with an empty lesion list, so organs
      // with no lesions, or with no network, still appear in the result.
      Dictionary<int, Dictionary <DetectedOrgan, List<DetectedLesion>>> orgLisMap = new Dictionary<int, Dictionary<DetectedOrgan, List<DetectedLesion>>>();
      for (int m = 0; m < taskIn.Organs.Count; ++m)
      {
        orgLisMap.Add(m, new Dictionary<DetectedOrgan, List<DetectedLesion>>());
        List<DetectedOrgan> organList = taskIn.Organs[m];
        for(int n = 0; n < organList.Count; ++n)
        {
          DetectedOrgan organ = organList[n];
          orgLisMap[m].Add(organ, new List<DetectedLesion>());
        }
      }

      Dictionary<EnumInferenceNetworkNames, List<TaskLesionDetectInputImageInfos>> imgInfoListMap = new Dictionary<EnumInferenceNetworkNames, List<TaskLesionDetectInputImageInfos>>();

      // Each image info points through ImageIndex and OrganIndex into taskIn.Organs, and both
      // indexes must be in range.
      for (int l = 0; l < taskIn.ImageInfos.Count; ++l)
      {
        int imageIdx = taskIn.ImageInfos[l].ImageIndex;
        int imgOrgIdx = taskIn.ImageInfos[l].OrganIndex;
        DetectedOrgan dtOrgan = taskIn.Organs[imageIdx][imgOrgIdx];
        List<DetectedOrgan> organsInOneImg = taskIn.Organs[imageIdx];
        List<Point2D[]> extraCntList = new List<Point2D[]>();
        List<EnumOrgans> extraCntParams;
        // When the image's organ has extra contour settings, the contours of every organ in the
        // same image whose type is listed are gathered, including the organ itself if its own type
        // is in the list.
        if (_extraContoursParams.TryGetValue(dtOrgan.Organ, out extraCntParams))
        {
          foreach(DetectedOrgan org in organsInOneImg)
          {
            if (extraCntParams.Contains(org.Organ))
            {
              for (int cntIdx = 0, len = org.Contours.Length; cntIdx < len; ++cntIdx)
                extraCntList.Add(org.Contours[cntIdx]);
            }
          }
        }

        EnumInferenceNetworkNames netName;
        // Images whose organ has no network mapping are skipped without error.
        if (_netNames.TryGetValue(dtOrgan.Organ, out netName))
        {
          if (!imgInfoListMap.ContainsKey(netName))
            imgInfoListMap.Add(netName, new List<TaskLesionDetectInputImageInfos>());
          // ExtraContours is only written when something was found, and it is written on the
          // caller's input image, so the input is changed by this call.
          if (extraCntList.Count != 0)
            taskIn.ImageInfos[l].Image.ExtraContours = extraCntList.ToArray();
          imgInfoListMap[netName].Add(taskIn.ImageInfos[l]);
        }
      }


      // Networks run one after another, and each network processes its images in input order.
      foreach (EnumInferenceNetworkNames netName in imgInfoListMap.Keys)
      {
        List<TaskLesionDetectInputImageInfos> imageInfoList = imgInfoListMap[netName];
        IInferenceNetwork inferNet = null;
        if (!_inferNetworks.TryGetValue(netName, out inferNet))
        {
          throw new ArgumentOutOfRangeException("netName", "the netName is not in the dictionary of _inferNetworks.");
        }
        for (int n = 0; n < imageInfoList.Count; ++n)
        {
          TaskLesionDetectInputImageInfos imageInfo = imageInfoList[n];
          IDetectedObject[] objects = inferNet.Process(imageInfo.Image);
          int imageIdx = imageInfo.ImageIndex;
          int imgOrgIdx = imageInfo.OrganIndex;
          DetectedOrgan dtOrgan = taskIn.Organs[imageIdx][imgOrgIdx];
          // Every returned object must be exactly a DetectedLesion, or the whole call throws and
          // no result is returned.
          foreach (IDetectedObject obj in objects)
          {
            if (obj.GetType() != typeof(DetectedLesion))
            {
              throw new Exception("The expected detected object type for a lesion detect is DetectedLesion, but got:" + obj.GetType().ToString() + ".");
            }
            DetectedLesion detLesion = (DetectedLesion)obj;
            // If the network reports a lesion on another organ, a new organ key is built with the
            // lesion's scan part and organ but the original organ's confidence, box, contours and
            // descriptions; whether repeated lesions share that key depends on how DetectedOrgan
            // compares for equality.
            if (dtOrgan.Organ != detLesion.Organ)
            {
              DetectedOrgan newDtOrgan = new DetectedOrgan(detLesion.Scanpart, detLesion.Organ, dtOrgan.Confidence, dtOrgan.BoundingBox, dtOrgan.Contours, dtOrgan.Descriptions);
              if (!orgLisMap[imageIdx].ContainsKey(newDtOrgan))
                orgLisMap[imageIdx].Add(newDtOrgan, new List<DetectedLesion>());
              orgLisMap[imageIdx][newDtOrgan].Add(detLesion);
            }
            else
              orgLisMap[imageIdx][dtOrgan].Add(detLesion);
          }
        }
      }

      List<Dictionary<DetectedOrgan, List<DetectedLesion>>> resultLesions = new List<Dictionary<DetectedOrgan, List<DetectedLesion>>>();
      // Only the first BatchSize images are returned; BatchSize larger than the number of organ
      // lists throws KeyNotFoundException, while with three organ lists and BatchSize 2 the third
      // image's entries are dropped.
      for (int n = 0; n < taskIn.BatchSize; ++n)
      {
        resultLesions.Add(orgLisMap[n]);
      }

      return new TaskResultLesionDetection(true, resultLesions);
    }

    /// <summary>
    /// Each network is cloned with the given method, the organ-to-name map is copied entry by
    /// entry, and the extra contour lists are shared with the original rather than copied.
    /// </summary>
    public ITask Clone(EnumCloneMethod cloneMethod)
    {
      ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> clonedNets = new ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork>();
      foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
      {
        IInferenceNetwork inferenceNetwork = null;
        if (!_inferNetworks.TryGetValue(netName, out inferenceNetwork))
          throw new ArgumentOutOfRangeException("netName", "the netName " + netName.ToString() + " is not in the dictionary of _inferNetworks.");
        // Keys come from a dictionary and are unique, so the TryAdd failure branch can only fire
        // if clonedNets is changed elsewhere.
        if (!clonedNets.TryAdd(netName, inferenceNetwork.Clone(cloneMethod)))
          throw new ArgumentOutOfRangeException("netName", "the netName " + netName.ToString() + " is already in the dictionary of clonedNets.");
      }

      ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames> clonedNetNames = new ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames>();
      foreach (EnumOrgans organ in _netNames.Keys)
      {
        clonedNetNames.TryAdd(organ, _netNames[organ]);
      }
      ConcurrentDictionary<EnumOrgans, List<EnumOrgans>> clonedExtraContourParams = new ConcurrentDictionary<EnumOrgans, List<EnumOrgans>>();
      foreach (EnumOrgans organ in _extraContoursParams.Keys)
      {
        clonedExtraContourParams.TryAdd(organ, _extraContoursParams[organ]);
      }

      return new TaskLesionDetection(clonedNets, clonedNetNames, clonedExtraContourParams);
    }

    public event EventHandler<LogEventArgs> NotifyLog;

    /// <summary>
    /// Returns a new list of network names, one entry per network instance held.
    /// </summary>
    public List<EnumInferenceNetworkNames> InferNetNames
    {
      get
      {
        List<EnumInferenceNetworkNames> netNameList = new List<EnumInferenceNetworkNames>();
        foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
        {
          if (!netNameList.Contains(netName))
            netNameList.Add(netName);
        }
        return netNameList;
      }
    }

    /// <summary>
    /// Throws for a name this task never created or received, instead of returning null.
    /// </summary>
    public IInferenceNetwork GetInferNetFromName(EnumInferenceNetworkNames netName)
    {
      if (!_inferNetworks.ContainsKey(netName))
        throw new ArgumentOutOfRangeException("netName", "Unexpected netName:" + netName.ToString() + ".");
      return _inferNetworks[netName];
    }

    /// <summary>
    /// The name must already be present; this method replaces a network but never adds one.
    /// </summary>
    public void SetInferNetAccordingToName(EnumInferenceNetworkNames netName, bool disposeOldNet, IInferenceNetwork net)
    {
      IInferenceNetwork oldNet;
      if (!_inferNetworks.TryGetValue(netName, out oldNet))
        throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
      // The old network is disposed before the swap, so if TryUpdate then fails the entry still
      // holds the disposed network.
      if (disposeOldNet && (oldNet != null))
        oldNet.Dispose();
      // TryUpdate only succeeds if the entry still holds oldNet, so a replacement made by another
      // thread in between makes this call throw.
      if (!_inferNetworks.TryUpdate(netName, net, oldNet))
        throw new ArgumentOutOfRangeException("netName", "the key " + netName.ToString() + " is not in the dictionary of _inferenceNetworks");
    }

    /// <summary>
    /// The requested CPU count is ignored.
    /// </summary>
    public void SetCalCore(int calCPU)
    {
    }

    #region Private members
    private ConcurrentDictionary<EnumInferenceNetworkNames, IInferenceNetwork> _inferNetworks;
    private ConcurrentDictionary<EnumOrgans, EnumInferenceNetworkNames> _netNames;
    /// <summary>
    /// Maps an organ to the organ types whose contours Process passes to its network as extra
    /// contours.
    /// </summary>
    ConcurrentDictionary<EnumOrgans, List<EnumOrgans>> _extraContoursParams;

    /// <summary>
    /// Networks are keyed by name, so an instance shared by several organs is disposed once; null
    /// entries are skipped.
    /// </summary>
    private void DoDispose()
    {
      if (_inferNetworks != null)
      {
        foreach (EnumInferenceNetworkNames netName in _inferNetworks.Keys)
        {
          IInferenceNetwork net = null;
          if (_inferNetworks.TryGetValue(netName, out net))
          {
            if (net != null)
              net.Dispose();
          }
        }
        _inferNetworks.Clear();
        // Fields are set to null, so Process or Clone called after Dispose fails with
        // NullReferenceException.
        _inferNetworks = null;
      }
      _netNames?.Clear();
      _netNames = null;
      _extraContoursParams?.Clear();
      _extraContoursParams = null;
    }
    #endregion
  }
}
