/*
 * Maintains one TCP connection, with optional TLS, to a host and port chosen by Link. Connecting
 * runs on the caller's thread or on a new one; open connects with timeouts and keeps the stream
 * only if the attempt is still current. read then delivers received bytes through onRx on that
 * thread. A generation counter, held under sync with client, stream and the reconnect timer, marks
 * the current connection. drop increments it, so attempts, readers, sends and timers holding an
 * older value do nothing. After a drop or a failed connect, scheduleReconnect arms a one-shot
 * timer while the client is linked and autoReconnect is set.
 */
using System;
using System.IO;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// A TCP client, optionally over TLS with a client certificate, that reads on its own thread
    /// and reconnects after a delay while it is linked. Disconnect unlinks it until Reconnect or
    /// Link; Dispose closes it without raising onDisconnected.
    /// </summary>
    public class SOLNOTECTcp : IDisposable
    {
        public bool useTls;
        public string tlsHost;
        public X509Certificate2 tlsCertificate;
        /// <summary>
        /// Without it, a failed or lost connection stays down until Reconnect or Link.
        /// </summary>
        public bool autoReconnect;
        /// <summary>Seconds before a reconnect.</summary>
        public int reconnectDelay = 30;
        /// <summary>Seconds a connect may take.</summary>
        public int connectTimeout = 10;
        public bool traceRx;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onConnected;
        public Action onDisconnected;
        public Action<byte[]> onRx;

        private readonly object sync = new object();
        /// <summary>
        /// Serializes writes so that two packets from different threads do not interleave on the
        /// stream.
        /// </summary>
        private readonly object sendLock = new object();
        private string host = string.Empty;
        private int port;
        private volatile bool linked;
        private volatile bool disposed;
        private TcpClient client;
        private Stream stream;
        /// <summary>
        /// Identifies the current connection; a thread, timer or send holding an older value is
        /// stale.
        /// </summary>
        private int generation;
        private SOLNOTECTimer reconnectTimer;

        public bool isLinked { get { return linked && !disposed; } }

        /// <summary>
        /// The stream is stored only after the TCP connect and any TLS handshake have both
        /// completed.
        /// </summary>
        public bool isConnected { get { return stream != null && !disposed; } }

        /// <summary>
        /// Starts connecting to host:port; with wait, returns only once connected or failed.
        /// </summary>
        public bool Link(string host, int port, bool wait)
        {
            onConsole?.Invoke("SOLNOTECTcp.Link " + host + ":" + port);
            if (disposed || string.IsNullOrEmpty(host))
                return false;
            this.host = host;
            this.port = port;
            linked = true;
            // With wait, the result reports the connect itself; without it, true only means a
            // connecting thread was started, and success arrives through onConnected.
            return connect(wait);
        }

        public void Reconnect()
        {
            onConsole?.Invoke("SOLNOTECTcp.Reconnect " + host + ":" + port);
            if (disposed || host.Length == 0)
                return;
            linked = true;
            // Closes any open connection first; that raises onDisconnected and increments the
            // generation the new attempt then uses.
            drop(generation, true);
            connect(false);
        }

        public void Disconnect()
        {
            onConsole?.Invoke("SOLNOTECTcp.Disconnect " + host + ":" + port);
            // Cleared before drop, so drop's scheduleReconnect does nothing and an attempt still
            // in open discards its result.
            linked = false;
            lock (sync)
            {
                reconnectTimer?.Dispose();
                reconnectTimer = null;
            }
            drop(generation, true);
        }

        public bool TxSend(byte[] data)
        {
            Stream s = stream;
            if (s == null || disposed || data == null)
                return false;
            // Captured before writing, so a failed write drops only the connection it was written
            // to and not a newer one.
            int gen = generation;
            try
            {
                lock (sendLock)
                {
                    s.Write(data, 0, data.Length);
                    s.Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECTcp.TxSend", e);
                drop(gen, true);
                return false;
            }
        }

        private bool connect(bool wait)
        {
            int gen;
            lock (sync)
            {
                reconnectTimer?.Dispose();
                reconnectTimer = null;
                gen = generation;
            }
            if (!wait)
            {
                new Thread(() => run(gen)) { IsBackground = true, Name = "TCP " + host }.Start();
                return true;
            }
            Stream s = open(gen);
            if (s == null)
                return false;
            new Thread(() => read(gen, s)) { IsBackground = true, Name = "TCP " + host }.Start();
            return true;
        }

        private void run(int gen)
        {
            Stream s = open(gen);
            if (s != null)
                read(gen, s);
        }

        /// <summary>Connects and raises onConnected; null when the connect failed or is stale.</summary>
        private Stream open(int gen)
        {
            TcpClient tcp = new TcpClient();
            try
            {
                // A timeout is thrown into the catch below, which schedules a reconnect. The TCP
                // connect and the TLS handshake each get connectTimeout seconds, so up to 20 s
                // with the default of 10.
                if (!tcp.ConnectAsync(host, port).Wait(TimeSpan.FromSeconds(connectTimeout)))
                    throw new TimeoutException("connect to " + host + ":" + port + " timed out");
                Stream s = tcp.GetStream();
                if (useTls)
                {
                    SslStream ssl = new SslStream(s, false);
                    SslClientAuthenticationOptions options = new SslClientAuthenticationOptions
                    {
                        TargetHost = string.IsNullOrEmpty(tlsHost) ? host : tlsHost
                    };
                    if (tlsCertificate != null)
                        options.ClientCertificates = new X509CertificateCollection { tlsCertificate };
                    if (!ssl.AuthenticateAsClientAsync(options).Wait(TimeSpan.FromSeconds(connectTimeout)))
                        throw new TimeoutException("TLS with " + host + " timed out");
                    s = ssl;
                }
                lock (sync)
                {
                    // Stale when a drop, Reconnect or Disconnect moved the generation during the
                    // connect, or the client was unlinked or disposed; the connection is then
                    // closed without any event.
                    if (gen != generation || disposed || !linked)
                    {
                        tcp.Dispose();
                        return null;
                    }
                    client = tcp;
                    stream = s;
                }
                onConsole?.Invoke("SOLNOTECTcp.connected " + host + ":" + port);
                // Raised on the connecting thread before the read loop starts.
                onConnected?.Invoke();
                return s;
            }
            catch (Exception e)
            {
                tcp.Dispose();
                // Wait wraps failures in an AggregateException, so the inner exception carries the
                // useful message.
                onConsole?.Invoke("SOLNOTECTcp.connect failed " + host + ":" + port + " " + (e.InnerException ?? e).Message);
                scheduleReconnect(gen);
                return null;
            }
        }

        private void read(int gen, Stream s)
        {
            byte[] buffer = new byte[8192];
            try
            {
                while (true)
                {
                    int n = s.Read(buffer, 0, buffer.Length);
                    // A read of zero bytes means the remote side closed the connection.
                    if (n <= 0)
                        break;
                    // Copied because the buffer is reused by the next Read.
                    byte[] data = new byte[n];
                    Buffer.BlockCopy(buffer, 0, data, 0, n);
                    if (traceRx)
                        onConsole?.Invoke("SOLNOTECTcp.rx " + host + " " + BitConverter.ToString(data));
                    onRx?.Invoke(data);
                }
            }
            catch (Exception e)
            {
                // Closing the stream from drop or Dispose makes Read throw, so only errors on the
                // current connection are reported.
                if (gen == generation && !disposed)
                    onConsole?.Invoke("SOLNOTECTcp.read " + host + " " + e.Message);
            }
            drop(gen, true);
        }

        /// <summary>Closes the connection of that generation, once.</summary>
        private void drop(int gen, bool raise)
        {
            TcpClient tcp;
            Stream s;
            lock (sync)
            {
                // Only the first caller holding the current generation proceeds. If the reader and
                // TxSend both fail on generation 3, the first moves it to 4 and the second
                // returns.
                if (gen != generation)
                    return;
                generation++;
                tcp = client;
                s = stream;
                client = null;
                stream = null;
            }
            // With nothing open there is no event, but the generation has still moved, so attempts
            // still connecting become stale.
            if (s == null)
                return;
            try { s.Dispose(); } catch { }
            tcp?.Dispose();
            onConsole?.Invoke("SOLNOTECTcp.disconnected " + host + ":" + port);
            if (raise && !disposed)
                onDisconnected?.Invoke();
            // Passes the new generation, so the timer belongs to the next attempt.
            scheduleReconnect(generation);
        }

        private void scheduleReconnect(int gen)
        {
            lock (sync)
            {
                if (!autoReconnect || !linked || disposed || gen != generation)
                    return;
                reconnectTimer?.Dispose();
                reconnectTimer = new SOLNOTECTimer(() =>
                {
                    // State may have changed during the delay; the stream test avoids a second
                    // connection when one has already opened.
                    if (linked && !disposed && stream == null)
                        connect(false);
                }, reconnectDelay, false, false);
            }
        }

        public void Dispose()
        {
            // Both flags are set before drop, so it raises no event and schedules no reconnect.
            disposed = true;
            linked = false;
            lock (sync)
            {
                reconnectTimer?.Dispose();
                reconnectTimer = null;
            }
            drop(generation, false);
        }
    }
}
