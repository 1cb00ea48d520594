using System;
using System.Collections.Generic;
using System.Threading;

namespace Ultimate.COMM.JY
{
    /// <summary>
    /// A wait for a condition. The waiter wakes on Set and also checks the condition at short
    /// intervals, so a missed Set, or one left over from an earlier run, does no harm.
    /// </summary>
    public class WaitEvent
    {
        private const int PollIntervalMs = 5;
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        public WaitEvent(Func<bool> condition)
        {
            ConditionHandler = condition;
        }

        public Func<bool> ConditionHandler { get; }

        /// <summary>
        /// True while a caller waits on this event.
        /// </summary>
        public bool IsEnabled { get; private set; }

        public void Set()
        {
            _signal.Set();
        }

        /// <summary>
        /// Returns true as soon as the condition holds, false when the timeout (ms, -1 for none)
        /// runs out first.
        /// </summary>
        public bool Wait(int timeoutMs)
        {
            IsEnabled = true;
            try
            {
                DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs < 0 ? 0 : timeoutMs);
                while (true)
                {
                    if (ConditionHandler())
                        return true;
                    int wait = PollIntervalMs;
                    if (timeoutMs >= 0)
                    {
                        double left = (deadline - DateTime.UtcNow).TotalMilliseconds;
                        if (left <= 0)
                            return false;
                        wait = (int)Math.Min(wait, Math.Ceiling(left));
                    }
                    _signal.WaitOne(wait);
                }
            }
            finally
            {
                IsEnabled = false;
            }
        }

        /// <summary>
        /// Returns true at once when the condition holds; otherwise queues itself, for the owner of
        /// the queue to Set or queue again, and waits.
        /// </summary>
        public bool EnqueueWait(Queue<WaitEvent> queue, int timeoutMs)
        {
            if (ConditionHandler())
                return true;
            IsEnabled = true;
            lock (queue)
                queue.Enqueue(this);
            return Wait(timeoutMs);
        }
    }
}
