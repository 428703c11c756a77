/*
 * Holds one image's index, priority score and per-organ label frequency list, and orders images so
 * that sorting puts the highest priority score first.
 */
using System;
using System.Collections.Generic;

namespace AI.DiagSystem
{
    /// <summary>
    /// Dictionary AIDiagResultBatchImages.ImagesInfos value에 해당하는 Image별 결과로,
    /// Non-suspicious label로 판독된 bbox 정보는 제외
    /// (e.g., Dictionary{int,ImgInfos})
    /// </summary>
    public class ImgInfos : IComparable<ImgInfos>
    {
        private int                             _imgIndex; public int ImgIndex { get { return _imgIndex; } }
        private float                           _priorityScore; public float PriorityScore { get { return _priorityScore; } }
        private List<LabelFreqInfosPerOrgan>    _labelInfos; public  List<LabelFreqInfosPerOrgan> LabelInfos { get { return _labelInfos; } }

        public ImgInfos(int imgIndex, float priorityScore, List<LabelFreqInfosPerOrgan> labelInfos)
        {
            _imgIndex       = imgIndex;
            _priorityScore  = priorityScore;
            _labelInfos     = labelInfos;
        }

        /// <summary>
        /// Orders by descending score: for scores 0.9 and 0.4, the first returns -1 and sorts
        /// ahead. Equal scores return 0, so their relative order is left to the sort.
        /// </summary>
        public int CompareTo(ImgInfos other)
        {
            if (_priorityScore > other.PriorityScore)
                return -1;
            else if (_priorityScore < other.PriorityScore)
                return 1;
            return 0;
        }
    }
}
