/*
 * Packages a batch of raw images with, for each image, a map from detected organ to its lesions,
 * plus two flags for lesion segmentation and description, as the input of frame-similarity based
 * correction. One constructor wraps plain detected lesions into description-carrying lesions with
 * an empty description array; the other stores lists that already carry descriptions. Both require
 * one lesion map per image and set the batch size to the image count. Dispose disposes every held
 * image, clears and drops both lists and zeroes the batch size, so the properties return null
 * afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// Input of the frame similarity based correction.
    /// </summary>
    public class TaskInputFrameSimilarityBasedCorrect : ITaskInput
    {
        /// <summary>
        /// Holds the caller's list object itself, so Dispose disposing and clearing it also empties
        /// the list the caller passed in.
        /// </summary>
        private List<RawImage> _images;
        /// <summary>
        /// Entry i belongs to image i; each dictionary maps an organ to the lesions found in it on
        /// that image.
        /// </summary>
        private List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> _lesionsWithDescription;
        /// <summary>
        /// Equals the image count after construction and 0 after Dispose.
        /// </summary>
        private int _batchSize;
        private bool _enableLesionSeg;
        private bool _enableDescription;

        /// <summary>
        /// The images should be processed.
        /// </summary>
        public List<RawImage> Images
        {
            get
            {
                return _images;
            }
        }

        /// <summary>
        /// The lesions have been detected.
        /// </summary>
        public List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> LesionsWithDescription
        {
            get
            {
                return _lesionsWithDescription;
            }
        }

        /// <summary>
        /// The batch size of the task.
        /// </summary>
        public int BatchSize
        {
            get
            {
                return _batchSize;
            }
        }
        /// <summary>
        /// 是否分割病灶区域
        /// </summary>
        public bool EnableLesionSeg
        {
            get
            {
                return _enableLesionSeg;
            }
        }
        /// <summary>
        /// 是否生成病灶描述信息
        /// </summary>
        public bool EnableDescription
        {
            get
            {
                return _enableDescription;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            // Resources are released before the log line is written.
            DoDispose();
            LogHelper.InfoLog(nameof(TaskInputFrameSimilarityBasedCorrect) + ".Dispose");
        }

        /// <summary>
        /// Constructs a new instance.
        /// The given lesions have no descriptions yet.
        /// </summary>
        /// <param name="images">The list of images</param>
        /// <param name="lesions">The list of lesions in the given images</param>
        public TaskInputFrameSimilarityBasedCorrect(List<RawImage> images, List<Dictionary<DetectedOrgan, List<DetectedLesion>>> lesions, bool enableLesionSeg, bool enableDescription)
        {
            // Only the outer counts are compared; the per-organ lesion lists may be empty or any
            // length. Example: 3 images with 2 lesion maps throws here before anything is stored.
            if (images.Count != lesions.Count)
            {
                throw new ArgumentException("The number of images, rois and lesions per image must match, but got images(" + images.Count + ") lesions(" + lesions.Count + ").", nameof(images));
            }

            // A new outer list and new dictionaries are built, so later changes to the caller's
            // lesions structure do not reach this input; the lesion objects themselves are passed
            // into the wrappers.
            List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>  lesionsWithDescription = new List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>>();
            for (int i = 0; i < lesions.Count; i++)
            {
                Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>> lesionsPerImage = new Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>();
                foreach (DetectedOrgan organ in lesions[i].Keys)
                {
                    
                    List<DetectedLesionWithDescription> organLesions = new List<DetectedLesionWithDescription>();
                    foreach (DetectedLesion lesion in lesions[i][organ])
                    {
                        // Each lesion gets a zero-length description array rather than null, so
                        // readers can loop over descriptions without a null check.
                        organLesions.Add(new DetectedLesionWithDescription(lesion, new IDescription[0]));
                    }
                     
                    // The keys come from a dictionary and are distinct, so this Add cannot hit a
                    // duplicate key.
                    lesionsPerImage.Add(organ, organLesions);
                }
                
                lesionsWithDescription.Add(lesionsPerImage);
            }

            this._images = images;
            this._lesionsWithDescription = lesionsWithDescription;
            // Counts images, not lesions. Example: 4 images holding 7 lesions in total give a
            // batch size of 4.
            this._batchSize = images.Count;
            this._enableLesionSeg = enableLesionSeg;
            this._enableDescription = enableDescription;
        }

        /// <summary>
        /// Constructs a new instance.
        /// The given lesions already have descriptions.
        /// </summary>
        /// <param name="images">The list of images</param>
        /// <param name="lesionsWithDescription">The list of lesions in the given images</param>
        public TaskInputFrameSimilarityBasedCorrect(List<RawImage> images, List<Dictionary<DetectedOrgan, List<DetectedLesionWithDescription>>> lesionsWithDescription, bool enableLesionSeg, bool enableDescription)
        {
            // Same count check as the other constructor, but the caller's list is stored as is, so
            // it is shared and is cleared by Dispose.
            if (images.Count != lesionsWithDescription.Count)
            {
                throw new ArgumentException("The number of images, rois and lesions per image must match, but got images(" + images.Count + ") lesions(" + lesionsWithDescription.Count + ").", nameof(images));
            }
            this._images = images;
            this._lesionsWithDescription = lesionsWithDescription;
            this._batchSize = images.Count;
            this._enableLesionSeg = enableLesionSeg;
            this._enableDescription = enableDescription;

        }
        private void DoDispose()
        {
            // The null checks let Dispose run a second time without throwing, since the first call
            // sets both lists to null.
            if (_images != null)
            {
                foreach (RawImage image in _images)
                {
                    image?.Dispose();
                }
                _images.Clear();
                _images = null;
            }
            
            if (_lesionsWithDescription != null)
            {
                // Only the outer list is cleared; the inner dictionaries and lesion objects are
                // neither cleared nor disposed here.
                _lesionsWithDescription.Clear();
                _lesionsWithDescription = null;
            }
            _batchSize = 0;
           
        }
    }
}
