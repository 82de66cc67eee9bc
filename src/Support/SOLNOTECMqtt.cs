/*
 * Encodes and decodes MQTT 3.1.1 packets over a transport linked through LinkTransport. The owner
 * calls transportOpened when the transport opens, then Connect to send CONNECT, then Login, which
 * blocks until handle sees the CONNACK on the receiving thread. transportReceived gathers bytes in
 * rx, splits off complete packets under its lock and handles them outside it. The ready flag is
 * set by the CONNACK and cleared by a new connection, a missed ping or Logout. Publish returns
 * false while ready is not set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// An MQTT 3.1.1 client over a transport it is handed: the transport sends the bytes, reports
    /// when it opens and passes on what it receives.
    /// </summary>
    public class SOLNOTECMqtt
    {
        public string clientId = string.Empty;
        public string username = string.Empty;
        /// <summary>Seconds between keep-alive pings.</summary>
        public int keepAlive = 60;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, string> onMessage;
        public Action<string> onRefused;
        public Action<string> onClosed;

        /// <summary>
        /// Packet types, carried in the upper four bits of the first header byte.
        /// </summary>
        private const int cConnect = 1, cConnAck = 2, cPublish = 3, cPubAck = 4, cSubscribe = 8, cSubAck = 9,
            cPingReq = 12, cPingResp = 13, cDisconnect = 14;
        /// <summary>The reasons of the CONNACK return codes 1 to 5.</summary>
        private static readonly string[] cRefusals = new string[]
        {
            "unacceptable protocol version", "identifier rejected", "server unavailable",
            SOLNOTEC.Devices.EufyText.cBadUserNameOrPassword, SOLNOTEC.Devices.EufyText.cNotAuthorized
        };

        private Func<byte[], bool> send;
        private Action opened;
        /// <summary>
        /// Holds the bytes of a packet not yet complete across transportReceived calls.
        /// </summary>
        private readonly List<byte> rx = new List<byte>();
        /// <summary>
        /// Set by handle on every CONNACK and reset by Connect, so a CONNACK from an earlier
        /// attempt does not release Login.
        /// </summary>
        private readonly AutoResetEvent connAck = new AutoResetEvent(false);
        private volatile int returnCode = -1;
        private volatile bool ready;
        private volatile bool pingPending;
        private int packetId;
        private SOLNOTECTimer keepAliveTimer;

        public bool isReady { get { return ready; } }

        public void LinkTransport(Func<byte[], bool> send, Action opened)
        {
            this.send = send;
            this.opened = opened;
        }

        public void transportOpened()
        {
            onConsole?.Invoke("SOLNOTECMqtt.transportOpened " + clientId);
            lock (rx)
            {
                // Bytes left over from the previous connection would corrupt the framing of the
                // new one.
                rx.Clear();
            }
            ready = false;
            opened?.Invoke();
        }

        /// <summary>Sends CONNECT.</summary>
        public bool Connect()
        {
            onConsole?.Invoke("SOLNOTECMqtt.Connect " + clientId);
            ready = false;
            returnCode = -1;
            connAck.Reset();
            MemoryStream body = new MemoryStream();
            writeText(body, "MQTT");
            body.WriteByte(4);
            // 0x02 requests a clean session; 0x80 announces a user name and is set only when one
            // is given, so it matches the writeText below.
            body.WriteByte((byte)(0x02 | (username.Length > 0 ? 0x80 : 0)));
            // Keep-alive as a big-endian 16-bit value: 60 gives 0x00 0x3C.
            body.WriteByte((byte)(keepAlive >> 8));
            body.WriteByte((byte)keepAlive);
            writeText(body, clientId);
            if (username.Length > 0)
                writeText(body, username);
            return transmit(cConnect << 4, body);
        }

        /// <summary>
        /// Waits for the CONNACK; true when the session is accepted, which raises onReady.
        /// </summary>
        public bool Login()
        {
            onConsole?.Invoke("SOLNOTECMqtt.Login " + clientId);
            // The event resets itself, so one CONNACK releases one Login.
            if (!connAck.WaitOne(TimeSpan.FromSeconds(10)))
            {
                onConsole?.Invoke("SOLNOTECMqtt.Login: no CONNACK");
                onClosed?.Invoke("no CONNACK");
                return false;
            }
            // A refusal has already been reported through onRefused and onClosed by handle.
            if (returnCode != 0)
                return false;
            onReady?.Invoke();
            return true;
        }

        public void StartKeepAlive()
        {
            StopKeepAlive();
            pingPending = false;
            // Repeats every keepAlive seconds, the first tick one full period after the start.
            keepAliveTimer = new SOLNOTECTimer(ping, keepAlive, true, false);
        }

        public void StopKeepAlive()
        {
            keepAliveTimer?.Dispose();
            keepAliveTimer = null;
        }

        private void ping()
        {
            // A PINGREQ still unanswered at the next tick ends the session: with keepAlive 60, a
            // ping at 60 s without a PINGRESP by 120 s raises onClosed. The transport itself is
            // left to the owner.
            if (pingPending)
            {
                onConsole?.Invoke("SOLNOTECMqtt: no answer to the keep-alive");
                StopKeepAlive();
                ready = false;
                onClosed?.Invoke("keep-alive timeout");
                return;
            }
            pingPending = true;
            transmit(cPingReq << 4, new MemoryStream());
        }

        public bool Subscribe(string topic, int qos)
        {
            onConsole?.Invoke("SOLNOTECMqtt.Subscribe " + topic);
            MemoryStream body = new MemoryStream();
            writeId(body);
            writeText(body, topic);
            body.WriteByte((byte)qos);
            // SUBSCRIBE requires the header flags 0010, giving 0x82; unlike Publish it does not
            // check ready.
            return transmit(cSubscribe << 4 | 0x02, body);
        }

        public bool Publish(string topic, string text, int qos, bool retain)
        {
            onConsole?.Invoke("SOLNOTECMqtt.Publish " + topic);
            if (!ready)
                return false;
            MemoryStream body = new MemoryStream();
            writeText(body, topic);
            // A packet identifier is written only for QoS 1 or 2.
            if (qos > 0)
                writeId(body);
            byte[] payload = Encoding.UTF8.GetBytes(text ?? string.Empty);
            body.Write(payload, 0, payload.Length);
            // For example, QoS 1 with retain gives 0x30 | 0x02 | 0x01 = 0x33.
            return transmit(cPublish << 4 | qos << 1 | (retain ? 1 : 0), body);
        }

        /// <summary>Sends DISCONNECT: the session ends.</summary>
        public void Logout()
        {
            onConsole?.Invoke("SOLNOTECMqtt.Logout " + clientId);
            if (ready)
                transmit(cDisconnect << 4, new MemoryStream());
            ready = false;
        }

        /// <summary>Takes the received bytes and handles every complete packet.</summary>
        public void transportReceived(byte[] data)
        {
            List<KeyValuePair<int, byte[]>> packets = new List<KeyValuePair<int, byte[]>>();
            lock (rx)
            {
                rx.AddRange(data);
                // A packet needs its header byte and at least one length byte.
                while (rx.Count >= 2)
                {
                    int length = 0, shift = 0, at = 1;
                    bool complete = false;
                    // The remaining length occupies up to four bytes after the header, seven bits
                    // each with the low group first: 0xC1 0x02 gives 65 + 2 × 128 = 321 body
                    // bytes, with the body starting at index 3.
                    while (at < rx.Count && at <= 4)
                    {
                        byte b = rx[at++];
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                        if ((b & 0x80) == 0)
                        {
                            complete = true;
                            break;
                        }
                    }
                    // If the length or the body is still partial, the bytes stay in rx for the
                    // next call.
                    if (!complete || rx.Count < at + length)
                        break;
                    packets.Add(new KeyValuePair<int, byte[]>(rx[0], rx.GetRange(at, length).ToArray()));
                    rx.RemoveRange(0, at + length);
                }
            }
            // Handled outside the lock, so callbacks and the PUBACK sent from handle do not hold
            // rx.
            foreach (KeyValuePair<int, byte[]> packet in packets)
            {
                try
                {
                    handle(packet.Key, packet.Value);
                }
                catch (Exception e)
                {
                    onException?.Invoke("SOLNOTECMqtt.receive", e);
                }
            }
        }

        private void handle(int header, byte[] body)
        {
            switch (header >> 4)
            {
                case cConnAck:
                    // The code is the second byte of the variable header; the first carries the
                    // session flags. A short body yields 255, which is reported as "refused 255".
                    int code = body.Length >= 2 ? body[1] : 255;
                    onConsole?.Invoke("SOLNOTECMqtt: CONNACK " + code);
                    ready = code == 0;
                    returnCode = code;
                    if (code != 0)
                    {
                        // Codes 1 to 5 select an entry of cRefusals: code 5 reads cRefusals[4].
                        string reason = code >= 1 && code <= cRefusals.Length ? cRefusals[code - 1] : "refused " + code;
                        onRefused?.Invoke(reason);
                        onClosed?.Invoke(reason);
                    }
                    connAck.Set();
                    break;
                case cPublish:
                    int qos = (header >> 1) & 3;
                    // Big-endian topic length, followed by the topic bytes.
                    int topicLength = body[0] << 8 | body[1];
                    string topic = Encoding.UTF8.GetString(body, 2, topicLength);
                    int at = 2 + topicLength;
                    // QoS 1 and 2 both carry a packet identifier after the topic. It is echoed in
                    // a PUBACK, and the payload starts after it.
                    if (qos > 0)
                    {
                        transmit(cPubAck << 4, new MemoryStream(new byte[] { body[at], body[at + 1] }));
                        at += 2;
                    }
                    onMessage?.Invoke(topic, Encoding.UTF8.GetString(body, at, body.Length - at));
                    break;
                // Clears the pending flag, so the next tick sends a new ping instead of closing.
                case cPingResp:
                    pingPending = false;
                    break;
                case cPubAck:
                case cSubAck:
                    break;
                default:
                    onConsole?.Invoke("SOLNOTECMqtt: packet " + (header >> 4) + " ignored");
                    break;
            }
        }

        private bool transmit(int header, MemoryStream body)
        {
            byte[] content = body.ToArray();
            MemoryStream packet = new MemoryStream();
            packet.WriteByte((byte)header);
            int length = content.Length;
            // Encodes the remaining length in the same way it is decoded in transportReceived: 321
            // becomes 0xC1 0x02.
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.WriteByte((byte)(length > 0 ? b | 0x80 : b));
            }
            while (length > 0);
            packet.Write(content, 0, content.Length);
            // False when no transport is linked or the transport could not send.
            return send != null && send(packet.ToArray());
        }

        private void writeId(MemoryStream body)
        {
            // The first identifier is 2; a counter of 65535 maps to 1. Interlocked keeps
            // concurrent Subscribe and Publish calls from sharing an identifier.
            int id = Interlocked.Increment(ref packetId) % 65535 + 1;
            body.WriteByte((byte)(id >> 8));
            body.WriteByte((byte)id);
        }

        private static void writeText(MemoryStream body, string text)
        {
            // Strings are prefixed with their UTF-8 byte length as two big-endian bytes.
            byte[] b = Encoding.UTF8.GetBytes(text ?? string.Empty);
            body.WriteByte((byte)(b.Length >> 8));
            body.WriteByte((byte)b.Length);
            body.Write(b, 0, b.Length);
        }
    }
}
