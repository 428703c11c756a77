/*
 * Read-only holder that pairs a RawImage with a flag saying whether it is already cropped and the
 * scan part it belongs to; all three values are set once in the constructor and only read
 * afterwards.
 */
using AI.Common;

namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// class for crop core
    /// </summary>
    public class CropCoreInputInfo
    {
        private RawImage _image;
        private bool _isCropped;
        private EnumScanParts _scanPart;

        public RawImage Image
        {
            get { return _image; }
        }

        public bool IsCropped
        {
            get { return _isCropped; }
        }

        public EnumScanParts ScanPart
        {
            get { return _scanPart; }
        }

        public CropCoreInputInfo(RawImage image, bool isCropped, EnumScanParts scanPart)
        {
            _image = image;
            _isCropped = isCropped;
            _scanPart = scanPart;
        }
    }
}
