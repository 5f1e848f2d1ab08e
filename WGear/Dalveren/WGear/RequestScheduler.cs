/*
 * Runs queued actions for each session id on that session's own STA thread. AddSession creates the
 * queue and starts a thread that polls it, and Enqueue appends actions, which run in the order
 * they were added. RemoveSession only drops the thread entry. That makes the polling loop end, and
 * the loop itself then removes the queue and discards any actions still in it. Dispose removes
 * every session this way and then drops the thread table.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;
using static Dalveren.WGear.StringTable;

namespace Dalveren.WGear
{
    class RequestScheduler : IDisposable
    {
        ConcurrentDictionary<string, ConcurrentQueue<Action>> mQueueList;
        ConcurrentDictionary<string, Thread> mThreadList;
        bool disposedValue;

        internal RequestScheduler ()
        {
            mThreadList = new ConcurrentDictionary<string, Thread> ();
            mQueueList = new ConcurrentDictionary<string, ConcurrentQueue<Action>> ();
        }

        internal void AddSession (string id)
        {
            // The queue is added before the thread starts, so DoDequeue's first lookup of
            // mQueueList[id] finds it.
            mQueueList.TryAdd (id, new ConcurrentQueue<Action> ());
            var thread = new Thread (() => DoDequeue (id));
            thread.SetApartmentState (ApartmentState.STA);
            mThreadList.TryAdd (id, thread);
            thread.Start ();
        }

        internal void RemoveSession (string id)
        {
            Thread thread = null;
            // The thread is not stopped here. DoDequeue sees the id gone on its next pass and
            // exits by itself.
            mThreadList.TryRemove (id, out thread);
        }

        internal void Enqueue (string id, Action action)
        {
            // Actions for an id with no queue, whether never added or already removed, are dropped
            // without notice.
            if (mQueueList.ContainsKey (id)) {
                mQueueList [id].Enqueue (action);
            }
        }

        void DoDequeue (string id)
        {
            // The null-conditional also ends the loop once Dispose has set mThreadList to null.
            while (mThreadList?.ContainsKey (id) == true) {
                try {
                    Action action;
                    if (mQueueList [id].TryDequeue (out action)) {
                        action.Invoke ();
                    } else {
                        // When the queue is empty the thread sleeps about a millisecond between
                        // polls.
                        Thread.Sleep (1);
                    }
                } catch (Exception ex) {
                    // An action's exception is logged and the loop keeps serving the session.
                    Console.Error.WriteLine (string.Format (E["ERR_QUEUEMONITOR"], id, ex.Message));
                    Console.Error.WriteLine (ex.StackTrace);
                }
            }

            ConcurrentQueue<Action> queue = null;
            if (mQueueList.TryRemove (id, out queue)) {
                // Empties the removed queue without invoking anything left in it.
                Action action;
                do {
                } while (queue.TryDequeue (out action));
            }
        }

        protected virtual void Dispose (bool disposing)
        {
            if (!disposedValue) {
                if (mThreadList != null) {
                    // Each RemoveSession call shrinks the table by one, so this ends once every
                    // session has been flagged to stop.
                    while (mThreadList.Count > 0) {
                        RemoveSession (mThreadList.Last ().Key);
                    }
                    mThreadList.Clear ();
                    mThreadList = null;
                }

                disposedValue = true;
            }
        }

        public void Dispose ()
        {
            Dispose (true);
        }
    }
}
