/*
 * Turns detector output for one image into a serializable result made of one entry per organ and a
 * single priority score. Two constructors walk an organ-to-lesions map, creating one organ entry
 * per key and appending one detected object per lesion while folding lesion scores into the
 * priority. One constructor builds lesion-free entries from a list of organs, and one maps a
 * detected scan part to a single organ entry.
 */
using System;
using AI.Common;
using AI.DiagSystem.Workers.TaskResults;
using System.Runtime.Serialization;

namespace AI.DiagSystem
{
    [DataContract]
    public class AIDiagResultPerImg
    {
        private float _priorityScore = 0.0f;

        [DataMember]
        public AIDiagResultPerOrgan[] DiagResultsForEachOrgan
        {
            get { return _diagResultsForEachOrgan; }
            set { _diagResultsForEachOrgan = value; }
        }

        [DataMember]
        public float PriorityScore
        {
            get { return _priorityScore; }
            set { _priorityScore = value; }
        }

        private AIDiagResultPerOrgan[] _diagResultsForEachOrgan = new AIDiagResultPerOrgan[0];

        public AIDiagResultPerImg()
        {
            _priorityScore = 0.0f;
            _diagResultsForEachOrgan = new AIDiagResultPerOrgan[0];
        }

        /// <summary>
        /// Stores the given array reference as is, without copying it.
        /// </summary>
        public AIDiagResultPerImg(AIDiagResultPerOrgan[] diagResults, float priorityScore)
        {
            _priorityScore = priorityScore;
            _diagResultsForEachOrgan = diagResults;
        }

        /// <summary>
        /// This function is for worker 2 which gets output from worker 1
        /// </summary>
        public AIDiagResultPerImg(System.Collections.Generic.Dictionary<DetectedOrgan, System.Collections.Generic.List<DetectedLesionWithDescription>> lesions)
        {
            // The array is sized by the number of keys, and i follows the dictionary's enumeration
            // order, so each organ fills exactly one slot.
            int numberOfOrgans = lesions.Keys.Count;
            float priorityScore = 0.0f;
            AIDiagResultPerOrgan[] diagResultsForEachOrgan = new AIDiagResultPerOrgan[numberOfOrgans];
            float priorityLevelMin = 0;
            float priorityLevelMax = 0;
            int i = 0;
            foreach (DetectedOrgan org in lesions.Keys)
            {
                diagResultsForEachOrgan[i] = new AIDiagResultPerOrgan(org);
                foreach (DetectedLesionWithDescription les in lesions[org])
                {
                    // Unlike the overload that takes plain lesions, this one carries the lesion
                    // descriptions into the detected object.
                    diagResultsForEachOrgan[i].AddDetectedObject(new DetectedObject(les.Label, les.Confidence, les.BoundingBox, les.Contours, les.Descriptions));
                    priorityScore += les.PriorityScore;
                    // Because the comparison is strict, the first lesion with the highest
                    // PriorityLevelMin sets both bounds, and a later lesion with an equal minimum
                    // does not replace the maximum.
                    if (les.PriorityLevelMin > priorityLevelMin)
                    {
                        priorityLevelMin = les.PriorityLevelMin;
                        priorityLevelMax = les.PriorityLevelMax;
                    }
                }
                i++;
            }

            // Example: two lesions with scores 0.2 and 0.3 and level ranges 1 to 1.9 and 2 to 2.9
            // give 0.5 + 2 = 2.5, then min(2.5, 2.9) = 2.5; a sum of 1.2 would give 3.2, capped to
            // 2.9. If no lesion has a minimum above 0, the maximum stays 0 and the score is capped
            // at 0.
            priorityScore += priorityLevelMin;
            priorityScore = Math.Min(priorityScore, priorityLevelMax);

            _priorityScore = priorityScore;
            _diagResultsForEachOrgan = diagResultsForEachOrgan;
        }

        /// <summary>
        /// Uses the same scoring as the overload above, but for lesions without descriptions, so
        /// each detected object is built from label, confidence, box and contours only.
        /// </summary>
        public AIDiagResultPerImg(System.Collections.Generic.Dictionary<DetectedOrgan, System.Collections.Generic.List<DetectedLesion>> lesions)
        {
            int numberOfOrgans = lesions.Keys.Count;
            float priorityScore = 0.0f;
            AIDiagResultPerOrgan[] diagResultsForEachOrgan = new AIDiagResultPerOrgan[numberOfOrgans];
            float priorityLevelMin = 0;
            float priorityLevelMax = 0;
            int i = 0;
            foreach (DetectedOrgan org in lesions.Keys)
            {
                diagResultsForEachOrgan[i] = new AIDiagResultPerOrgan(org);
                foreach (DetectedLesion les in lesions[org])
                {
                    diagResultsForEachOrgan[i].AddDetectedObject(new DetectedObject(les.Label, les.Confidence, les.BoundingBox, les.Contours));
                    priorityScore += les.PriorityScore;
                    if (les.PriorityLevelMin > priorityLevelMin)
                    {
                        priorityLevelMin = les.PriorityLevelMin;
                        priorityLevelMax = les.PriorityLevelMax;
                    }
                }
                i++;
            }

            priorityScore += priorityLevelMin;
            priorityScore = Math.Min(priorityScore, priorityLevelMax);

            _priorityScore = priorityScore;
            _diagResultsForEachOrgan = diagResultsForEachOrgan;
        }

        /// <summary>
        /// This function is for worker 2 and which gets output from worker 1 but has no lesion
        /// </summary>
        public AIDiagResultPerImg(System.Collections.Generic.List<DetectedOrgan> organs)
        {
            // Each organ gets an entry with no detected objects, and the priority score stays 0.
            int numberOfOrgans = organs.Count;
            AIDiagResultPerOrgan[] diagResultsForEachOrgan = new AIDiagResultPerOrgan[numberOfOrgans];

            for (int i = 0; i < numberOfOrgans; i++)
            {
                diagResultsForEachOrgan[i] = new AIDiagResultPerOrgan(organs[i]);
            }

            _priorityScore = 0.0f;
            _diagResultsForEachOrgan = diagResultsForEachOrgan;
        }

        /// <summary>
        /// Construction result for Scanpart Detection
        /// </summary>
        /// <param name="scanPart"></param>
        public AIDiagResultPerImg(DetectedScanPart scanPart)
        {
            AIDiagResultPerOrgan[] diagResultsForEachOrgan = new AIDiagResultPerOrgan[1];
            // Only Breast and Abdomen map to an organ of the same name, and any other scan part
            // yields EnumOrgans.Null. In every case the result holds exactly one entry carrying
            // the scan part's bounding box.
            switch (scanPart.Scanpart)
            {
                case EnumScanParts.Breast:
                    diagResultsForEachOrgan[0] = new AIDiagResultPerOrgan(EnumOrgans.Breast, scanPart.BoundingBox);
                    break;
                case EnumScanParts.Abdomen:
                    diagResultsForEachOrgan[0] = new AIDiagResultPerOrgan(EnumOrgans.Abdomen, scanPart.BoundingBox);
                    break;
                default:
                    diagResultsForEachOrgan[0] = new AIDiagResultPerOrgan(EnumOrgans.Null, scanPart.BoundingBox);
                    break;
            }

            _priorityScore = 0.0f;
            _diagResultsForEachOrgan = diagResultsForEachOrgan;
        }
    }
}
