/*
 * Holds per-image label-frequency data grouped by organ, and wraps a native image-similarity
 * routine. ImgInfos keeps an image index, a priority score and a list of per-organ groups; its
 * CompareTo puts higher scores first, so sorting a list of them gives descending score.
 * LabelFreqInfosPerOrgan treats two groups as equal when the organ matches and the LabelFreqInfo
 * entries match regardless of order. LesionCompareUtils checks the image sizes, packs width,
 * height and bytes-per-pixel into StructCppImgInfo and passes the raw buffers to the native call.
 * It reports exceptions through NotifyLog instead of throwing them.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using AI.Common;
using AI.Common.Log;

namespace AI.DiagSystem.Utils.LesionCompare
{
    /// <summary>
    /// NOTE: 《炎症》的 label 与 《肿瘤》的 label 作为 key, 不在同一个字典中, 避免 key 冲突
    /// 也用于描述与 same organ, in same CTFrame, 的 LabelInfos 的个数.
    ///                *** 该类仅用于 一次病预分割 病灶的 对比 ***
    /// </summary>
    public class ImgInfos : IComparable<ImgInfos>
    {
        private int _imgIndex;  //region of interest (roi) 图像的index

        private float _priorityScore = 1.0f;  // 用于排序 imgInfo

        /// <summary>
        /// The list reference passed to the constructor is stored as is, so later changes the
        /// caller makes to that list show up here.
        /// </summary>
        List<LabelFreqInfosPerOrgan> _labelInfos;

        public int ImgIndex { get => _imgIndex; }

        public float PriorityScore { get => _priorityScore; }

        public List<LabelFreqInfosPerOrgan> LabelInfos { get => _labelInfos; }

        public ImgInfos(int imgIndex, float priorityScore, List<LabelFreqInfosPerOrgan> labelInfos)
        {
            this._imgIndex = imgIndex;
            this._priorityScore = priorityScore;
            this._labelInfos = labelInfos;
        }

        /// <summary>
        /// Descending order: with this at 0.9 and other at 0.4 the method returns -1, so this sorts
        /// first. A NaN score fails both comparisons and so compares equal to anything.
        /// </summary>
        public int CompareTo(ImgInfos other)
        {
            if (_priorityScore > other.PriorityScore)
            {
                return -1;
            }
            else if (_priorityScore < other.PriorityScore)
            {
                return 1;
            }
            return 0;
        }

    }


    /// <summary>
    /// 《病灶编号, 频数》的键值对
    /// </summary>
    public struct LabelFreqInfo : IEquatable<LabelFreqInfo>
    {
        private int _label;
        private int _frequency;

        public int Label { get => _label; }
        public int Frequency { get => _frequency; }

        public LabelFreqInfo(int label, int frequency)
        {
            this._label = label;
            this._frequency = frequency;
        }

        /// <summary>
        /// Both fields must match: (3,5) equals (3,5) but not (3,6).
        /// </summary>
        public bool Equals(LabelFreqInfo other)
        {
            if ((this._label == other.Label) && (_frequency == other.Frequency))
            {
                return true;
            }
            return false;
        }
    }

    public class LabelFreqInfosPerOrgan : IEquatable<LabelFreqInfosPerOrgan>
    {
        private EnumOrgans _organ;
        private List<LabelFreqInfo> _labelFreqInfos;

        public EnumOrgans Organ => _organ;
        public List<LabelFreqInfo> LabelFreqInfos => _labelFreqInfos;

        public LabelFreqInfosPerOrgan(EnumOrgans organ, List<LabelFreqInfo> labelFreqInfos)
        {
            _organ = organ;
            _labelFreqInfos = labelFreqInfos;
        }

        /// <summary>
        /// Gives the Null organ and an empty list, so LabelFreqInfos is never null after this
        /// constructor.
        /// </summary>
        public LabelFreqInfosPerOrgan()
        {
            _organ = EnumOrgans.Null;
            _labelFreqInfos = new List<LabelFreqInfo>();
        }

        public bool Equals(LabelFreqInfosPerOrgan other)
        {
            if (_organ != other.Organ)
            {
                return false;
            }
            // The counts are compared first, so an other list that merely contains this one's
            // entries plus extra ones is not treated as equal.
            if (_labelFreqInfos.Count != other.LabelFreqInfos.Count)
            {
                return false;
            }
            // Membership is checked only in one direction. With equal counts, [A,A] matches [A,B]
            // because only this side's entries are looked up.
            foreach (var item in _labelFreqInfos)
            {
                // List.Contains uses the default equality comparer, which calls
                // LabelFreqInfo.Equals through IEquatable.
                if (!other.LabelFreqInfos.Contains(item))
                {
                    return false;
                }
            }
            return true;
        }
    }


    /// <summary>
    /// 传入 cpp 库的 img 数据的类
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct StructCppImgInfo
    {
        /// <summary>
        /// Sequential layout passes width, height and channel in this order to the native side.
        /// CalcLesionSimilarity fills channel from BytesPerPixel.
        /// </summary>
        public int width;

        public int height;

        public int channel;
    }

    public class LesionCompareUtils
    {

        /// <summary>
        /// The return value is marshalled as a one-byte native bool. Similarity is passed by ref so
        /// the native call can write its result back into the managed float.
        /// </summary>
        [DllImport("SIFTMatch.dll", CallingConvention = CallingConvention.Cdecl)]  //注：导出函数没有添加extern "C"时，可采用CallingConvention.ThisCall调用约定
        [return: MarshalAs(UnmanagedType.I1)]
        public static extern bool CalcuSimilarity(byte[] image1, byte[] image2, bool isLesion, StructCppImgInfo imgInfo1,
            StructCppImgInfo imgInfo2, ref float similarity);

        /// <summary>
        /// Raised only from the catch block of CalcLesionSimilarity, with an Error entry holding
        /// the exception text.
        /// </summary>
        public event EventHandler<LogEventArgs> NotifyLog;

        /// <summary>
        /// 计算相似度
        /// </summary>
        public bool CalcLesionSimilarity(RawImage img1, RawImage img2, bool isLesion, out float similarity)
        {
            try
            {
                // A zero or negative width or height gives a product <= 0. For example, 0x512
                // returns false with similarity 0 before the native call is made.
                if (img1.Width * img1.Height <= 0)
                {
                    similarity = 0;
                    return false;
                }
                if (img2.Width * img2.Height <= 0)
                {
                    similarity = 0;
                    return false;
                }

                StructCppImgInfo cppImg1;
                cppImg1.width = img1.Width;
                cppImg1.height = img1.Height;
                cppImg1.channel = img1.BytesPerPixel;

                StructCppImgInfo cppImg2;
                cppImg2.width = img2.Width;
                cppImg2.height = img2.Height;
                cppImg2.channel = img2.BytesPerPixel;

                // Setting similarity here satisfies the out contract and gives the ref argument a
                // defined value before the call.
                similarity = 0.0f;
                bool success = CalcuSimilarity(img1.DataBuffer, img2.DataBuffer, isLesion, cppImg1, cppImg2, ref similarity);
                // The native result is returned unchanged; similarity holds whatever value the
                // call left in it.
                return success;
            }
            catch (Exception ex)
            {
                // Failures such as a DllNotFoundException when the library cannot load are logged,
                // and the method returns false with similarity 0 instead of rethrowing.
                NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Error, new string[] { "Error at CalcLesionSimilarity", ex.ToString() }));
                similarity = 0.0f;
                return false;
            }
        }
    }

}
