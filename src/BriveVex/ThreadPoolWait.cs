using System;
using System.Threading;

namespace BriveVex
{
    /// <summary>
    /// Queues work items on the thread pool and lets a caller wait until every queued item has
    /// finished. An item that throws still counts as finished. The instance can be reused once the
    /// queue is empty again.
    /// </summary>
    internal class ThreadPoolWait
    {
        private readonly ManualResetEvent _allDone = new ManualResetEvent(true);
        private readonly object _lock = new object();
        private int _pending;

        public void QueueUserWorkItem(WaitCallback callback)
        {
            lock (_lock)
            {
                if (_pending++ == 0)
                    _allDone.Reset();
            }

            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    callback(state);
                }
                finally
                {
                    lock (_lock)
                    {
                        if (--_pending == 0)
                            _allDone.Set();
                    }
                }
            });
        }

        /// <summary>
        /// Blocks until every queued item has finished; returns at once when none is queued.
        /// </summary>
        public bool WaitOne()
        {
            return _allDone.WaitOne();
        }

        public bool WaitOne(TimeSpan timeout, bool exitContext)
        {
            return _allDone.WaitOne(timeout, exitContext);
        }
    }
}
