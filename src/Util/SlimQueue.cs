/*
 * Thread-safe queue whose semaphore count tracks the number of queued items, letting callers wait
 * up to a timeout, blocking or async, for the next item.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Com.Lego.Flipper.Windows.Util
{
    internal class SlimQueue<T>
    {
        private readonly SemaphoreSlim _cnt = new SemaphoreSlim(0);
        private readonly ConcurrentQueue<T> _q = new ConcurrentQueue<T>();

        public void Enqueue(T msg)
        {
            _q.Enqueue(msg);
            // The item is queued before the count is raised, so a woken waiter finds it.
            _cnt.Release();
        }

        public T Dequeue(TimeSpan timeout)
        {
            // On timeout default(T) is returned, which callers cannot tell apart from a queued
            // default value such as null.
            if (!_cnt.Wait(timeout))
            {
                return default(T);
            }

            if (!_q.TryDequeue(out var res))
            {
                return default(T);
            }

            return res;
        }

        public async Task<T> DequeueAsync(TimeSpan timeout)
        {
            if (!await _cnt.WaitAsync(timeout))
            {
                return default(T);
            }

            if (!_q.TryDequeue(out var res))
            {
                return default(T);
            }

            return res;
        }
    }
}
