using System;
using System.Collections.Generic;
using System.Linq;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.TaskResults;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    /// The extra information of an image for TaskLesionDescription,
    /// which would be used after getting results of TaskLesionDescription.
    /// </summary>
    [DataContract]
    public class TaskLesionDescriptionInputImageExtraInfo
    {
        /// <summary>
        /// The image is not a DataMember, so after deserialization only the index fields and the
        /// organ are filled in.
        /// </summary>
        private InferenceNetworkInputImage _image;
        private int _imageIndex;
        private DetectedOrgan _organ;
        private int _lesionIndex;

        /// <summary>
        /// The image for TaskLesionDescription.
        /// </summary>
        public InferenceNetworkInputImage Image
        {
            get
            {
                return _image;
            }
        }

        /// <summary>
        /// The index of the image in the list of given images.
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
        /// The organ in which the lesion was detected.
        /// </summary>
        [DataMember]
        public DetectedOrgan Organ
        {
            get
            {
                return _organ;
            }
            set
            {
                _organ = value;
            }
        }

        /// <summary>
        /// The index of the lesion, whose bounding box was used as the image for TaskLesionDescription.
        /// </summary>
        [DataMember]
        public int LesionIndex
        {
            get
            {
                return _lesionIndex;
            }
            set
            {
                _lesionIndex = value;
            }
        }

        /// <summary>
        /// Constructs a new TaskLesionDescriptionInputImageExtraInfo instance.
        /// </summary>
        /// <param name="image">The image for TaskLesionDescription.</param>
        /// <param name="imageIndex">The index of the image in the list of given images.</param>
        /// <param name="organ">The organ in which the lesion was detected.</param>
        /// <param name="lesionIndex">The index of the lesion, whose bounding box was used as the image for TaskLesionDescription.</param>
        public TaskLesionDescriptionInputImageExtraInfo(InferenceNetworkInputImage image, int imageIndex, DetectedOrgan organ, int lesionIndex)
        {
            _image = image;
            _imageIndex = imageIndex;
            _organ = organ;
            _lesionIndex = lesionIndex;
        }
        /// <inheritdoc />
        public void Dispose()
        {
            _image?.Dispose();
        }
    }

    /// <summary>
    /// Input of TaskLesionDescription.
    /// </summary>
    [DataContract]
    public class TaskInputLesionDescription : ITaskInput
    {
        private List<TaskLesionDescriptionInputImageExtraInfo> _imageInfos;
        private List<Dictionary<DetectedOrgan, List<DetectedLesion>>> _lesions;
        private int _batchSize;
        private bool _enableDescription;

        /// <summary>
        /// The input images for the inference network.
        /// </summary>
        [DataMember]
        public List<TaskLesionDescriptionInputImageExtraInfo> ImageInfos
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
        /// The lesions included in the given images.
        /// </summary>
        [DataMember]
        public List<Dictionary<DetectedOrgan, List<DetectedLesion>>> Lesions
        {
            get
            {
                return _lesions;
            }
            set
            {
                _lesions = value;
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
        /// <summary>
        /// Whether to generate lesion descriptions.
        /// </summary>
        [DataMember]
        public bool EnableDescription
        {
            get
            {
                return _enableDescription;
            }
            set
            {
                _enableDescription = value;
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog(nameof(TaskInputLesionDescription) + ".Dispose");
        }

        /// <summary>
        /// Constructs a new TaskInputLesionDescription instance.
        /// </summary>
        /// <param name="images">The images included in the given images.</param>
        /// <param name="rois">The region of interest of the given images.</param>
        /// <param name="lesions">The lesions included in the given images.</param>
        public TaskInputLesionDescription(List<RawImage> images, List<Rect> rois, List<Dictionary<DetectedOrgan, List<DetectedLesion>>> lesions, bool enableDescription)
        {
            // Only the outer counts must agree; an image whose dictionary has no organs or lesions
            // adds nothing to ImageInfos.
            if (images.Count != lesions.Count || images.Count != rois.Count)
            {
                throw new ArgumentException("The number of images, rois and lesions per image must match, but got images(" + images.Count + ") rois(" + rois.Count + ") lesions(" + lesions.Count + ").", nameof(images));
            }
            // There is one entry for each lesion, so ImageInfos.Count can differ from BatchSize,
            // which counts images. For example, two images with 1 and 4 lesions give 5 entries and
            // a batch size of 2.
            _imageInfos = new List<TaskLesionDescriptionInputImageExtraInfo>();
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                // Entries are ordered by image, then dictionary key order, then lesion order;
                // results are mapped back through the stored indices.
                foreach (DetectedOrgan organ in lesions[imageIndex].Keys)
                {
                    List<DetectedLesion> organLesions = lesions[imageIndex][organ];
                    for (int lesionIndex = 0; lesionIndex < organLesions.Count; lesionIndex++)
                    {
                        InferenceNetworkInputImage image = new InferenceNetworkInputImage(images[imageIndex], organLesions[lesionIndex].BoundingBox, organLesions[lesionIndex].Confidence, organLesions[lesionIndex].Contours, rois[imageIndex]);
                        _imageInfos.Add(new TaskLesionDescriptionInputImageExtraInfo(image, imageIndex, organ, lesionIndex));
                    }
                }
            }
            // The lesion list is shared with the caller, not copied, and DoDispose clears it.
            _lesions = lesions;
            _batchSize = images.Count;
            _enableDescription = enableDescription;

        }
        /// <summary>
        /// Each entry's cropped image is disposed; the original RawImage list is not held by this
        /// instance.
        /// </summary>
        private void DoDispose()
        {
            if (_imageInfos != null)
            {
                foreach (TaskLesionDescriptionInputImageExtraInfo imageInfo in _imageInfos)
                {
                    imageInfo?.Dispose();
                }
                _imageInfos.Clear();
                _imageInfos = null;
            }
            if (_lesions != null)
            {
                _lesions.Clear();
                _lesions = null;
            }
            _batchSize = 0;
        }
    }
}
