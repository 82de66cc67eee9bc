/*
 * Binds a UDP socket to a port on all local addresses and starts a background thread. The thread
 * blocks in Receive and hands each datagram, with its sender, to onDataBytes. Dispose sets
 * disposed and closes the socket. That makes Receive throw, and the flag keeps this expected
 * exception from being reported. Any exception ends the receiving thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Receives the datagrams sent to a UDP port on any address.
    /// </summary>
    public class SOLNOTECUdpListener : IDisposable
    {
        public bool traceRx;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action<IPEndPoint, byte[]> onDataBytes;

        private readonly int port;
        private UdpClient udp;
        private volatile bool disposed;

        public SOLNOTECUdpListener(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Binds the port and starts receiving; a port that cannot be bound is reported, not thrown.
        /// </summary>
        public void Start()
        {
            onConsole?.Invoke("SOLNOTECUdpListener.Start " + port);
            try
            {
                UdpClient client = new UdpClient();
                // Address reuse must be set before Bind so the port can be shared with other
                // sockets.
                client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                client.Client.Bind(new IPEndPoint(IPAddress.Any, port));
                // Stored before the thread starts, because receive reads it.
                udp = client;
                new Thread(receive) { IsBackground = true, Name = "UDP " + port }.Start();
            }
            catch (Exception e)
            {
                onException?.Invoke("SOLNOTECUdpListener.Start " + port, e);
            }
        }

        private void receive()
        {
            while (!disposed)
            {
                try
                {
                    // Overwritten by Receive with the datagram's sender.
                    IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = udp.Receive(ref sender);
                    if (traceRx)
                        onConsole?.Invoke("SOLNOTECUdpListener.rx " + sender + " " + data.Length);
                    onDataBytes?.Invoke(sender, data);
                }
                catch (Exception e)
                {
                    if (!disposed)
                        onException?.Invoke("SOLNOTECUdpListener.receive " + port, e);
                    // The loop ends on any exception, and nothing restarts it.
                    return;
                }
            }
        }

        public void Dispose()
        {
            // Set before the socket closes, so the resulting Receive exception is not reported.
            disposed = true;
            udp?.Dispose();
        }
    }
}
