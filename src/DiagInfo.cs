/*
 * Tracks one diagnosis that is split into several infers, each covering a run of image positions,
 * and merges their batch results once every position has been reported. AddInfer gives each infer
 * a contiguous block of diagnosis-wide indexes that starts after the units already claimed and
 * never goes beyond NumInferUnits. AddInferResult stores an infer's result and adds its index
 * count to the finished counter. When that counter reaches NumInferUnits, it flags the diagnosis
 * finished and builds the combined result. An infer must be registered with AddInfer before its
 * result is added, or AddInferResult throws.
 */
using AI.DiagSystem.Workers;
using AI.DiagSystem.Workers.WorkerResults;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;


namespace AI.DiagSystem
{
    public class DiagInfo
    {
        private string _diagId;
        private int _numInferUnits;
        /// <summary>
        /// Units already claimed by registered infers; it is also the first diagnosis index that
        /// the next AddInfer hands out.
        /// </summary>
        private volatile int _numExistedInferUnits;
        /// <summary>
        /// Sum of the index counts of the infers whose results have arrived; it is compared against
        /// _numInferUnits to detect completion.
        /// </summary>
        private volatile int _numFinishedInferUnits;
        private volatile bool _diagFinished;
        /// <summary>
        /// Stays null until the finished counter reaches _numInferUnits, then holds the merged
        /// result.
        /// </summary>
        private volatile IAIDiagResult _diagResults;
        /// <summary>
        /// Keyed by infer id, so each id can be registered only once per diagnosis.
        /// </summary>
        private ConcurrentDictionary<string, InferInfo> _infers = new ConcurrentDictionary<string, InferInfo>();

        private bool _isCropped;
        private bool _enableLesionSeg;
        private bool _enableDescription;

        private EnumScanParts _scanPart;
        private EnumInferWorkName _inferTaskName;
        public string DiagId
        {
            get { return _diagId; }
            protected set
            {
                if(string.IsNullOrEmpty(value))
                {
                    throw new ArgumentNullException("diagId", "Unexpected value for a DiagId.");
                }

                this._diagId = value;
            }
        }

        public int NumInferUnits
        {
            get { return _numInferUnits; }
            protected set
            {
                if(value <= 0)
                {
                    throw new ArgumentOutOfRangeException("NumInferUnits", "The expected numInferUnits is greater than 0,"
                            + "but got " + value.ToString() + ".");
                }

                _numInferUnits = value;
            }
        }

        public int NumExistedInferUnits => _numExistedInferUnits;
        public int NumFinishedInferUnits => _numFinishedInferUnits;

        public bool IsCropped => _isCropped;
        public bool EnableLesionSeg => _enableLesionSeg;
        public bool EnableDescription => _enableDescription;

        public EnumScanParts ScanPart => _scanPart;
        public EnumInferWorkName InferTaskName => _inferTaskName;

        public IAIDiagResult DiagResults => _diagResults;
        public bool DiagFinished => _diagFinished;

        public DiagInfo(string diagId, int numInferUnit, bool iscropped, bool enableLesionSeg, bool enableDescription
            , EnumScanParts scanPart, EnumInferWorkName inferTaskName)
        {
            this._diagId = diagId;
            this._numInferUnits = numInferUnit;

            this._numExistedInferUnits = 0;
            this._numFinishedInferUnits = 0;

            this._isCropped = iscropped;
            this._enableLesionSeg = enableLesionSeg;
            this._enableDescription = enableDescription;

            this._scanPart = scanPart;
            this._inferTaskName = inferTaskName;

            this._infers = new ConcurrentDictionary<string, InferInfo>();

            this._diagResults = null;
            this._diagFinished = false;
        }

        /// <summary>
        /// Synchronized, so concurrent AddInfer calls on one diagnosis check the range and take their
        /// indexes one after another and never overlap.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
        public void AddInfer(string inferId, int inferSize)
        {
            // Example: with 5 units and 2 already claimed, an infer of 2 gets indexes 2 and 3 and
            // the count becomes 4; a following infer of 2 fails here because 4 + 2 > 5.
            if(_numExistedInferUnits + inferSize > _numInferUnits)
            {
                throw new ArgumentOutOfRangeException("inferSize", "Adding too much infer units for DiagInfo:DiagId=" + this._diagId
                    + "NumInferUnits=" + _numInferUnits.ToString() + ",NumExistedInferUnits=" + _numExistedInferUnits.ToString()
                    + ",NumAddingInferUnits=" + inferSize.ToString() + ".");
            }

            List<int> indexs = new List<int>();
            for (int i = 0; i < inferSize; i++)
            {
                indexs.Add(i + _numExistedInferUnits);
            }

            // The InferInfo constructor throws ArgumentNullException for a null or empty inferId,
            // before anything is recorded.
            InferInfo inferInfo = new InferInfo(inferId, indexs);
            // Registration happens before the counter update, so a repeated id throws without
            // using up any index range.
            bool added=_infers.TryAdd(inferId, inferInfo);
            if (!added)
            {
                throw new Exception("Repeated InferId:" + inferId + "for DiagInfo:DiagId=" + this._diagId + ".");
            }

            System.Threading.Interlocked.Add(ref _numExistedInferUnits, inferSize);
        }

        public void AddInferResult(string inferId,IWorkerResult result)
        {
            InferInfo inferInfo;

            bool existed = _infers.TryGetValue(inferId, out inferInfo);
            if (!existed)
            {
                throw new Exception("Adding an infer result(inferId=" + inferId + ")into diag:" + this._diagId
                    + " while this inferId can't be found in the infer list of this diag.");
            }

            inferInfo.SetInferResult(result);
            // The counter grows by index count rather than by infer, so the diagnosis finishes
            // once the results cover all NumInferUnits positions, however the units were batched.
            System.Threading.Interlocked.Add(ref _numFinishedInferUnits, inferInfo.Indexs.Count);

            if(_numFinishedInferUnits>=_numInferUnits)
            {
                // The flag has to be set before collating, because InferResultsCollation throws
                // while it is false.
                _diagFinished = true;
                _diagResults = InferResultsCollation();
            }
        }

        private IAIDiagResult InferResultsCollation()
        {
            if(!_diagFinished)
            {
                throw new Exception("Collating infer results (DiagId=" + this._diagId
                    + ")while diagnosis is ongoing.");
            }

            Dictionary<int, AIDiagResultPerImg> imagesWorkersResults = new Dictionary<int, AIDiagResultPerImg>();
            Dictionary<int, Dictionary<string, int>> imgesInfosDict = new Dictionary<int, Dictionary<string, int>>();

            // Each InferResult is cast to WorkerResultBatchImages, so a result of any other type
            // throws InvalidCastException here.
            foreach (InferInfo inferInfo in _infers.Values)
            {
                WorkerResultBatchImages workerResults = (WorkerResultBatchImages)inferInfo.InferResult;
                foreach (int i in workerResults.WorkerResult.Keys)
                {
                    // The worker result is keyed by position within the batch, and Indexs maps
                    // that position to the diagnosis-wide one; for example, key 1 of an infer
                    // given indexes 3 and 4 lands at 4.
                    int index = inferInfo.Indexs[i];

                    AIDiagResultPerImg imageWorkerResults = workerResults.WorkerResult[i];
                    // Dictionary.Add throws on a repeated key; the indexes are unique because
                    // AddInfer hands out ranges that do not overlap.
                    imagesWorkersResults.Add(index, imageWorkerResults);

                    // Image info is filed under the same diagnosis index as the image's result,
                    // which keeps the two dictionaries aligned.
                    imgesInfosDict.Add(index, workerResults.ImagesInfos[i]);
                }
            }

            return new AIDiagResultBatchImages(_diagId, imagesWorkersResults, imgesInfosDict);
        }
    }
}
