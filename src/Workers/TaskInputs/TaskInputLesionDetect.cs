using System;
using System.Collections.Generic;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.TaskResults;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// The information of an image for TaskLesionDetect,
    /// which would be used after getting results of TaskLesionDetect.
    /// </summary>
    [DataContract]
    public class TaskLesionDetectInputImageInfos
    {
        /// <summary>
        /// The image is excluded from serialization; only ImageIndex and OrganIndex are kept.
        /// </summary>
        private InferenceNetworkInputImage _image;
        private int _imageIndex;
        private int _organIndex;

        /// <summary>
        /// The image for TaskLesionDetect.
        /// </summary>
        public InferenceNetworkInputImage Image
        {
            get
            {
                return _image;
            }
        }

        /// <summary>
        /// The index of the image in the list, which contains the organ detection results.
        /// </summary>
        [DataMember]
        public int ImageIndex
        {
            get
            {
                return _imageIndex;
            }
            set
            {
                _imageIndex = value;
            }
        }

        /// <summary>
        /// The index of the organ, which would be used to get a list of lesions of a specific organ, 
        /// whose bounding box was expanded as the image for lesion detection.
        /// </summary>
        [DataMember]
        public int OrganIndex
        {
            get
            {
                return _organIndex;
            }
            set
            {
                _organIndex = value;
            }
        }

        /// <summary>
        /// Constructs a new TaskLesionDetectInputImageInfos instance.
        /// </summary>
        /// <param name="image">The image for TaskLesionDetect.</param>
        /// <param name="imageIndex">The index of the image in the list, which contains the organ detection results.</param>
        /// <param name="organIndex">The index of the organ in the image.</param>
        public TaskLesionDetectInputImageInfos(InferenceNetworkInputImage image, int imageIndex, int organIndex)
        {
            _image = image;
            _imageIndex = imageIndex;
            _organIndex = organIndex;
        }
        /// <inheritdoc />
        public void Dispose()
        {
            _image?.Dispose();
        }
    }

    /// <summary>
    /// Input of TaskLesionDetect.
    /// </summary>
    [DataContract]
    public class TaskInputLesionDetect : ITaskInput
    {
        private List<TaskLesionDetectInputImageInfos> _imageInfos;
        private List<List<DetectedOrgan>> _organs;
        private int _batchSize;

        /// <summary>
        /// The input images for the inference network.
        /// </summary>
        [DataMember]
        public List<TaskLesionDetectInputImageInfos> ImageInfos
        {
            get
            {
                return _imageInfos;
            }
            set
            {
                _imageInfos = value;
            }
        }

        /// <summary>
        /// The organs detected in images.
        /// </summary>
        [DataMember]
        public List<List<DetectedOrgan>> Organs
        {
            get
            {
                return _organs;
            }
            set
            {
                _organs = value;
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
            LogHelper.InfoLog(nameof(TaskInputLesionDetect) + ".Dispose");
        }

        /// <summary>
        /// Constructs a new TaskInputLesionDetect instance.
        /// </summary>
        /// <param name="images">A list of images for lesion detection.</param>
        /// <param name="organs">The organs detected in the images.</param>
        /// <param name="rois">The region of interest of the given images.</param>
        public TaskInputLesionDetect(List<RawImage> images, List<List<DetectedOrgan>> organs, List<Rect> rois)
        {
            // Each image needs exactly one organ list and one ROI; an empty organ list for an
            // image adds no entries.
            if (images.Count != organs.Count || images.Count != rois.Count)
            {
                throw new ArgumentException("The number of images, organs and rois should be the same, but got images(" + images.Count + ") organs(" + organs.Count + ") rois(" + rois.Count + ").", nameof(images));
            }
            // There is one entry for each detected organ, so ImageInfos.Count is the number of
            // organs, not BatchSize. For example, images with 2 and 3 organs give 5 entries and a
            // batch size of 2.
            this._imageInfos = new List<TaskLesionDetectInputImageInfos>();
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                for (int organIndex = 0; organIndex < organs[imageIndex].Count; organIndex++)
                {
                    // The crop uses the organ's bounding box, confidence and contours, together
                    // with its image's ROI.
                    InferenceNetworkInputImage image = new InferenceNetworkInputImage(images[imageIndex], organs[imageIndex][organIndex].BoundingBox, organs[imageIndex][organIndex].Confidence, organs[imageIndex][organIndex].Contours, rois[imageIndex]);
                    _imageInfos.Add(new TaskLesionDetectInputImageInfos(image, imageIndex, organIndex));
                }
            }
            this._batchSize = images.Count;
            // The organ lists are stored by reference, so the clears in DoDispose also empty the
            // caller's lists.
            this._organs = organs;
        }
        private void DoDispose()
        {
            if (_imageInfos != null)
            {
                foreach (TaskLesionDetectInputImageInfos imageInfo in _imageInfos)
                {
                    imageInfo?.Dispose();
                }
                _imageInfos.Clear();
                _imageInfos = null;
            }
            if (_organs != null)
            {
                // Each inner organ list is emptied as well as the outer list, and a null inner
                // list is skipped.
                foreach (List<DetectedOrgan> organsPerImage in _organs)
                {
                    organsPerImage?.Clear();
                }

                _organs.Clear();
                _organs = null;
                
            }
            
            _batchSize = 0;
        }
    }
}
