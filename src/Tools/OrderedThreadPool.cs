/*
 * Runs work items on the .NET thread pool in strict queue order. Items wait in a shared queue
 * under a lock, and the _running flag makes sure at most one pool callback drains that queue at a
 * time, so no two items overlap.
 */
using System.Collections.Generic;
using System.Threading;

namespace WELRALIX_Tools
{
    /// <summary>
    /// Runs queued items on the thread pool one at a time, in the order they were queued.
    /// </summary>
    public class OrderedThreadPool
    {
        private readonly Queue<KeyValuePair<WaitCallback, object>> _items = new Queue<KeyValuePair<WaitCallback, object>>();
        private bool _running;

        public void QueueUserWorkItem(WaitCallback callback, object state)
        {
            lock (_items)
            {
                _items.Enqueue(new KeyValuePair<WaitCallback, object>(callback, state));
                // A drain loop is already running and will reach the new item, so no second loop
                // is started.
                if (_running)
                    return;
                _running = true;
            }
            ThreadPool.QueueUserWorkItem(o => RunQueued());
        }

        private void RunQueued()
        {
            while (true)
            {
                KeyValuePair<WaitCallback, object> item;
                lock (_items)
                {
                    // The count check and the clearing of _running happen in the same lock, so an
                    // item enqueued at the same moment is either dequeued here or starts a new
                    // drain loop.
                    if (_items.Count == 0)
                    {
                        _running = false;
                        return;
                    }
                    item = _items.Dequeue();
                }
                item.Key(item.Value);
            }
        }
    }
}
