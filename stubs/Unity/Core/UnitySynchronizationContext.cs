// Stand-in for Unity's UnitySynchronizationContext (Unity does not run here): posts run on the loop thread at the next frame.
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace UnityEngine
{
    internal sealed class UnitySynchronizationContext : SynchronizationContext
    {
        private readonly ConcurrentQueue<(SendOrPostCallback, object)> m_Queue = new ConcurrentQueue<(SendOrPostCallback, object)>();
        private int m_ThreadId = Environment.CurrentManagedThreadId;

        internal bool IsLoopThread => Environment.CurrentManagedThreadId == m_ThreadId;

        internal void Install()
        {
            m_ThreadId = Environment.CurrentManagedThreadId;
            SetSynchronizationContext(this);
        }

        public override void Post(SendOrPostCallback d, object state) => m_Queue.Enqueue((d, state));

        public override void Send(SendOrPostCallback d, object state)
        {
            if (IsLoopThread)
            {
                d(state);
                return;
            }

            using (var done = new ManualResetEventSlim())
            {
                Post(s =>
                {
                    try
                    {
                        d(s);
                    }
                    finally
                    {
                        done.Set();
                    }
                }, state);
                done.Wait();
            }
        }

        /// <summary>
        /// Returns this same instance, so a copy is the original object. Unity's
        /// UnitySynchronizationContext instead returns a new context that shares the same queue and
        /// thread id.
        /// </summary>
        public override SynchronizationContext CreateCopy() => this;

        // Runs what was queued before this frame; work posted meanwhile waits for the next frame.
        internal void RunPending()
        {
            int count = m_Queue.Count;
            for (int i = 0; i < count && m_Queue.TryDequeue(out (SendOrPostCallback callback, object state) work); i++)
            {
                try
                {
                    work.callback(work.state);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
        }
    }
}
