/*
 * Carries one batch of raw frames into the ultrasonic region crop task, along with the scan part
 * that picks the crop method and a flag that makes the task return each frame's full extent
 * instead of cropping. The constructor takes the batch size from the list. Dispose releases every
 * frame and empties the list, so the input cannot be processed again after it is disposed.
 */
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.InferenceNetworks;
using AI.DiagSystem.Workers.Tasks;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace AI.DiagSystem.Workers.TaskInputs
{
    [DataContract]
    public class TaskInputCropUltrasonicImageRegion : ITaskInput
    {
        /// <summary>
        /// Not a data member, so serialization carries the scan part, flag and batch size but no
        /// frames.
        /// </summary>
        private List<RawImage> _images;
        public List<RawImage> Images
        {
            get
            {
                return _images;
            }
        }
        private EnumScanParts _scanPart;
        [DataMember]
        public EnumScanParts ScanPart
        {
            get
            {
                return _scanPart;
            }
            set
            {
                _scanPart = value;
            }
        }
        private bool _isCropped;
        [DataMember]
        public bool IsCropped
        {
            get
            {
                return _isCropped;
            }
            set
            {
                _isCropped = value;
            }
        }
        private int _batchSize;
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

        public void Dispose()
        {
            DoDispose();
            LogHelper.InfoLog("TaskInputCropUltrasonicImageRegion.Dispose");
        }

        #region constructor

        /// <summary>
        /// Keeps the caller's list reference rather than a copy; a null list throws here when Count
        /// is read.
        /// </summary>
        public TaskInputCropUltrasonicImageRegion(List<RawImage> images, bool isCropped, EnumScanParts scanPart)
        {
            _images = images;
            _isCropped = isCropped;
            _batchSize = images.Count;
            _scanPart = scanPart;
        } 

        #endregion constructor

        /// <summary>
        /// Images is null afterwards, so a second call only resets the batch size to 0.
        /// </summary>
        private void DoDispose()
        {
            if (_images != null)
            {
                foreach (RawImage rawImage in _images)
                {
                    rawImage.Dispose();
                }
                _images.Clear();
                _images = null;
            }
            _batchSize = 0;
        }
    }
}
