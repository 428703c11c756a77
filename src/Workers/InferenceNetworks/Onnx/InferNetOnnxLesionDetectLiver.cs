/*
 * Wraps two liver ONNX sub-networks, InferNetOnnxLiverFocalSeg and InferNetOnnxLiverDiffuseClr, as
 * one IInferenceNetwork. LoadNetwork unpacks a single blob into exactly two models and tells them
 * apart by byte length; PreProcess, RunModel and PostProcess forward to both sub-networks in that
 * order, and Process runs the three in sequence. PostProcess merges the focal results and the
 * first diffuse result whose Label differs from the default, adding one default result only when
 * the merge is empty. Clone copies each sub-network and hands the pair to the second constructor,
 * which marks the head loaded.
 */
using System;
using System.Collections.Generic;
using AI.Common;
using AI.Common.Tools;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.InferenceNetworks.Onnx
{
    /// <summary>
    /// 肝脏输出头
    /// </summary>
    public class InferNetOnnxLesionDetectLiver : IInferenceNetwork
    {
        #region 内部类成员
        /// <summary>模型是否成功加载</summary>
        private volatile bool _modelLoaded = false;

        /// <summary>
        /// Created unloaded by the parameterless constructor or passed in already loaded by Clone;
        /// Dispose releases both.
        /// </summary>
        private InferNetOnnxLiverFocalSeg _liverFocal;
        private InferNetOnnxLiverDiffuseClr _liverDiffuse;

        //发现病灶标签信息
        private readonly bool _focalModelBiggerThanDiffuseModel = true;
        /// <summary>
        /// Its Label identifies no-finding results from both sub-networks, and its fields fill the
        /// fallback result.
        /// </summary>
        private LabelInfo _defaultLabelInfo = null;
        #endregion


        #region 基本信息
        /// <summary>
        /// 哈希码:vNetwork-TrainParams-Target-Input
        /// </summary>
        public string HashCode { get { return "29961901820cac5bbccb786c6fda4353"; } }
        /// <summary>
        /// 网络名称
        /// </summary>
        public string NetworkName { get { return "OutputHead-Liver-SemanticSegAndClassifier.emd"; } }
        /// <summary>
        /// 模型是否已经被成功加载
        /// </summary>
        public bool ModelLoaded { get { return _modelLoaded; } }
        #endregion

        #region 公共方法
        /// <summary>
        /// 加载神经网络：注意：此输出头需要输入多个网络模型：此处对应的分别是 小病灶分割模型+粗粒度分类
        /// </summary>
        /// <param name="core">核心调度类对象</param>
        /// <param name="device">预测过程中使用的是CPU还是GPU</param>
        /// <param name="trainedNetwork">经过训练的神经网络</param>
        public void LoadNetwork(InferenceCore core, EnumDeviceType device, byte[] trainedNetwork)
        {
            // Any device other than CPU is refused before the blob is unpacked.
            if (device != EnumDeviceType.CPU)
            {
                throw new ArgumentOutOfRangeException("device", "The expected type of device is:" + EnumDeviceType.CPU.ToString() + ",but got:" + device.ToString() + ".");
            }
            var modelDatas = ModelFileHelper.DeserializeModelDatas(trainedNetwork);
            // Exactly two models must come out of the blob; any other count throws.
            if (modelDatas.Count != 2)
            {
                throw new ArgumentException("The expected trainedNetwork is a combination of 2 subNet, but got " + modelDatas.Count.ToString() + ".", "trainedNetwork");
            }
            // Equal byte lengths are rejected because length is the only thing the assignment
            // below can go by.
            if (modelDatas[0].Length == modelDatas[1].Length)
            {
                throw new ArgumentException("The subNet size should be diffrent from each other.", "modelSize");
            }

            // In both branches, the focal segmenter receives the larger blob and the diffuse
            // classifier the smaller one.
            if ((_focalModelBiggerThanDiffuseModel && modelDatas[0].Length > modelDatas[1].Length) ||
                (!_focalModelBiggerThanDiffuseModel && modelDatas[0].Length < modelDatas[1].Length))
            {
                // Example: lengths 25 MB and 6 MB in that order take this branch, so the focal
                // segmenter gets the 25 MB model.
                byte[] focalOnnxFlie = new byte[modelDatas[0].Length];
                // Copying into new arrays keeps each sub-network from sharing the arrays
                // DeserializeModelDatas returned.
                Buffer.BlockCopy(modelDatas[0], 0, focalOnnxFlie, 0, modelDatas[0].Length);
                byte[] diffuseOnnxFlie = new byte[modelDatas[1].Length];
                Buffer.BlockCopy(modelDatas[1], 0, diffuseOnnxFlie, 0, modelDatas[1].Length);
                _liverFocal.LoadNetwork(core, device, focalOnnxFlie);
                _liverDiffuse.LoadNetwork(core, device, diffuseOnnxFlie);
            } else
            {
                // Reverse order, say 6 MB then 25 MB, lands here and swaps the indices so the
                // focal segmenter still gets the 25 MB model.
                byte[] focalOnnxFlie = new byte[modelDatas[1].Length];
                Buffer.BlockCopy(modelDatas[1], 0, focalOnnxFlie, 0, modelDatas[1].Length);
                byte[] diffuseOnnxFlie = new byte[modelDatas[0].Length];
                Buffer.BlockCopy(modelDatas[0], 0, diffuseOnnxFlie, 0, modelDatas[0].Length);
                _liverFocal.LoadNetwork(core, device, focalOnnxFlie);
                _liverDiffuse.LoadNetwork(core, device, diffuseOnnxFlie);
            }
            // Reached only if both sub-loads succeed; a throw from the diffuse load leaves the
            // head unloaded with the focal network already loaded.
            _modelLoaded = true;
        }
        /// <summary>
        /// 对待预测图像进行预处理，准备进行模型预测
        /// </summary>
        /// <param name="image">输入图像</param>
        public void PreProcess(InferenceNetworkInputImage image)
        {
            if (!_modelLoaded)
            {
                // Because Process calls this first, this check stops the whole pipeline on an
                // unloaded head; RunModel and PostProcess do not check again.
                throw new ArgumentNullException("_inferSession", "The model should be successfully loaded before use.");
            }
            _liverFocal.PreProcess(image);
            _liverDiffuse.PreProcess(image);
        }
        /// <summary>
        /// 运行模型：在此计算并保存预测结果
        /// </summary>
        public void RunModel()
        {
            // Runs each sub-network on the input it prepared in PreProcess, focal before diffuse.
            _liverFocal.RunModel();
            _liverDiffuse.RunModel();
        }
        /// <summary>
        /// 对预测结果进行后处理
        /// </summary>
        /// <param name="image">输入图像</param>
        public IDetectedObject[] PostProcess(InferenceNetworkInputImage image)
        {
            var focalRet = _liverFocal.PostProcess(image);
            var diffuseRet = _liverDiffuse.PostProcess(image);
            //合并两个模型的结果
            List<IDetectedObject> detectedObjs = new List<IDetectedObject>();
            foreach (var ob in focalRet)
            {
                // Focal results with the default Label mean no finding and are left out.
                if(ob.Label != _defaultLabelInfo.Label)
                {
                    detectedObjs.Add(ob);
                }
            }
            // The diffuse result is read only at index 0; an empty array would throw
            // IndexOutOfRangeException.
            var diffuseOb = diffuseRet[0];
            if (diffuseOb.Label != _defaultLabelInfo.Label)
            {
                detectedObjs.Add(diffuseOb);
            }
            // With no finding from either sub-network, one default result is added using raw
            // image.Confidence, priority PriorityWeight times that confidence, image.ROI and
            // image.Contours.
            if (detectedObjs.Count <= 0)
            {
                IDetectedObject newDetect = new DetectedLesion(
                    _defaultLabelInfo.ScanPart, _defaultLabelInfo.Organ, _defaultLabelInfo.LesionType, _defaultLabelInfo.Label,
                    image.Confidence, _defaultLabelInfo.PriorityWeight * image.Confidence,
                    _defaultLabelInfo.PriorityLevelMin, _defaultLabelInfo.PriorityLevelMax, image.ROI, image.Contours);
                detectedObjs.Add(newDetect);
            }
            return detectedObjs.ToArray();
        }
        /// <summary>
        /// 识别主入口函数：依次进行图像预处理、运行模型、结果后处理
        /// </summary>
        /// <param name="image">输入图像</param>
        public IDetectedObject[] Process(InferenceNetworkInputImage image)
        {
            PreProcess(image);
            RunModel();
            return PostProcess(image);
        }
        /// <summary>
        /// 释放神经网络对象资源
        /// </summary>
        public void Dispose()
        {
            DoDispose();
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// 克隆模型
        /// </summary>
        /// <param name="cloneMethod">按Batch克隆还是按设备id克隆</param>
        public IInferenceNetwork Clone(EnumCloneMethod cloneMethod)
        {
            if (!_modelLoaded)
            {
                // Cloning an unloaded head gives a fresh head whose sub-networks are new and
                // unloaded.
                return new InferNetOnnxLesionDetectLiver();
            }
            // The casts need each sub-network's Clone to return its own type, or
            // InvalidCastException is thrown.
            var cloneFocal = (InferNetOnnxLiverFocalSeg)_liverFocal.Clone(cloneMethod);
            var cloneDiffuse = (InferNetOnnxLiverDiffuseClr)_liverDiffuse.Clone(cloneMethod);
            // The second constructor marks the new head loaded without running LoadNetwork.
            return new InferNetOnnxLesionDetectLiver(cloneFocal, cloneDiffuse);
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        public InferNetOnnxLesionDetectLiver()
        {
            ModelParamsAssign();
            _liverFocal = new InferNetOnnxLiverFocalSeg();
            _liverDiffuse = new InferNetOnnxLiverDiffuseClr();
        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="netFocal">已加载的小病灶分割模型</param>
        /// <param name="netDiffuse">已加载的粗粒度分类模型</param>
        public InferNetOnnxLesionDetectLiver(InferNetOnnxLiverFocalSeg netFocal, InferNetOnnxLiverDiffuseClr netDiffuse)
        {
            ModelParamsAssign();
            _liverFocal = netFocal;
            _liverDiffuse = netDiffuse;
            // The loaded flag is set without checking netFocal or netDiffuse, so callers must pass
            // loaded sub-networks.
            _modelLoaded = true;
        }
        /// <summary>
        /// 敞析负责资源的回收
        /// </summary>
        private void DoDispose()
        {
            // The null-conditional calls skip sub-networks never assigned; clearing the flag makes
            // a later PreProcess throw rather than run disposed networks.
            _liverDiffuse?.Dispose();
            _liverFocal?.Dispose();
            _modelLoaded = false;
        }
        #endregion
        #region 私有成员
        //模型的参数设置
        private void ModelParamsAssign()
        {
            // Only the default label is set here; labels of real findings come from the
            // sub-networks themselves.
            _defaultLabelInfo = new LabelInfo(EnumLabelType.ImageLabel, EnumLesionType.NoObviousAbnormality, EnumScanParts.Abdomen, EnumOrgans.Liver, 0, 0, 0.1f, 0.05f, 0.1f);
        }
        #endregion
    }
}
