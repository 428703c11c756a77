/*
 * Turns raw images and their detected scan parts into organ-detection inputs, pairing each image
 * with the bounding box and confidence of its scan part. The constructor needs one scan part per
 * image and builds a new input-image list and a new scan-part list in the same order, then takes
 * the batch size from the built list. Dispose disposes each input image and clears and drops both
 * lists.
 */
using System;
using System.Collections.Generic;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.TaskResults;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// Input of TaskOrganDetect.
    /// </summary>
    [DataContract]
    public class TaskInputOrganDetect : ITaskInput
    {
        /// <summary>
        /// Element i is built from image i and scan part i; having no DataMember attribute, this
        /// list is left out of data-contract serialization, unlike ScanParts and BatchSize.
        /// </summary>
        private List<InferenceNetworkInputImage> _images;
        private List<DetectedScanPart> _scanParts;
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
                _images = value;
            }
        }

        /// <summary>
        /// The scanparts with scanpart info included in the given images.
        /// </summary>
        [DataMember]
        public List<DetectedScanPart> ScanParts
        {
            get
            {
                return _scanParts;
            }
            set
            {
                _scanParts = value;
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
            LogHelper.InfoLog(nameof(TaskInputOrganDetect) + ".Dispose");
        }

        /// <summary>
        /// Constructs a new TaskInputOrganDetect instance.
        /// </summary>
        /// <param name="images">A list of images for organ detection.</param>
        /// <param name="scanparts">The scanparts detected in the images.</param>
        public TaskInputOrganDetect(List<RawImage> images, List<DetectedScanPart> scanparts)
        {
            // Example: 2 images with 3 scan parts throw here before any input image is built.
            if (images.Count != scanparts.Count)
            {
                throw new ArgumentException("The number of images and scanparts must match, but got images(" + images.Count + ") scanparts(" + scanparts.Count + ").", nameof(images));
            }
            this._images = new List<InferenceNetworkInputImage>();
            // A new list, so clearing it in Dispose leaves the caller's list intact; the scan-part
            // objects themselves are shared.
            this._scanParts = new List<DetectedScanPart>();

            for (int i = 0; i < images.Count; i++)
            {
                _images.Add(new InferenceNetworkInputImage(images[i], scanparts[i].BoundingBox, scanparts[i].Confidence));
                _scanParts.Add(scanparts[i]);
            }
            // One entry is added per image, so this equals images.Count.
            this._batchSize = this._images.Count;
        }
        private void DoDispose()
        {
            // Null checks let a repeated Dispose call pass without throwing.
            if (_images != null)
            {
                foreach (InferenceNetworkInputImage image in _images)
                {
                    image?.Dispose();
                }
                _images.Clear();
                _images = null;
            }
            if (_scanParts != null)
            {
                _scanParts.Clear();
                _scanParts = null;
            }
        }
    }
}
