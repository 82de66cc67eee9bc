using System;
using System.Collections.Concurrent;
using System.Threading;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// The events a device service raises to its platform, and one serial thread on which device
    /// updates run in order.
    /// </summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action onBegin;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public bool isLinked;
        public bool isOnline;

        private readonly BlockingCollection<Action> uiQueue = new BlockingCollection<Action>();
        private Thread uiThread;

        /// <summary>
        /// Queues the action for the update thread, which is started on first use.
        /// </summary>
        public void OnUIThread(Action action)
        {
            lock (uiQueue)
            {
                if (uiQueue.IsAddingCompleted)
                    return;
                if (uiThread == null)
                {
                    uiThread = new Thread(runUI) { IsBackground = true, Name = "SOLNOTEC UI" };
                    uiThread.Start();
                }
                uiQueue.Add(action);
            }
        }

        private void runUI()
        {
            foreach (Action action in uiQueue.GetConsumingEnumerable())
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    onException?.Invoke("OnUIThread", e);
                }
            }
        }

        public virtual void Dispose()
        {
            lock (uiQueue)
            {
                uiQueue.CompleteAdding();
            }
        }
    }
}
