using System;
using System.Collections.Generic;
using System.Threading;

namespace BriveVex
{
    /// <summary>
    /// Barrier state lives in a static dictionary keyed by context, shared by every instance.
    /// Constructing an instance registers a context, and a context already present throws
    /// DuplicateWaitObjectException.
    /// </summary>
    internal class ThreadSynch
    {
        // Data Members
        private static readonly Dictionary<int, Watcher> WatcherDict =
          new Dictionary<int, Watcher>();

        private static readonly Object ClassLock = new Object();

        // Internal Class
        private class Watcher
        {
            internal int MaxThreads;
            internal int NumThreads;
            internal bool Released;
            internal AutoResetEvent PauseEvent;
        }


        /// <summary>
        /// A context can be registered again only after its last thread leaves Wait, or after
        /// ClearAll.
        /// </summary>
        public ThreadSynch( int numThreads, int context )
        {
            lock ( ClassLock )
            {
                if ( WatcherDict.ContainsKey( context ) )
                    throw new DuplicateWaitObjectException();

                var wat = new Watcher
                {
                    MaxThreads = numThreads,
                    NumThreads = 0,
                    PauseEvent = new AutoResetEvent( false )
                };

                WatcherDict.Add( context, wat );
            }
        }


        public static void ClearAll()
        {
            lock ( ClassLock )
            {
                WatcherDict.Clear();
            }
        }


        // Continue when all the threads reach the barrier.
        // Return true if the waiting is successful.

        public Boolean Wait( int context )
        {
            Watcher wat;
            bool rVal;

            lock ( ClassLock )
            {
                // Also thrown for a context already removed by a finished round.
                if ( !WatcherDict.ContainsKey( context ) )
                    throw new ArgumentOutOfRangeException();

                wat = WatcherDict[ context ];

                // The thread whose arrival makes the count equal MaxThreads returns true without
                // blocking, and releases the round.
                wat.NumThreads++;

                // threads = num: then this is the last thread
                rVal = wat.NumThreads == wat.MaxThreads;
                if ( rVal )
                    wat.Released = true;
            }

            if ( !rVal )
            {
                // Not the last thread, so block ...
                wat.PauseEvent.WaitOne();

                // ... and check that the round was released, not just this thread continued
                lock ( ClassLock )
                {
                    if ( wat.Released )
                    {
                        rVal = true;
                    }
                }
            }

            lock ( ClassLock )
            {
                wat.NumThreads--;

                // The last thread out closes the event and removes the context, so the id can be
                // reused.
                if ( wat.NumThreads == 0 )
                {
                    // clean up event & remove context
                    wat.PauseEvent.Close();
                    WatcherDict.Remove( context );
                }
                else
                {
                    // An AutoResetEvent wakes one waiter per Set, so each thread leaving sets it
                    // again for the next one.
                    wat.PauseEvent.Set();
                }
            }

            return rVal;
        }

        // Remove a thread from the barrier.
        // The order of this statement and the thread test in Wait() must match
        // so that the threads blocked in WaitOne() don't skip the value change.
        //
        public void DecrementWaitCount( int context )
        {
            lock ( ClassLock )
            {
                // Shutting down?
                if ( !WatcherDict.ContainsKey( context ) ) return;

                var wat = WatcherDict[ context ];

                // Lowering MaxThreads can make the threads already waiting a full set, so the
                // round is released and one of them is woken; each one leaving wakes the next.
                wat.MaxThreads--;

                if ( wat.NumThreads == wat.MaxThreads )
                {
                    wat.Released = true;
                    wat.PauseEvent.Set();
                }
            }
        }

        // Release a waiting thread
        public void Continue( int context )
        {
            // Wakes one blocked thread without counting it as arrived. An unknown context is
            // ignored.
            Watcher wat;

            lock ( ClassLock )
            {
                // Shutting down?
                if ( !WatcherDict.TryGetValue( context, out wat ) ) return;

                wat.PauseEvent.Set();
            }
        }
    }
}
