/*
 * Event data carrying an inference size and a table of elapsed times keyed by name, both set once
 * in the constructor and exposed read-only.
 */
using System.Collections.Generic;

namespace AI.DiagSystem
{
    public class InferTimeEventArgs : System.EventArgs
    {       
        #region #### Properties ####
        private Dictionary<string, int> _timeElapsed;
        private int _inferSize;
        public Dictionary<string, int> TimeElapsed
        {
            get { return _timeElapsed; }
        }
        public int InferSize
        {
            get { return _inferSize; }
        }
        #endregion

        #region #### Constructors ####
        public InferTimeEventArgs(int inferSize,
                                  Dictionary<string, int> timeElapsed)
        {
            _inferSize = inferSize;
            // The dictionary is kept as passed, not copied, so later changes by the caller show
            // through TimeElapsed.
            _timeElapsed = timeElapsed;
        }
        #endregion
    }
}
