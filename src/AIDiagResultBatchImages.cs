/*
 * Holds the outcome of one diagnosis run over several images: a run id, a map from int keys to
 * per-image results, and a second int-keyed map of string-to-int entries, all set once in the
 * constructor and exposed read-only.
 */
using System.Collections.Generic;

namespace AI.DiagSystem
{
    public class AIDiagResultBatchImages : IAIDiagResult<Dictionary<int, AIDiagResultPerImg>>, IAIDiagResult
    {
        private Dictionary<int, AIDiagResultPerImg> _diagResult;
        private string _diagId;
        private Dictionary<int, Dictionary<string, int>> _imagesInfos;

        public Dictionary<int, AIDiagResultPerImg> DiagResult
        {
            get { return _diagResult; }
        }

        public string DiagId
        {
            get { return _diagId; }
        }

        public Dictionary<int, Dictionary<string, int>> ImagesInfos
        {
            get { return _imagesInfos; }
        }

        /// <summary>
        /// Stores the three references as given, without copying them.
        /// </summary>
        public AIDiagResultBatchImages(string diagId, Dictionary<int, AIDiagResultPerImg> results,
            Dictionary<int, Dictionary<string, int>> imagesInfos)
        {
            _diagId = diagId;
            _diagResult = results;
            _imagesInfos = imagesInfos;
        }

    }
}
