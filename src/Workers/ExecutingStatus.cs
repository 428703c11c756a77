/*
 * Tracks whether a task is running and lets threads block until it stops. Reset marks it running
 * and closes the gate; Set clears the flag and then releases every waiter. Wait returns at once
 * when nothing is running.
 */
using System.Threading;

namespace AI.DiagSystem.Workers
{
    public class ExecutingStatus
    {
		private volatile bool _executing;
        public bool Executing => this._executing;
        private readonly ManualResetEvent _executingEvent = new ManualResetEvent(true);

        public ExecutingStatus()
        {
            this._executingEvent.Set();
            _executing = false;
        }

        public void Reset()
        {
            this._executingEvent.Reset();
            _executing = true;
        }

        public void Set()
        {
            _executing = false;
            this._executingEvent.Set();

        }

        public void Wait()
        {
            this._executingEvent.WaitOne();
        }
    }
}
