/*
 * A single shared lookup table of lesion label entries, keyed first by organ and then by integer
 * label. Only Liver, Breast and Thyroid have entries, so an indexer lookup for any other organ
 * throws KeyNotFoundException. The first constructor argument of each entry repeats its dictionary
 * key.
 */
using AI.Common;
using System.Collections.Generic;

namespace AI.DiagSystem.Workers.InferenceNetworks
{
    /// <summary>
    /// 全局器官标签和病灶标签字典。
    /// </summary>
    public static class GlobalLabelInfoLesionDict
    {
        /// <summary>
        /// The last three float values of each entry always go with its second argument: 0 gives
        /// 0.1, 0.05, 0.1; 1 gives 0.21, 0.105, 0.799; and so on up to 7. Liver label 4 uses the
        /// row for 2. Thyroid label 7 reuses the row for 1, not 7. The field is static and
        /// writable, so every caller shares one instance and sees any change made to it.
        /// </summary>
        public static Dictionary<EnumOrgans, Dictionary<int, LabelInfoLesion>> _globalLabelInfoLesionDict = new Dictionary<EnumOrgans, Dictionary<int, LabelInfoLesion>>
        {
            { EnumOrgans.Liver, new Dictionary<int, LabelInfoLesion>{
                { 0, new LabelInfoLesion(0, 0, 0.1f, 0.05f, 0.1f)},
                { 1, new LabelInfoLesion(1, 1, 0.21f, 0.105f, 0.799f)},
                { 2, new LabelInfoLesion(2, 1, 0.21f, 0.105f, 0.799f)},
                { 3, new LabelInfoLesion(3, 1, 0.21f, 0.105f, 0.799f)},
                { 4, new LabelInfoLesion(4, 2, 0.43f, 0.8f, 2.499f)},
                { 5, new LabelInfoLesion(5, 1, 0.21f, 0.105f, 0.799f)},
                { 6, new LabelInfoLesion(6, 1, 0.21f, 0.105f, 0.799f)},
                { 7, new LabelInfoLesion(7, 1, 0.21f, 0.105f, 0.799f)},
                { 8, new LabelInfoLesion(8, 1, 0.21f, 0.105f, 0.799f)},
            }
            },

            { EnumOrgans.Breast, new Dictionary<int, LabelInfoLesion>{
                { 0, new LabelInfoLesion(0, 0, 0.1f, 0.05f, 0.1f)},
                { 1, new LabelInfoLesion(1, 1, 0.21f, 0.105f, 0.799f)},
                { 2, new LabelInfoLesion(2, 2, 0.43f, 0.8f, 2.499f)},
                { 3, new LabelInfoLesion(3, 3, 0.87f, 2.5f, 5.499f)},
                { 4, new LabelInfoLesion(4, 4, 1.75f, 5.5f, 10.999f)},
                { 5, new LabelInfoLesion(5, 5, 3.51f, 11f, 21.999f)},
                { 6, new LabelInfoLesion(6, 6, 7.03f, 22f, 43.999f)},
                { 7, new LabelInfoLesion(7, 7, 14.07f, 44f, 86.999f)},
            }
            },

            { EnumOrgans.Thyroid, new Dictionary<int, LabelInfoLesion>{
                { 0, new LabelInfoLesion(0, 0, 0.1f, 0.05f, 0.1f)},
                { 1, new LabelInfoLesion(1, 1, 0.21f, 0.105f, 0.799f)},
                { 2, new LabelInfoLesion(2, 2, 0.43f, 0.8f, 2.499f)},
                { 3, new LabelInfoLesion(3, 3, 0.87f, 2.5f, 5.499f)},
                { 4, new LabelInfoLesion(4, 4, 1.75f, 5.5f, 10.999f)},
                { 5, new LabelInfoLesion(5, 5, 3.51f, 11f, 21.999f)},
                { 6, new LabelInfoLesion(6, 6, 7.03f, 22f, 43.999f)},
                { 7, new LabelInfoLesion(7, 1, 0.21f, 0.105f, 0.799f)},
            }
            },
        };
    }
}
