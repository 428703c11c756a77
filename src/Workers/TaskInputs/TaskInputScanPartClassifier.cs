/*
 * Wraps raw images and their regions of interest as scan-part classifier inputs, each with a fixed
 * confidence of 1.0, and carries one scan part value for the whole batch. The constructor needs
 * exactly one roi per image and sets the batch size from the built list. Dispose disposes each
 * built image, clears and drops the list and zeroes the batch size.
 */
using System;
using System.Collections.Generic;
using AI.Common;
using AI.Common.Log;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// Input of TaskScanPartClassifier.
    /// </summary>
    [DataContract]
    public class TaskInputScanPartClassifier : ITaskInput
    {
        /// <summary>
        /// Has no DataMember attribute, so data-contract serialization leaves it out.
        /// </summary>
        private List<InferenceNetworkInputImage> _images;
        /// <summary>
        /// A single value for the whole batch, not one per image.
        /// </summary>
        private EnumScanParts _scanPart;
        private int _batchSize;

        /// <summary>
        /// The input images for the inference network.
        /// </summary>
        public List<InferenceNetworkInputImage> Images
        {
            get
            {
                return _images;
            }
            set
            {
                this._images = value;
            }
        }

        /// <summary>
        /// Scanpart of images
        /// </summary>
        [DataMember]
        public EnumScanParts ScanPart
        {
            get
            {
                return _scanPart;
            }
            set
            {
                this._scanPart = value;
            }
        }

        /// <summary>
        /// The batch size of the task.
        /// </summary>
        [DataMember]
        public int BatchSize
        {
            get
            {
                return _batchSize;
            }
            set
            {
                _batchSize = value;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog(nameof(TaskInputScanPartClassifier)+ ".Dispose");
        }

        /// <summary>
        /// Constructs a new TaskInputScanPartClassifier instance.
        /// </summary>
        /// <param name="images">A list of images for classification.</param>
        /// <param name="rois">A list of rois of the images.</param>
        public TaskInputScanPartClassifier(List<RawImage> images, List<Rect> rois,EnumScanParts scanPart)
        {
            // Example: 5 images with 4 rois throw an ArgumentException naming images.
            if (images.Count != rois.Count)
            {
                throw new ArgumentException("The number of images and rois must match, but got images(" + images.Count + ")and rois(" + rois.Count + ")", nameof(images));
            }
            this._images = new List<InferenceNetworkInputImage>();
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                // Each image gets the same confidence of 1.0f; unlike the organ-detection input,
                // no per-image score is passed in, and the roi is used as the region.
                _images.Add(new InferenceNetworkInputImage(images[imageIndex], rois[imageIndex], 1.0f));
            }

            this._scanPart = scanPart;
            // Equals images.Count; an empty image list gives 0 and an empty input list.
            this._batchSize = this._images.Count;
        }

        private void DoDispose()
        {
            // The null check lets a repeated Dispose call pass without throwing.
            if (_images != null)
            {
                foreach (InferenceNetworkInputImage image in _images)
                {
                    image?.Dispose();
                }
                _images.Clear();
                _images = null;
            }
            // Zeroed so BatchSize reads 0 after Dispose.
            this._batchSize = 0;
        }
    }
}
