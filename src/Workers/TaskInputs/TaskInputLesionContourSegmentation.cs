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
    /// The extra information of an image for the lesion contour segmentation,
    /// which would be used after getting results of the lesion contour segmentation.
    /// </summary>
    [DataContract]
    public class TaskLesionContourSegInputImageExtraInfo
    {
        /// <summary>
        /// The image is not a DataMember, so a serialized copy keeps only the indices and the
        /// organ, with Image left null.
        /// </summary>
        private InferenceNetworkInputImage _image;
        private int _imageIndex;
        private DetectedOrgan _organ;
        private int _lesionIndex;

        /// <summary>
        /// The image for the lesion contour segmentation.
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
        /// The index of the lesion, whose bounding box was used as the image for the lesion contour segmentation.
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
        /// Constructs a new TaskLesionContourSegInputImageExtraInfo instance.
        /// </summary>
        /// <param name="image">The image for the lesion contour segmentation.</param>
        /// <param name="imageIndex">The index of the image in the list of given images.</param>
        /// <param name="organ">The organ in which the lesion was detected.</param>
        /// <param name="lesionIndex">The index of the lesion, whose bounding box was used as the image for the lesion contour segmentation.</param>
        public TaskLesionContourSegInputImageExtraInfo(InferenceNetworkInputImage image, int imageIndex, DetectedOrgan organ, int lesionIndex)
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
    /// Input of the lesion contour segmentation.
    /// </summary>
    [DataContract]
    public class TaskInputLesionContourSegmentation : ITaskInput
    {
        private List<TaskLesionContourSegInputImageExtraInfo> _imageInfos;
        private List<Dictionary<DetectedOrgan, List<DetectedLesion>>> _lesions;
        private int _batchSize;
        private bool _enableLesionSeg;

        /// <summary>
        /// The input images for the inference network.
        /// </summary>
        [DataMember]
        public List<TaskLesionContourSegInputImageExtraInfo> ImageInfos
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
        /// 是否分割病灶区域
        /// </summary>
        [DataMember]
        public bool EnableLesionSeg
        {
            get
            {
                return _enableLesionSeg;
            }
            set
            {
                _enableLesionSeg = value;
            }
        }
        /// <inheritdoc />
        public void Dispose()
        {
            DoDispose();
            // This logs the name of TaskInputLesionDescription, so Dispose log lines from this
            // class carry that other type's name.
            LogHelper.InfoLog(nameof(TaskInputLesionDescription) + ".Dispose");
        }

        /// <summary>
        /// Constructs a new TaskInputLesionContourSegmentation instance.
        /// </summary>
        /// <param name="images">The images included in the given images.</param>
        /// <param name="rois">The region of interest of the given images.</param>
        /// <param name="lesions">The lesions included in the given images.</param>
        public TaskInputLesionContourSegmentation(List<RawImage> images, List<Rect> rois, List<Dictionary<DetectedOrgan, List<DetectedLesion>>> lesions, bool enableLesionSeg)
        {
            // Only the outer counts must agree; a dictionary with no organs, or an organ with no
            // lesions, adds no entries.
            if (images.Count != lesions.Count || images.Count != rois.Count)
            {
                throw new ArgumentException("The number of images, rois and lesions per image must match, but got images(" + images.Count + ") rois(" + rois.Count + ") lesions(" + lesions.Count + ").", nameof(images));
            }
            // There is one entry for each lesion across all images and organs, so ImageInfos.Count
            // can differ from BatchSize. For example, two images with 3 and 0 lesions give 3
            // entries and a batch size of 2.
            _imageInfos = new List<TaskLesionContourSegInputImageExtraInfo>();
            for (int imageIndex = 0; imageIndex < images.Count; imageIndex++)
            {
                // Entry order follows image order, then dictionary key order, then lesion order;
                // results must be matched through the stored indices rather than by position
                // alone.
                foreach(DetectedOrgan organ in lesions[imageIndex].Keys)
                {
                    List<DetectedLesion> organLesions = lesions[imageIndex][organ];
                    for (int lesionIndex = 0; lesionIndex < organLesions.Count; lesionIndex++)
                    {
                        // Each crop is built from the lesion's bounding box, confidence and
                        // contours, together with the ROI of its image.
                        InferenceNetworkInputImage image = new InferenceNetworkInputImage(images[imageIndex], organLesions[lesionIndex].BoundingBox, organLesions[lesionIndex].Confidence, organLesions[lesionIndex].Contours, rois[imageIndex]);
                        _imageInfos.Add(new TaskLesionContourSegInputImageExtraInfo(image, imageIndex, organ, lesionIndex));
                    }
                }
            }
            // The caller's lesion list is stored by reference, and DoDispose will clear it.
            _lesions = lesions;
            _batchSize = images.Count;
            _enableLesionSeg = enableLesionSeg;
        }

        /// <summary>
        /// Disposing each entry disposes its cropped image; the RawImage list passed in is neither
        /// kept nor disposed here.
        /// </summary>
        private void DoDispose()
        {
            if (_imageInfos != null)
            {
                foreach (TaskLesionContourSegInputImageExtraInfo imageInfo in _imageInfos)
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
