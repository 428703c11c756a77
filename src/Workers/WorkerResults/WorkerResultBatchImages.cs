/*
 * Carries the outcome of one batch request: a success flag, the diagnosis and inference ids, one
 * result per image index and integer info values keyed by name for each image. Only WorkerResult
 * and ImagesInfos are data members, so serialization carries them but not the ids or the flag.
 */
using System.Runtime.Serialization;
using System.Collections.Generic;
using AI.DiagSystem.Workers.TaskResults;
using AI.DiagSystem.Workers.WorkerInputs;

namespace AI.DiagSystem.Workers.WorkerResults
{
    [DataContract]
    [KnownType(typeof(WorkerResultBatchImages))]
    public class WorkerResultBatchImages : IWorkerResult<Dictionary<int, AIDiagResultPerImg>>
    {
        private string _diagId;
        private string _inferId;
        private Dictionary<int, AIDiagResultPerImg> _workerResult;
        private bool _succeed = false;
        private Dictionary<int, Dictionary<string, int>> _imagesInfos;

        public string DiagId
        {
            get { return _diagId; }
        }

        public string InferId
        {
            get { return _inferId; }
        }

        [DataMember]
        public Dictionary<int, AIDiagResultPerImg> WorkerResult
        {
            get { return _workerResult; }
            // The private setter still lets the data contract serializer fill the member when
            // reading.
            private set { _workerResult = value; }
        }

        // key 0: index of img
        [DataMember]
        public Dictionary<int, Dictionary<string, int>> ImagesInfos
        {
            get { return _imagesInfos; }
            private set { _imagesInfos = value; }
        }

        public bool Succeed
        {
            get { return _succeed; }
        }

        public void Dispose()
        {
            // Clear empties the same dictionary objects passed to the constructor, so any other
            // holder of them sees them empty as well.
            WorkerResult.Clear();
            ImagesInfos.Clear();
        }

        public WorkerResultBatchImages(bool succeed, string diagId, string inferId, Dictionary<int, AIDiagResultPerImg> results, Dictionary<int, Dictionary<string, int>> imagesInfos)
        {
            // The dictionaries are stored by reference, not copied.
            _succeed = succeed;
            _diagId = diagId;
            _inferId = inferId;
            _workerResult = results;
            _imagesInfos = imagesInfos;
        }
    }
}
