/*
 * Lists the inference work configurations that can be named, with Default as the first,
 * zero-valued member and the rest as fixed names.
 */
namespace AI.DiagSystem
{
    /// <summary>
    /// 推理工作名称
    /// </summary>
    public enum EnumInferWorkName
    {
        Default,
        BreastYOLO_LiverYOLO_ThyroidYOLO,
        BreastDSOD_LiverYOLO,
        BreastDSOD_LiverKerasSeg,
        BreastYOLO,
        BreastDSOD,
        UserDefine1,
        UserDefine2,
        UserDefine3,
        CarotidArteryPlaque,
        ThyroidYOLO,
        OrganIdentification,
        BreastYOLO_LiverYOLO,
    }
}
