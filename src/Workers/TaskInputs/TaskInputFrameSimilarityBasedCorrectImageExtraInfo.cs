/*
 * Holds the image, the image index, the organ and the lesion index passed in at construction, and
 * exposes them read-only. Dispose releases only the image.
 */
using AI.Common;
using AI.DiagSystem.Workers.TaskResults;

namespace AI.DiagSystem.Workers.TaskInputs
{
    /// <summary>
    ///  用于记录修正病灶轮廓时, 其额外信息
    /// </summary>
    public class TaskInputFrameSimilarityBasedCorrectImageExtraInfo
    {

        InferenceNetworkInputImage _image;

        int _imageIndex;

        DetectedOrgan _organ;

        int _lesionIndex;

        public InferenceNetworkInputImage Image
        {
            get { return _image; }
        }

        public int ImageIndex
        {
            get { return _imageIndex; }
        }

        public DetectedOrgan Organ
        {
            get { return _organ; }
        }

        public int LesionIndex
        {
            get { return _lesionIndex; }
        }

        public TaskInputFrameSimilarityBasedCorrectImageExtraInfo(InferenceNetworkInputImage image, int imageIndex, DetectedOrgan organ, int lesionIndex)
        {
            _image = image;
            _imageIndex = imageIndex;
            _organ = organ;
            _lesionIndex = lesionIndex;
        }

        /// <summary>
        /// The class does not implement IDisposable, so this method is called directly rather than
        /// through a using statement. A null image is skipped, and the organ is left untouched.
        /// </summary>
        public void Dispose()
        {
            _image?.Dispose();
        }

    }
}
