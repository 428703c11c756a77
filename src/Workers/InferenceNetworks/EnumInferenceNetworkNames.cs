namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// Names of the inference networks. Inserting a member shifts the values of the members after
    /// it, so new names go at the end.
    /// </summary>
    public enum EnumInferenceNetworkNames
    {
        /// <summary>
        /// 乳腺BIRADS病灶检测模型
        /// </summary>
        InferNetONNXLesionDetectBreastBIRads,
        /// <summary>
        /// 乳腺病灶轮廓分割模型
        /// </summary>
        InferNetONNXLesionContourSegBreast,
        /// <summary>
        /// 乳腺腹部颈部切面分类模型
        /// </summary>
        InferNetONNXScanPartClrBreastAbdomenNeck,
        /// <summary>
        /// 腹部器官检测模型
        /// </summary>
        InferNetONNXOrganDetectorAbdomen,
        /// <summary>
        /// 肝脏病灶检测模型
        /// </summary>
        InferNetONNXLesionDetectLiver,
        /// <summary>
        /// 肝脏病灶检测模型yolo展示结节直径
        /// </summary>
        InferNetONNXLesionDetectLiverYolo,
        /// <summary>
        /// 肝脏病灶轮廓分割模型
        /// </summary>
        InferNetONNXLesionContourSegLiver,
        /// <summary>
        /// 胆囊病灶检测模型
        /// </summary>
        InferNetONNXLesionDetectCholecyst,
        /// <summary>
        /// 颈动脉血管（IMT）分割模型
        /// </summary>
        InferNetONNXCarotidArterySeg,
        /// <summary>
        /// 颈动脉斑块分割模型
        /// </summary>
        InferNetONNXCarotidPlaqueSeg,
        /// <summary>
        /// 颈部切面器官检测模型
        /// </summary>
        InferNetONNXOrganDetectorThyroidCarotidArtery,
        /// <summary>
        /// 甲状腺病灶检测模型
        /// </summary>
        InferNetONNXLesionDetectThyroidYolo,
        /// <summary>
        /// 甲状腺病灶轮廓分割模型
        /// </summary>
        InferNetONNXLesionContourSegThyroid,
        /// <summary>
        /// 甲状腺斑块描述模型
        /// </summary>
        InferNetOnnxThyroidCalcificationDescription,
        /// <summary>
        /// 乳腺钙化描述网络(自研)
        /// </summary>
        InferNetOnnxBreastCalcificationDescription,
    }
}
