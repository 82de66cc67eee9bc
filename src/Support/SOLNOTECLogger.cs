using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands logged lines to displayMessage in order on a thread of its own, so a slow display does
    /// not hold up the caller. Lines logged while stopped are dropped.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;

        private readonly object sync = new object();
        private BlockingCollection<string> queue;

        public void Start()
        {
            lock (sync)
            {
                if (queue != null)
                {
                    return;
                }
                queue = new BlockingCollection<string>();
                BlockingCollection<string> lines = queue;
                new Thread(() => run(lines)) { IsBackground = true, Name = "SOLNOTEC log" }.Start();
            }
        }

        /// <summary>
        /// The lines already logged are still shown.
        /// </summary>
        public void Stop()
        {
            lock (sync)
            {
                queue?.CompleteAdding();
                queue = null;
            }
        }

        public void Log(string message)
        {
            lock (sync)
            {
                queue?.Add(message);
            }
        }

        private void run(BlockingCollection<string> lines)
        {
            foreach (string line in lines.GetConsumingEnumerable())
            {
                try
                {
                    displayMessage?.Invoke(line);
                }
                catch (Exception)
                {
                    // a failing display loses its line, not the logger
                }
            }
        }
    }
}
