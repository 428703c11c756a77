/*
 * Post-processes a batch of per-image detection results so that the liver and thyroid category
 * labels agree across the batch. A first pass counts liver detections labelled 0 or 5 to 8 and
 * thyroid detections labelled 0 or 7 over all images, and takes the most frequent label of each as
 * the batch category. A second pass rebuilds every image: lesion labels are kept, category-type
 * detections are relabelled with the batch category or dropped, and CalculatePriorityScore
 * recomputes the image's priority score from the rebuilt organ result and the image size. Other
 * organs are copied through unchanged.
 */
using AI.Common;
using AI.DiagSystem.Workers.InferenceNetworks;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.DiagSystem
{
    public class DetectResultPostProcessing
    {
        #region Constructors and Destructor 

        public DetectResultPostProcessing()
        {
        }



        #endregion
        /// <summary>
        /// results and imagesInfos share keys. Every image with a liver or thyroid result needs its
        /// key in imagesInfos with Width and Height entries, or a lookup throws
        /// KeyNotFoundException. The output holds new AIDiagResultPerImg objects under the same
        /// keys, and nothing is written back into results.
        /// </summary>
        public Dictionary<int, AIDiagResultPerImg> ResultPostProcessForMultipleImageBatches(
        Dictionary<int, AIDiagResultPerImg> results,
        Dictionary<int, Dictionary<string, int>> imagesInfos)
        {
            // The sorted copies make both passes visit images in ascending key order.
            SortedDictionary<int, AIDiagResultPerImg> sortedResults = new SortedDictionary<int, AIDiagResultPerImg>(results);
            SortedDictionary<int, Dictionary<string, int>> sortedImagesInfos = new SortedDictionary<int, Dictionary<string, int>>(imagesInfos);

            // Statistics for the Liver
            Dictionary<int, int> livercategories = new Dictionary<int, int>();
            // Statistics for the Thyroid
            Dictionary<int, int> thyroidcategories = new Dictionary<int, int>();

            // Count statistics
            foreach (int key in sortedResults.Keys)
            {
                AIDiagResultPerOrgan[] resultPerOrgan = sortedResults[key].DiagResultsForEachOrgan;
                foreach (AIDiagResultPerOrgan organ in resultPerOrgan)
                {
                    // The liver
                    if (organ.Organ == EnumOrgans.Liver)
                    {
                        int len = organ.DetectedObjects.Length;
                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            // class value
                            int classIndex = detectedObject.Label;
                            // Only labels 0 and 5 to 8 take part in the liver vote; lesion labels
                            // 1 to 4 and any other label are not counted.
                            if (classIndex == 0 || classIndex >= 5 && classIndex <= 8)
                            {
                                if (!livercategories.ContainsKey(classIndex))
                                {
                                    livercategories[classIndex] = 1;
                                }
                                else
                                {
                                    livercategories[classIndex] += 1;
                                }
                            }
                        }
                    }

                    // Thyroid
                    if (organ.Organ == EnumOrgans.Thyroid)
                    {
                        int len = organ.DetectedObjects.Length;
                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            // class value
                            int classIndex = detectedObject.Label;
                            if (classIndex == 0 || classIndex == 7)
                            {
                                if (!thyroidcategories.ContainsKey(classIndex))
                                {
                                    thyroidcategories[classIndex] = 1;
                                }
                                else
                                {
                                    thyroidcategories[classIndex] += 1;
                                }
                            }
                        }
                    }
                }
            }

            // Calculate the highest-frequency values and update "results"
            int livercategory = 0;
            if (livercategories.Count > 0)
            {
                // Aggregate keeps the left pair only when its count is strictly higher, so a tie
                // goes to the later entry in the dictionary's enumeration. With no counted
                // detections the category stays 0.
                livercategory = livercategories.Aggregate((l, r) => l.Value > r.Value ? l : r).Key;
            }
            int thyroidcategory = 0;
            if (thyroidcategories.Count > 0)
            {
                var topThyroidCategory = thyroidcategories.Aggregate((l, r) => l.Value > r.Value ? l : r);
                thyroidcategory = topThyroidCategory.Key;
                // A non-zero thyroid winner must hold at least 60 percent of the counted thyroid
                // detections, or the category falls back to 0. Example: counts {0: 3, 7: 5} keep 7
                // since 5 / 8 = 0.625, while {0: 4, 7: 5} give 5 / 9 ≈ 0.56 and revert to 0.
                if (thyroidcategory != 0 && (float)topThyroidCategory.Value / thyroidcategories.Values.Sum() < 0.6f)
                    thyroidcategory = 0;
            }
            Dictionary<int, AIDiagResultPerImg> newresults = new Dictionary<int, AIDiagResultPerImg>();
            foreach (int key in sortedResults.Keys)
            {
                AIDiagResultPerImg result = sortedResults[key];
                float resultPriorityScore = sortedResults[key].PriorityScore;
                AIDiagResultPerOrgan[] resultPerOrgan = result.DiagResultsForEachOrgan;

                List<AIDiagResultPerOrgan> organDatalist = new List<AIDiagResultPerOrgan>();

                foreach (AIDiagResultPerOrgan organ in resultPerOrgan)
                {
                    // The liver
                    if (organ.Organ == EnumOrgans.Liver)
                    {
                        int len = organ.DetectedObjects.Length;
                        List<DetectedObject> detectedObjectslist = new List<DetectedObject>();

                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            int classIndex = detectedObject.Label;
                            // Lesions are copied first, so in the rebuilt array they come before
                            // the category detections. Liver labels outside 0 to 8 fall in neither
                            // loop and are dropped.
                            if (classIndex >= 1 && classIndex <= 4)
                            {
                                detectedObjectslist.Add(new DetectedObject(classIndex,
                                    detectedObject.Confidence,
                                    detectedObject.BoundingBox,
                                    detectedObject.Contours,
                                    detectedObject.Descriptions));
                            }
                        }

                        //Ensure classindex=0 is fully displayed
                        bool hasLesions = detectedObjectslist.Count != 0;

                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            int classIndex = detectedObject.Label;
                            if (classIndex == 0 || classIndex >= 5 && classIndex <= 8)
                            {
                                // A category detection is dropped only when the batch category is
                                // 0 and the organ already has a lesion; otherwise it is kept with
                                // the batch category as its label. Example: with category 6,
                                // labels [2, 0, 5] become [2, 6, 6]. With category 0 they become
                                // [2], and [0, 5] becomes [0, 0].
                                if (!(livercategory == 0 & hasLesions))
                                {
                                    // Class value
                                    detectedObjectslist.Add(new DetectedObject(livercategory,
                                        detectedObject.Confidence,
                                        detectedObject.BoundingBox,
                                        detectedObject.Contours,
                                        detectedObject.Descriptions));
                                }

                            }
                        }
                        AIDiagResultPerOrgan data = new AIDiagResultPerOrgan(organ.Organ,
                            organ.OrganBoundBox,
                            organ.OrganContours,
                            organ.OrganDescriptions,
                            detectedObjectslist.ToArray());
                        organDatalist.Add(data);

                        // Calculate the image-level Priority-Score
                        resultPriorityScore = CalculatePriorityScore(data, sortedImagesInfos[key]);
                    }
                    // Thyroid
                    else if (organ.Organ == EnumOrgans.Thyroid)
                    {
                        int len = organ.DetectedObjects.Length;
                        List<DetectedObject> detectedObjectslist = new List<DetectedObject>();

                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            int classIndex = detectedObject.Label;
                            // Thyroid lesion labels are 1 to 6; labels outside 0 to 7 fall in
                            // neither loop and are dropped.
                            if (classIndex >= 1 && classIndex <= 6)
                            {
                                detectedObjectslist.Add(new DetectedObject(classIndex,
                                    detectedObject.Confidence,
                                    detectedObject.BoundingBox,
                                    detectedObject.Contours,
                                    detectedObject.Descriptions));
                            }
                        }

                        //Ensure classindex=0 is fully displayed
                        bool hasLesions = detectedObjectslist.Count != 0;

                        for (int i = 0; i < len; i++)
                        {
                            DetectedObject detectedObject = organ.DetectedObjects[i];
                            int classIndex = detectedObject.Label;
                            if (classIndex == 0 || classIndex == 7)
                            {
                                if (!(thyroidcategory == 0 & hasLesions))
                                {
                                    // Class value
                                    detectedObjectslist.Add(new DetectedObject(thyroidcategory,
                                        detectedObject.Confidence,
                                        detectedObject.BoundingBox,
                                        detectedObject.Contours,
                                        detectedObject.Descriptions));
                                }


                            }
                        }
                        AIDiagResultPerOrgan data = new AIDiagResultPerOrgan(organ.Organ,
                            organ.OrganBoundBox,
                            organ.OrganContours,
                            organ.OrganDescriptions,
                            detectedObjectslist.ToArray());
                        organDatalist.Add(data);

                        // Calculate the image-level Priority-Score
                        resultPriorityScore = CalculatePriorityScore(data, sortedImagesInfos[key]);
                    }
                    else
                    {
                        // Add any other data without modification
                        organDatalist.Add(organ);
                    }
                }

                AIDiagResultPerImg newresult = new AIDiagResultPerImg(organDatalist.ToArray(), resultPriorityScore);
                newresults.Add(key, newresult);
            }

            return newresults;
        }


        /// <summary>
        /// Sums a per-detection weight from GlobalLabelInfoLesionDict and adds the PriorityLevelMin
        /// of the label with the highest minimum, then caps the total at that label's
        /// PriorityLevelMax. Every label in OrganResult must be a key of that organ's dictionary.
        /// Organs other than liver and thyroid, or an organ with no detections, score 0.
        /// </summary>
        private float CalculatePriorityScore(AIDiagResultPerOrgan OrganResult, Dictionary<string, int> imageInfos)
        {
            float PriorityScore = 0.0f;
            float PriorityLevelMinMax = 0.0f;
            float PriorityLevelMax = 0.0f;

            if (OrganResult.Organ == EnumOrgans.Liver)
            {
                int resultCount = OrganResult.DetectedObjects.Length;
                for (int j = 0; j < resultCount; j++)
                {
                    int labelClass = OrganResult.DetectedObjects[j].Label;

                    float resultConfidence = OrganResult.DetectedObjects[j].Confidence;
                    Dictionary<int, LabelInfoLesion> organDict = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[EnumOrgans.Liver];
                    float weightedConfidence = organDict[labelClass].PriorityWeight * resultConfidence;
                    // Lesion detections are weighted by the square root of their box area relative
                    // to the image area instead of by confidence. Example: a box of area 2500 on a
                    // 100 by 100 image gives sqrt(0.25) = 0.5, so a weight of 2 contributes 1.0.
                    if (labelClass >= 1 && labelClass <= 4)
                    {
                        float boundRatio = (float)Math.Sqrt(OrganResult.DetectedObjects[j].BoundingBox.Area * 1.0f / (imageInfos["Width"] * imageInfos["Height"]));
                        weightedConfidence = organDict[labelClass].PriorityWeight * boundRatio;
                    }

                    PriorityScore += weightedConfidence;

                    // Min and max are taken from the same label, so the cap matches the added
                    // floor; strict comparison keeps the first label when minima are equal.
                    if (organDict[labelClass].PriorityLevelMin > PriorityLevelMinMax)
                    {
                        PriorityLevelMinMax = organDict[labelClass].PriorityLevelMin;
                        PriorityLevelMax = organDict[labelClass].PriorityLevelMax;
                    }
                }
                PriorityScore += PriorityLevelMinMax;
                // Example: contributions summing to 1.0, with a chosen label whose min is 3 and
                // max is 3.5, give 4.0, which is capped to 3.5.
                PriorityScore = Math.Min(PriorityScore, PriorityLevelMax);
            }

            // Same calculation as the liver block, using the thyroid dictionary and lesion labels
            // 1 to 6.
            if (OrganResult.Organ == EnumOrgans.Thyroid)
            {
                int resultCount = OrganResult.DetectedObjects.Length;
                for (int j = 0; j < resultCount; j++)
                {
                    int labelClass = OrganResult.DetectedObjects[j].Label;

                    float resultConfidence = OrganResult.DetectedObjects[j].Confidence;
                    Dictionary<int, LabelInfoLesion> organDict = GlobalLabelInfoLesionDict._globalLabelInfoLesionDict[EnumOrgans.Thyroid];
                    float weightedConfidence = organDict[labelClass].PriorityWeight * resultConfidence;

                    if (labelClass >= 1 && labelClass <= 6)
                    {
                        float boundRatio = (float)Math.Sqrt(OrganResult.DetectedObjects[j].BoundingBox.Area * 1.0f / (imageInfos["Width"] * imageInfos["Height"]));
                        weightedConfidence = organDict[labelClass].PriorityWeight * boundRatio;
                    }

                    PriorityScore += weightedConfidence;

                    if (organDict[labelClass].PriorityLevelMin > PriorityLevelMinMax)
                    {
                        PriorityLevelMinMax = organDict[labelClass].PriorityLevelMin;
                        PriorityLevelMax = organDict[labelClass].PriorityLevelMax;
                    }
                }
                PriorityScore += PriorityLevelMinMax;
                PriorityScore = Math.Min(PriorityScore, PriorityLevelMax);
            }

            return PriorityScore;
        }

    }
}
