/*
 * A timer on a thread of its own that calls onTimedout every period, one call at a time. Start
 * sets the period and restarts the count, Stop halts it, PollNow runs onTimedout at once on the
 * timer's thread. A callback that throws is reported and the timer goes on.
 */
using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// The shortest period, in seconds, that Start accepts.
        /// </summary>
        public int minimum = 1;
        /// <summary>
        /// Runs the callbacks below normal thread priority; read when the thread starts.
        /// </summary>
        public bool lowPriority = true;

        readonly object sync = new object();
        Thread thread;
        bool running;
        bool pollRequested;
        bool disposed;
        TimeSpan period;
        DateTime next;

        public void Start(int seconds)
        {
            onConsole?.Invoke("SOLNOTECPolling Start " + seconds);
            lock (sync)
            {
                period = TimeSpan.FromSeconds(Math.Max(seconds, minimum));
                next = DateTime.UtcNow + period;
                running = true;
                wake();
            }
        }

        public void Stop()
        {
            onConsole?.Invoke("SOLNOTECPolling Stop");
            lock (sync)
            {
                running = false;
                Monitor.PulseAll(sync);
            }
        }

        public void PollNow()
        {
            onConsole?.Invoke("SOLNOTECPolling PollNow");
            lock (sync)
            {
                pollRequested = true;
                wake();
            }
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
                running = false;
                Monitor.PulseAll(sync);
            }
        }

        /// <summary>
        /// Called under sync: starts the thread on first use and wakes it.
        /// </summary>
        void wake()
        {
            if (disposed) return;
            if (thread == null)
            {
                thread = new Thread(loop) { IsBackground = true, Priority = lowPriority ? ThreadPriority.BelowNormal : ThreadPriority.Normal };
                thread.Start();
            }
            Monitor.PulseAll(sync);
        }

        void loop()
        {
            while (true)
            {
                lock (sync)
                {
                    while (!disposed && !pollRequested && !(running && DateTime.UtcNow >= next))
                        Monitor.Wait(sync, running ? TimeSpan.FromMilliseconds(Math.Max(1, (next - DateTime.UtcNow).TotalMilliseconds)) : Timeout.InfiniteTimeSpan);
                    if (disposed) return;
                    pollRequested = false;
                    if (running && DateTime.UtcNow >= next) next = DateTime.UtcNow + period;
                }
                try { onTimedout?.Invoke(); }
                catch (Exception e) { onException?.Invoke("SOLNOTECPolling onTimedout", e); }
            }
        }
    }
}
