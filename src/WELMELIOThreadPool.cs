namespace WELMELIO.Threading
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public delegate object WorkItemCallback(object state);

    /// <summary>
    /// Runs queued work items on at most maxThreads worker threads; a worker that finds no work
    /// for idleTimeout milliseconds ends, down to minThreads.
    /// </summary>
    public class WELMELIOThreadPool
    {
        private readonly object sync = new object();
        private readonly Queue<KeyValuePair<WorkItemCallback, object>> workItems = new Queue<KeyValuePair<WorkItemCallback, object>>();
        private readonly int idleTimeout;
        private readonly int maxThreads;
        private readonly int minThreads;
        private int threads;
        private int idleThreads;
        private int pending;

        public WELMELIOThreadPool(int idleTimeout, int maxThreads, int minThreads)
        {
            this.idleTimeout = idleTimeout;
            this.maxThreads = maxThreads;
            this.minThreads = minThreads;
        }

        public void QueueWorkItem(WorkItemCallback callback, object state)
        {
            lock (sync)
            {
                workItems.Enqueue(new KeyValuePair<WorkItemCallback, object>(callback, state));
                pending++;
                // A new worker starts only when the idle ones can't take all the queued items.
                if (workItems.Count > idleThreads && threads < maxThreads)
                {
                    threads++;
                    Thread worker = new Thread(work);
                    worker.IsBackground = true;
                    worker.Start();
                }
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Returns once every queued item has finished.
        /// </summary>
        public void WaitForIdle()
        {
            lock (sync)
            {
                while (pending > 0)
                {
                    Monitor.Wait(sync);
                }
            }
        }

        private void work()
        {
            while (true)
            {
                KeyValuePair<WorkItemCallback, object> item;
                lock (sync)
                {
                    while (workItems.Count == 0)
                    {
                        idleThreads++;
                        bool signalled = Monitor.Wait(sync, idleTimeout);
                        idleThreads--;
                        if (!signalled && workItems.Count == 0 && threads > minThreads)
                        {
                            threads--;
                            return;
                        }
                    }
                    item = workItems.Dequeue();
                }

                try
                {
                    item.Key(item.Value);
                }
                catch (Exception)
                {
                    // A failing item must not end the worker; the callbacks log their own errors.
                }
                finally
                {
                    lock (sync)
                    {
                        pending--;
                        Monitor.PulseAll(sync);
                    }
                }
            }
        }
    }
}
