using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs a callback after the given seconds, and again every period when it repeats, until
    /// disposed.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action<object> callback;
        private Timer timer;
        private volatile bool disposed;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool immediate) :
            this(o => callback(), seconds, repeat, immediate)
        {
        }

        /// <param name="immediate">Runs the callback at once, then after each period.</param>
        public SOLNOTECTimer(Action<object> callback, double seconds, bool repeat, bool immediate)
        {
            this.callback = callback;
            TimeSpan period = TimeSpan.FromSeconds(seconds);
            timer = new Timer(fire, null, immediate ? TimeSpan.Zero : period, repeat ? period : Timeout.InfiniteTimeSpan);
        }

        private void fire(object state)
        {
            if (disposed)
                return;
            callback(state);
        }

        public void Dispose()
        {
            disposed = true;
            timer?.Dispose();
        }
    }
}
