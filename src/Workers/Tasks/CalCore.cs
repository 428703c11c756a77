using System;
using System.Collections.Concurrent;
using System.IO;
using System.Threading;

namespace AI.DiagSystem.Workers.Tasks
{
    /// <summary>
    /// Runs one computation on a fresh background thread and waits up to a timeout, reporting
    /// finish, error or overrun through events.
    /// </summary>
    public class CalCore<T, TResult>
        where T : class
    {
        private readonly Func<T, TResult> _excuteMethod;
        private volatile int _currentIndex;
        private volatile Thread _currentRunThread;

        public event EventHandler<ErrorEventArgs> NotifyError;
        public event EventHandler<CalFinishEventArgs<TResult>> NotifyCalFinish;
        public event EventHandler<EventArgs> NotifyOverTime;
        private volatile ExecutingStatus _status = new ExecutingStatus();

        public CalCore(Func<T, TResult> executeMethod)
        {
            _excuteMethod = executeMethod;
        }

        public bool Runing
        {
            get { return _status.Executing; }
        }

        public int CurrentIndex
        {
            get { return _currentIndex; }
        }

        public void SetStatus()
        {
            _status.Set();
        }

        public void ResetStatus()
        {
            _status.Reset();
        }

        public void AbortThread()
        {
            if (_currentRunThread != null && _currentRunThread.IsAlive)
            {
                // Interrupt only breaks blocking waits or sleeps; a thread busy computing keeps
                // running.
                _currentRunThread.Interrupt();
            }
        }

        public void Run(int index, T input, int timeOutMilliseconds)
        {
            // Created per run. Disposed once signalled; after a timeout the thread may still set
            // it, so it is left to finalization then.
            ManualResetEvent wait = new ManualResetEvent(false);
            bool runOK = false;
            _currentIndex = index;
            _currentRunThread = new Thread(delegate ()
            {
                try
                {
                    TResult result = _excuteMethod(input);
                    runOK = true;
                    // Signalled before the finish event, so the waiting caller can return while
                    // handlers are still running.
                    wait.Set();

                    NotifyCalFinish?.Invoke(
                        this,
                        new CalFinishEventArgs<TResult>(index, result)
                    );
                }
                catch (ThreadAbortException)//强制停止正在运行的算法
                {
                }
                catch (Exception e)//抛出错误
                {
                    // A failed computation releases the waiting caller at once. After a result
                    // the handle was already set, and may be disposed.
                    if (!runOK)
                    {
                        wait.Set();
                    }
                    NotifyError?.Invoke(this, new ErrorEventArgs(e));
                }
            })
            { IsBackground = true };
            _currentRunThread.Start();
            // On timeout the thread keeps running and may still raise its finish or error event
            // after the overrun event.
            if (wait.WaitOne(timeOutMilliseconds))
            {
                wait.Dispose();
            }
            else
            {
                NotifyOverTime?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    public class CalFinishEventArgs<T> : EventArgs
    {
        private T _result;
        private int _index;

        public T Result
        {
            get { return _result; }
        }

        public int Index
        {
            get { return _index; }
        }

        public CalFinishEventArgs(int index, T result)
        {
            _result = result;
            _index = index;
        }
    }
}
