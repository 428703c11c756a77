/*
 * Scores how alike two lesion images are, and uses that score to pick a short, deduplicated set of
 * representative images from a list. CompareLesions crops regions from each image through CropRoI
 * and scores every crop pair with ImageSimilarityCalcHelper. It then pairs crops one-to-one
 * greedily and returns the mean of the paired scores. FindTopNImagePerLabel groups images by the
 * per-organ label counts from GetLabelInfosPerOrgan and takes images in sorted order, stopping a
 * label group once it has topN picks. After each pick it drops any remaining image that
 * CompareLesions finds more similar to that pick than the threshold.
 */
using AI.Common;
using AI.Common.Log;
using AI.Common.Tools;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AI.DiagSystem
{
    public class AILesionCompareUtils
    {
        /// <summary>
        /// When true, CropRoI cuts one crop per detected lesion; when false, it cuts a single crop
        /// covering the union of all organ boxes.
        /// </summary>
        private bool _useLesionImage;
        /// <summary>
        /// Passed to ImageSimilarityCalcHelper.CalcSimilarity for every crop pair, and exposed
        /// through SimilaritySolutions.
        /// </summary>
        private EnumSimilaritySolutions _similaritySolution;

        public event EventHandler<LogEventArgs> NotifyLog;

        #region #### Properties ####

        /// <summary>
        /// Margin in pixels added on every side of a lesion box before cropping; ExpandRect then
        /// clamps it to the image. Used only on the lesion-box path.
        /// </summary>
        private int _lesionExpandSize = 40;

        /// <summary>
        /// Default per-label cap, used only by the parameterless FindTopNImagePerLabel overload; a
        /// value of 0 or below turns off label-based capping.
        /// </summary>
        private int _topN = 5;
        public int TopN { get { return _topN; } set { _topN = value; } }

        /// <summary>
        /// Default cutoff for the parameterless FindTopNImagePerLabel overload. A remaining image
        /// whose CompareLesions score against the latest pick is strictly above this value is
        /// dropped.
        /// </summary>
        private double _similarityThreshold = 0.1;
        public double SimilarityThreshold { get { return _similarityThreshold; } set { _similarityThreshold = value; } }

        public EnumSimilaritySolutions SimilaritySolutions
        {
            get
            {
                return _similaritySolution;
            }
            set
            {
                _similaritySolution = value;
            }
        }
        #endregion

        #region #### Public  Methods ####
        /// <summary>
        /// A call to new AILesionCompareUtils() binds to this overload rather than to the
        /// all-optional one. The similarity solution therefore keeps the enum's default value
        /// instead of CalcSimilarityWithSIFT, while threshold and topN keep their field defaults of
        /// 0.1 and 5.
        /// </summary>
        public AILesionCompareUtils() { }

        public AILesionCompareUtils(float similarityThreshold = 0.1f,
                                    int topN = 5,
                                    EnumSimilaritySolutions similaritySolution = EnumSimilaritySolutions.CalcSimilarityWithSIFT)
        {
            // The float argument widens to double, so the default 0.1f is stored as about
            // 0.10000000149 rather than exactly 0.1.
            _similarityThreshold = similarityThreshold;
            _topN = topN;
            _similaritySolution = similaritySolution;
        }

        /// <summary>
        /// Returns the mean similarity over a one-to-one matching of crops from the two images, or
        /// 0 when no crop pair yields a similarity. Both images, with their Image and DiagResult,
        /// must be non-null; otherwise ArgumentNullException is thrown before any cropping.
        /// </summary>
        public float CompareLesions(LesionCompareImgInfos image1, LesionCompareImgInfos image2)
        {
            if (image1 == null)
            {
                throw new ArgumentNullException(nameof(image1));
            }
            if (image1.Image == null)
            {
                throw new ArgumentNullException("image1.Image");
            }
            if (image1.DiagResult == null)
            {
                throw new ArgumentNullException("image1.DiagResult");
            }
            if (image2 == null)
            {
                throw new ArgumentNullException(nameof(image2));
            }
            if (image2.Image == null)
            {
                throw new ArgumentNullException("image2.Image");
            }
            if (image2.DiagResult == null)
            {
                throw new ArgumentNullException("image2.DiagResult");
            }

            // Crop ROI
            List<RawImage> image1LesionRois = CropRoI(image1.Image, image1.DiagResult);
            List<RawImage> image2LesionRois = CropRoI(image2.Image, image2.DiagResult);

            // These three lists run in parallel: entry k says crop matchImage1Indexes[k] of image1
            // and crop matchImage2Indexes[k] of image2 scored allSimilarityOfMatchPairs[k]. They
            // must keep the same length and be trimmed together.
            List<int> matchImage1Indexes = new List<int>();
            List<int> matchImage2Indexes = new List<int>();
            List<float> allSimilarityOfMatchPairs = new List<float>();
            
            // Find Similarities for any image-pairs using proposed solutions.
            for (int index1 = 0; index1 < image1LesionRois.Count; index1++)
            {
                RawImage subImage1 = image1LesionRois[index1];

                for (int index2 = 0; index2 < image2LesionRois.Count; index2++)
                {
                    RawImage subImage2 = image2LesionRois[index2];

                    // Only pairs for which CalcSimilarity reports success enter the lists, so a
                    // failed pair neither counts as zero nor lowers the mean.
                    if (ImageSimilarityCalcHelper.CalcSimilarity(subImage1, subImage2, _similaritySolution, out float similarity))
                    {
                        allSimilarityOfMatchPairs.Add(similarity);
                        matchImage1Indexes.Add(index1);
                        matchImage2Indexes.Add(index2);
                    }

                }
            }

            // Evaluate Overall Similarity
            List<float> finalSimilarityOfEachPair = new List<float>();
            // Greedy one-to-one matching: each round takes the highest remaining score and
            // discards every pair that reuses either crop. Example: scores (0,0)=0.9, (0,1)=0.5,
            // (1,0)=0.8, (1,1)=0.3 take 0.9 first, which removes (0,0), (0,1) and (1,0). Then 0.3
            // is taken, giving a mean of 0.6. At most min(count1, count2) scores survive.
            while (allSimilarityOfMatchPairs.Count > 0)
            {
                //  find maximum similar image-pair in remain list
                float similarity = allSimilarityOfMatchPairs[0];
                int maxIndex = 0;
                for (int i = 0; i < allSimilarityOfMatchPairs.Count; i++)
                {
                    // Strict comparison keeps the earliest pair on ties, which is the one with the
                    // lowest index1, then the lowest index2.
                    if (allSimilarityOfMatchPairs[i] > similarity)
                    {
                        maxIndex = i;
                        similarity = allSimilarityOfMatchPairs[i];
                    }
                }

                finalSimilarityOfEachPair.Add(similarity);

                // Find any pair that contain image-[index1] and image-[index2]
                List<int> removeIndex = new List<int>();
                // The chosen pair is listed first, and the Contains checks below keep it and every
                // other index from being added twice.
                removeIndex.Add(maxIndex);
                int imgIndex1 = matchImage1Indexes[maxIndex];
                int imgIndex2 = matchImage2Indexes[maxIndex];
                for (int i = 0; i < matchImage1Indexes.Count; i++)
                {
                    if (matchImage1Indexes[i] == imgIndex1 && !removeIndex.Contains(i))
                    {
                        removeIndex.Add(i);
                    }
                    if (matchImage2Indexes[i] == imgIndex2 && !removeIndex.Contains(i))
                    {
                        removeIndex.Add(i);
                    }
                }
                // Removing in descending index order keeps the positions still pending valid. All
                // three lists are trimmed in step so their entries stay aligned.
                removeIndex.Sort();
                for (int i = removeIndex.Count - 1; i >= 0; i--)
                {
                    matchImage1Indexes.RemoveAt(removeIndex[i]);
                    matchImage2Indexes.RemoveAt(removeIndex[i]);
                    allSimilarityOfMatchPairs.RemoveAt(removeIndex[i]);
                }
            }

            // Calculate Mean Similarity 
            float meanOfSimilarity = 0.0f;
            // With no successful pair the list is empty, and the result stays 0 instead of
            // dividing by zero.
            if (finalSimilarityOfEachPair.Count > 0)
            {
                float sum = 0.0f;
                foreach (float similarity in finalSimilarityOfEachPair)
                {
                    sum += similarity;
                }
                meanOfSimilarity = sum / finalSimilarityOfEachPair.Count;
            }

            //  Release image
            foreach (RawImage subImage1 in image1LesionRois)
            {
                subImage1.Dispose();
            }
            foreach (RawImage subImage2 in image2LesionRois)
            {
                subImage2.Dispose();
            }

            return meanOfSimilarity;
        }

        /// <summary>
        /// Returns indexes into images of the chosen pictures, in the order they were picked. It
        /// skips null entries, entries with a null Image or DiagResult, and entries whose
        /// DiagResult has a null DiagResultsForEachOrgan. An empty or fully skipped list gives an
        /// empty result.
        /// </summary>
        public List<int> FindTopNImagePerLabel(List<LesionCompareImgInfos> images, double similarityThreshold, int topN)
        {
            if (images == null)
            {
                throw new ArgumentNullException(nameof(images));
            }

            //  collect available imgs
            List<ImgInfos> allImageInfos = new List<ImgInfos>();
            for (int i = 0; i < images.Count; i++)
            {
                if (images[i] != null && images[i].Image != null && images[i].DiagResult != null)
                {
                    List<LabelFreqInfosPerOrgan> labelInfos = GetLabelInfosPerOrgan(images[i].DiagResult);
                    if (labelInfos != null)
                    {
                        // ImgInfos keeps the original list index so picks can point back into
                        // images, and CompareLesions can be run on the original entries.
                        allImageInfos.Add(new ImgInfos(i, images[i].DiagResult.PriorityScore, labelInfos));
                    }
                }
            }
            // Sort relies on the ordering that ImgInfos defines; whatever is first after sorting
            // is taken in each round.
            allImageInfos.Sort(); //  sorting the image by using pre-calc Priority score

            //  record and counting chosen item
            List<ImgInfos> chosenImageInfos = new List<ImgInfos>();
            // Maps each distinct label set to the image indexes picked for it. Keys are matched by
            // Equals inside AddLabelInfoSelectRecord, not by dictionary hashing.
            Dictionary<LabelFreqInfosPerOrgan, List<int>> selectedImgIndexPerLabelInfo = new Dictionary<LabelFreqInfosPerOrgan, List<int>>();
            // Label sets that have already reached topN picks. A remaining image whose label sets
            // are all in here adds nothing new and is dropped.
            List<LabelFreqInfosPerOrgan> selectExceed = new List<LabelFreqInfosPerOrgan>();

            //  check which image is the best image of all label
            bool continueSeleting = allImageInfos.Count > 0;
            while (continueSeleting)
            {
                //  select first image and remove in the ori list
                ImgInfos curImageInfo = allImageInfos[0];
                chosenImageInfos.Add(curImageInfo);
                allImageInfos.RemoveAt(0);

                //  record each label
                bool atLeastOneLabel = false;
                if (curImageInfo.LabelInfos.Count > 0)
                {
                    foreach (LabelFreqInfosPerOrgan labelInfo in curImageInfo.LabelInfos)
                    {
                        // The call is the left operand, so it runs for every label set of the
                        // pick. atLeastOneLabel ends up true only if this pick brought some label
                        // set to its cap for the first time.
                        atLeastOneLabel = AddLabelInfoSelectRecord(labelInfo,
                                                                   curImageInfo.ImgIndex,
                                                                   selectedImgIndexPerLabelInfo,
                                                                   selectExceed,
                                                                   topN) | atLeastOneLabel;
                    }
                }
                else    //  record non label
                {
                    // An image without detections is recorded under an empty
                    // LabelFreqInfosPerOrgan, so all label-free images share one group, which is
                    // also capped at topN.
                    LabelFreqInfosPerOrgan labelInfo = new LabelFreqInfosPerOrgan();
                    atLeastOneLabel = AddLabelInfoSelectRecord(labelInfo,
                                                               curImageInfo.ImgIndex,
                                                               selectedImgIndexPerLabelInfo,
                                                               selectExceed,
                                                               topN) | atLeastOneLabel;
                }

                //  remove the imgs cantains enough labels
                if (topN >= 0 & atLeastOneLabel)
                {
                    List<int> removeIndex = new List<int>();
                    for (int i = 0; i < allImageInfos.Count; i++)
                    {
                        //  calc label contain for this image
                        List<LabelFreqInfosPerOrgan> imgLabels = allImageInfos[i].LabelInfos;
                        bool hasAllLabels = true;
                        if (imgLabels.Count > 0)
                        {
                            foreach (LabelFreqInfosPerOrgan imgLabel in imgLabels)
                            {
                                if (!selectExceed.Contains(imgLabel))
                                {
                                    hasAllLabels = false;
                                    break;
                                }
                            }
                        }
                        else
                        {
                            LabelFreqInfosPerOrgan noneLabel = new LabelFreqInfosPerOrgan();
                            if (!selectExceed.Contains(noneLabel))
                            {
                                hasAllLabels = false;
                            }
                        }

                        if (hasAllLabels)
                        {
                            removeIndex.Add(i);
                        }
                    }
                    RemoveSpecificIndexs(allImageInfos, removeIndex);
                }

                //  remove the imgs with high similarity of latest selected image
                List<int> removeSimilarityIndex = new List<int>();
                for (int i = 0; i < allImageInfos.Count; i++)
                {
                    ImgInfos curInfo = allImageInfos[i];
                    LesionCompareImgInfos curImage = images[curImageInfo.ImgIndex];
                    LesionCompareImgInfos compareImage = images[curInfo.ImgIndex];
                    if (CompareLesions(curImage, compareImage) > similarityThreshold)
                    {
                        removeSimilarityIndex.Add(i);
                    }
                }
                RemoveSpecificIndexs(allImageInfos, removeSimilarityIndex);

                //  check image count
                continueSeleting = allImageInfos.Count > 0;

            }  //  while-end

            List<int> retMostImportences = new List<int>();
            foreach (ImgInfos imageInfo in chosenImageInfos)
            {
                retMostImportences.Add(imageInfo.ImgIndex);
            }
            return retMostImportences;
        }

        /// <summary>
        /// Passes the SimilarityThreshold and TopN properties as the arguments.
        /// </summary>
        public List<int> FindTopNImagePerLabel(List<LesionCompareImgInfos> images)
        {
            return FindTopNImagePerLabel(images, _similarityThreshold, _topN);
        }

        #endregion

        #region #### Private Methods ####

        /// <summary>
        /// Returns crops that the caller must dispose. On the organ path, an empty
        /// DiagResultsForEachOrgan yields an empty list, so CompareLesions gets no pairs for that
        /// image.
        /// </summary>
        private List<RawImage> CropRoI(RawImage image, AIDiagResultPerImg diagResult)
        {
            List<RawImage> ret = new List<RawImage>();

            //  Three options: [Image] cropped from [Organ Bounding Box] or [Lesion Bounding Box] or the [entire Image]
            if (_useLesionImage)
            {
                //  clip by lesion boxes
                for (int i = 0; i < diagResult.DiagResultsForEachOrgan.Length; i++)
                {
                    foreach (DetectedObject lesion in diagResult.DiagResultsForEachOrgan[i].DetectedObjects)
                    {
                        Rect lesionBoundBox = lesion.BoundingBox;

                        //  copy it instead of using the refrence directly
                        Rect lesionBBox = new Rect(lesionBoundBox.Left,
                                                   lesionBoundBox.Top,
                                                   lesionBoundBox.Width,
                                                   lesionBoundBox.Height);

                        Rect imageSize = new Rect(0, 0, image.Width, image.Height);
                        // Each lesion gets its own crop, so one image may yield several crops, and
                        // CompareLesions then pairs them one-to-one.
                        Rect cropSize = ExpandRect(imageSize, lesionBBox, _lesionExpandSize);
                        RawImage lesionCrop = image.CropRect(cropSize);

                        ret.Add(lesionCrop);
                    }
                } //end of for i < diagResult.DiagResultsForEachOrgan.Length
            }
            else
            {
                //  clip by large enough organ boxes               
                int diagResultsForEachOrganCount = diagResult.DiagResultsForEachOrgan.Length;
                if (diagResultsForEachOrganCount <= 0)
                {
                    return ret;
                }

                int left = 0;
                int top = 0;
                int right = 0;
                int bottom = 0;

                //  calc final crop size to catch "large enough" lesion imgs
                for (int i = 0; i < diagResultsForEachOrganCount; i++)
                {
                    // get box
                    Rect organBoundbox = diagResult.DiagResultsForEachOrgan[i].OrganBoundBox;
                    // A zero width or height is logged as an error and the whole image is used for
                    // that organ, which makes the union below cover the entire image.
                    if (organBoundbox.Width == 0 || organBoundbox.Height == 0) //  when there is no Organ Bounding Box result
                    {
                        NotifyLog?.Invoke(this, new LogEventArgs(EnumLogType.Error,
                                                                 new string[] { "Error at CropLesionRoI",
                                                                  "Unexpected OrganBoundBox(width or height is 0)" }));
                        organBoundbox = new Rect(0, 0, image.Width, image.Height);
                    }

                    //  compare to overlap the bounding-box if exist.
                    if (i == 0)
                    {
                        left = organBoundbox.Left;
                        top = organBoundbox.Top;
                        right = organBoundbox.Right;
                        bottom = organBoundbox.Bottom;
                    }
                    else
                    {
                        if (organBoundbox.Left < left)
                        {
                            left = organBoundbox.Left;
                        }
                        if (organBoundbox.Top < top)
                        {
                            top = organBoundbox.Top;
                        }
                        if (organBoundbox.Right > right)
                        {
                            right = organBoundbox.Right;
                        }
                        if (organBoundbox.Bottom > bottom)
                        {
                            bottom = organBoundbox.Bottom;
                        }
                    }
                }

                // crop img
                RawImage subImage = image.CropRect(new Rect(left, top, right - left, bottom - top));

                ret.Add(subImage);
            }

            return ret;
        }

        /// <summary>
        /// Grows rect by offset on every side, then clamps each edge into imgsize. Example: on an
        /// image 640 wide, a box from Left 10 to Right 100 with offset 40 gives x0 = max(-30, 0) =
        /// 0 and x1 = 140. A box lying wholly past the right edge clamps both sides to 640, giving
        /// width 0.
        /// </summary>
        private Rect ExpandRect(Rect imgsize, Rect rect, int offset)
        {
            int x0 = Math.Min(Math.Max((rect.Left - offset), imgsize.Left), imgsize.Right);
            int x1 = Math.Min(Math.Max((rect.Right + offset), imgsize.Left), imgsize.Right);
            int y0 = Math.Min(Math.Max((rect.Top - offset), imgsize.Top), imgsize.Bottom);
            int y1 = Math.Min(Math.Max((rect.Bottom + offset), imgsize.Top), imgsize.Bottom);

            // Keeps width and height at zero or above whatever size rect holds.
            if (x1 < x0) { x1 = x0; }
            if (y1 < y0) { y1 = y0; }

            int w = x1 - x0;
            int h = y1 - y0;

            return new Rect(x0, y0, w, h);
        }

        /// <summary>
        /// Returns one entry per organ that has any detection, counting how many detections carry
        /// each label; organs with no detections anywhere are left out. An image with no detections
        /// therefore yields an empty list, and a null diagResult or organ array yields null.
        /// </summary>
        private List<LabelFreqInfosPerOrgan> GetLabelInfosPerOrgan(AIDiagResultPerImg diagResult)
        {
            //  check for null input
            if (diagResult == null)
            {
                return null;
            }

            AIDiagResultPerOrgan[] organResults = diagResult.DiagResultsForEachOrgan;
            if (organResults == null)
            {
                return null;
            }

            //  collect freq for each organ
            List<LabelFreqInfosPerOrgan> labelFreqInfosPerOrgans = new List<LabelFreqInfosPerOrgan>();
            foreach (AIDiagResultPerOrgan organResult in organResults)
            {
                if (organResult == null)
                {
                    continue;
                }
                EnumOrgans organ = organResult.Organ;

                //  collect the existed value if collected before
                LabelFreqInfosPerOrgan existedValue = labelFreqInfosPerOrgans.Find(x => x.Organ == organ);
                Dictionary<int, int> labelCounter = new Dictionary<int, int>();
                if (existedValue != null)
                {
                    foreach (LabelFreqInfo labelFreq in existedValue.LabelFreqInfos)
                    {
                        if (!labelCounter.ContainsKey(labelFreq.Label))
                        {
                            labelCounter.Add(labelFreq.Label, 0);
                        }
                        labelCounter[labelFreq.Label] += labelFreq.Frequency;
                    }
                }

                //  check for each label
                foreach (DetectedObject detectedObject in organResult.DetectedObjects)
                {
                    int label = detectedObject.Label;

                    if (!labelCounter.ContainsKey(label))
                    {
                        labelCounter.Add(label, 0);
                    }
                    labelCounter[label] += 1;
                } //  checking for each Label-infos

                //  summarize for this organ
                if (labelCounter.Count > 0)
                {
                    List<LabelFreqInfo> organLabels = new List<LabelFreqInfo>();

                    foreach (int key in labelCounter.Keys)
                    {
                        LabelFreqInfo labelInfo = new LabelFreqInfo(key, labelCounter[key]);
                        organLabels.Add(labelInfo);
                    }

                    LabelFreqInfosPerOrgan labelInfosPerOrgan = new LabelFreqInfosPerOrgan(organResult.Organ, organLabels);
                    //  update new information if having older organ result
                    if (existedValue != null)
                    {
                        int index = labelFreqInfosPerOrgans.IndexOf(existedValue);
                        labelFreqInfosPerOrgans[index] = labelInfosPerOrgan;
                    }
                    else
                    {
                        labelFreqInfosPerOrgans.Add(labelInfosPerOrgan);
                    }
                }
            } //  for-loop of organRestuls

            return labelFreqInfosPerOrgans;
        }

        /// <summary>
        /// Simple removing the specific index(item) in allImageInfos
        /// </summary>
        /// <param name="allImageInfos"></param>
        /// <param name="removeIndex"></param>
        private void RemoveSpecificIndexs(List<ImgInfos> allImageInfos, List<int> removeIndex)
        {
            // Sorts removeIndex in place and deletes from the highest index down, so earlier
            // deletions do not shift the positions still pending. The indexes must be distinct and
            // in range.
            removeIndex.Sort();
            for (int i = removeIndex.Count - 1; i >= 0; i--)
            {
                allImageInfos.RemoveAt(removeIndex[i]);
            }
        }

        /// <summary>
        /// record current idx of image if selected idx of label less than topN
        /// </summary>
        /// <returns>exceed topN</returns>
        private bool AddLabelInfoSelectRecord(LabelFreqInfosPerOrgan curLabelInfos,                                              
                                              int curImgIndex,
                                              Dictionary<LabelFreqInfosPerOrgan, List<int>> selectedImgIndexPerLabelInfo,
                                              List<LabelFreqInfosPerOrgan> selectExceed,
                                              int topN)
        {
            //  recording the info
            bool isExisted = false;
            // The key is found by Equals rather than by dictionary lookup, so an equal label set
            // held in a different object still lands in the same list. LabelFreqInfosPerOrgan
            // defines Equals but not GetHashCode.
            LabelFreqInfosPerOrgan foundedKey = null;
            foreach (LabelFreqInfosPerOrgan labelInfo in selectedImgIndexPerLabelInfo.Keys)
            {
                if (labelInfo.Equals(curLabelInfos))
                {
                    isExisted = true;
                    foundedKey = labelInfo;
                    break;
                }
            }

            if (!isExisted)
            {
                selectedImgIndexPerLabelInfo.Add(curLabelInfos, new List<int>());
                foundedKey = curLabelInfos;
            }
            selectedImgIndexPerLabelInfo[foundedKey].Add(curImgIndex);

            //  checking wether exceed topN
            if (topN > 0 && selectedImgIndexPerLabelInfo[foundedKey].Count >= topN)
            {
                //  existed key contain no duplicates
                bool isExceedTopN = false;
                foreach (LabelFreqInfosPerOrgan labelInfo in selectExceed)
                {
                    if (labelInfo.Equals(curLabelInfos))
                    {
                        isExceedTopN = true;
                        break;
                    }
                }

                if (!isExceedTopN)
                {
                    selectExceed.Add(curLabelInfos);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Re-raises a log event with this object as sender, passing on the log type and only the
        /// Msg text, wrapped in a one-element array.
        /// </summary>
        private void OnLogWrite(object sender, LogEventArgs e)
        {
            this.NotifyLog?.Invoke(this, new LogEventArgs(e.LogType, new string[] { e.Msg })); //  propagate to out-interface

        }
        #endregion
    }

}
