/*
 * Tracks whether one named file exists in a folder and reports each change through onChanged.
 * Start creates the folder and attaches a watcher filtered to that name. Its Created, Deleted,
 * Renamed and Error events all lead to check, and Start then calls check once itself. check
 * compares the file's presence with the stored flag and raises onChanged only on a difference.
 * Dispose sets disposed first, so events that arrive late change nothing.
 */
using System;
using System.IO;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A flag that is set while a file of the given name exists in the folder.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly string folder;
        private readonly string name;
        private readonly object sync = new object();
        private FileSystemWatcher watcher;
        /// <summary>
        /// The last reported state, false at first, so a file already present when Start runs
        /// raises onChanged(true).
        /// </summary>
        private bool set;
        private bool disposed;

        public SOLNOTECFileFlag(string folder, string name)
        {
            this.folder = folder;
            this.name = name;
        }

        public bool isSet
        {
            get
            {
                lock (sync)
                {
                    return set;
                }
            }
        }

        /// <summary>
        /// Creates the folder when missing, watches it, and raises onChanged at once when the file
        /// already exists.
        /// </summary>
        public void Start()
        {
            try
            {
                Directory.CreateDirectory(folder);
                FileSystemWatcher w = new FileSystemWatcher(folder, name);
                w.Created += (s, e) => check();
                w.Deleted += (s, e) => check();
                w.Renamed += (s, e) => check();
                w.Error += (s, e) =>
                {
                    onException?.Invoke("SOLNOTECFileFlag.watch " + name, e.GetException());
                    check();
                };
                // If Dispose ran before the watcher was stored, Dispose could not reach it, so it
                // is disposed here.
                lock (sync)
                {
                    if (disposed)
                    {
                        w.Dispose();
                        return;
                    }
                    watcher = w;
                }
                // Events are enabled only once the watcher is stored, so Dispose can always stop
                // them.
                w.EnableRaisingEvents = true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECFileFlag.Start " + name, e);
            }
            // Runs even when the watcher failed, so the current state is still read once.
            check();
        }

        private void check()
        {
            bool now;
            lock (sync)
            {
                // The file is tested inside the lock, so two concurrent checks cannot both report
                // the same change.
                now = File.Exists(Path.Combine(folder, name));
                if (disposed || now == set)
                {
                    return;
                }
                set = now;
            }
            // Raised outside the lock, so checks on other threads are not held while the handler
            // runs.
            onChanged?.Invoke(now);
        }

        public void Dispose()
        {
            lock (sync)
            {
                disposed = true;
            }
            watcher?.Dispose();
        }
    }
}
