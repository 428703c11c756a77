/*
 * Wraps one image or a list of images as a single inference request, with the diagnosis and
 * inference ids, scan part, work name and feature flags carried along read-only. Each constructor
 * rejects Gray16 images. An RGB caller image is kept as given unless copy is set; any other image
 * is stored as an RGB clone that the object records as its own. Dispose releases only those
 * recorded clones, empties the list and sets the batch size to zero, so caller images stay usable
 * afterwards.
 */
using System.Collections.Generic;
using AI.Common;
using AI.Common.Log;
using AI.DiagSystem.Workers.TaskInputs;
using System;

namespace AI.DiagSystem.Workers.WorkerInputs
{
    public class WorkerInputBatchImages : IWorkerInput<RawImage>
    {
        private List<RawImage> _inputs = new List<RawImage>();
        /// <summary>
        /// Set to 1 by the single-image constructor, to the list count by the batch constructor,
        /// and to 0 by Dispose.
        /// </summary>
        private int _batchSize;
        private string _diagId;
        private string _inferId;
        private bool _isCropped;
        private bool _enableLesionSeg;
        private bool _enableDescription;
        private EnumScanParts _scanPart;
        private EnumInferWorkName _inferWorkName;
        /// <summary>
        /// The RGB copies this object made itself, so Dispose frees only those copies.
        /// </summary>
        private readonly HashSet<RawImage> _inputImgNeedDispose = new HashSet<RawImage>();

        /// <summary>
        /// Images in the order given; each entry is either the caller's own RGB image or a clone
        /// owned by this object.
        /// </summary>
        public List<RawImage> Inputs
        {
            get { return _inputs; }
        }
        
        public int BatchSize
        {
            get { return _batchSize; }
        }

        public string DiagId
        {
            get { return _diagId; }
        }

        public string InferId
        {
            get { return _inferId; }
        }

        public bool IsCropped
        {
            get { return _isCropped; }
        }

        public bool EnableLesionSeg
        {
            get { return _enableLesionSeg; }
        }

        public bool EnableDescription
        {
            get { return _enableDescription; }
        }

        public EnumScanParts ScanPart
        {
            get { return _scanPart; }
        }

        public EnumInferWorkName InferWorkName
        {
            get { return _inferWorkName; }
        }

        public WorkerInputBatchImages(string diagId, string inferId, RawImage image, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferTaskName, bool copy = false)
        {
            _diagId = diagId;
            _inferId = inferId;
            // The field initializer already made a list, so this line only replaces it with
            // another empty one before the first image is added.
            _inputs = new List<RawImage>();
            // Gray16 is checked before any clone is made, so a rejected single image leaves
            // nothing to free.
            if (image.ColorType == EnumColorType.Gray16)
            {
                throw new ArgumentOutOfRangeException("ColorType", "The colorType of Gray16 is not supported for WorkerInputBatchImages by now.");
            }

            // With copy set even an RGB image is cloned, so later changes to or disposal of the
            // caller's image cannot reach the stored one.
            if (copy)
            {
                RawImage img = image.Clone(EnumColorType.RGB);
                _inputs.Add(img);
                _inputImgNeedDispose.Add(img);
            }
            else if (image.ColorType != EnumColorType.RGB)
            {
                RawImage img = image.Clone(EnumColorType.RGB);
                _inputs.Add(img);
                _inputImgNeedDispose.Add(img);
            }
            else
            {
                // An RGB image without copy is stored by reference and not recorded, so Dispose
                // leaves it to the caller.
                _inputs.Add(image);
            }

            _isCropped = isCropped;
            _enableLesionSeg = enableLesionSeg;
            _enableDescription = enableDescription;
            _scanPart = scanPart;
            _batchSize = 1;

            _inferWorkName = inferTaskName;
        }

        public WorkerInputBatchImages(string diagId, string inferId, List<RawImage> images, bool isCropped, bool enableLesionSeg, bool enableDescription, EnumScanParts scanPart, EnumInferWorkName inferTaskName, bool copy = false)
        {
            _diagId = diagId;
            _inferId = inferId;

            _inputs = new List<RawImage>();
            foreach (RawImage image in images)
            {
                // Each image gets the same three-way choice as in the single-image constructor.
                if (image.ColorType == EnumColorType.Gray16)
                {
                    throw new ArgumentOutOfRangeException("ColorType", "The colorType of Gray16 is not supported for WorkerInputBatchImages by now.");
                }

                if (copy)
                {
                    RawImage img = image.Clone(EnumColorType.RGB);
                    _inputs.Add(img);
                    // Each copy is recorded on its own, so a mixed list of caller images and
                    // copies frees only the copies.
                    _inputImgNeedDispose.Add(img);
                }
                else if (image.ColorType != EnumColorType.RGB)
                {
                    RawImage img = image.Clone(EnumColorType.RGB);
                    _inputs.Add(img);
                    _inputImgNeedDispose.Add(img);
                }
                else
                {
                    _inputs.Add(image);
                }
            }

            _isCropped = isCropped;
            _enableLesionSeg = enableLesionSeg;
            _enableDescription = enableDescription;
            _scanPart = scanPart;
            // Each pass of the loop adds exactly one entry, so images.Count equals the number of
            // entries in _inputs.
            _batchSize = images.Count;

            _inferWorkName = inferTaskName;
        }

        public void Dispose()
        {
            DoDispose();

            LogHelper.InfoLog("WorkerInputBatchImages.Dispose");
        }

        private void DoDispose()
        {
            if (_inputs != null)
            {
                foreach (RawImage image in _inputs)
                {
                    // Membership in the recorded set decides ownership: a clone is disposed, while
                    // a caller image is only dropped from the list by the Clear below.
                    if (_inputImgNeedDispose.Contains(image))
                    {
                        image?.Dispose();
                    }
                }

                _inputs.Clear();
            }
            _batchSize = 0;
        }
    }
}
