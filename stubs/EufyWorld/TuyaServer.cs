// Stand-in of a local Eufy robot's network side: the device end of the Tuya LAN protocol on its
// own loopback address, port 6668, in the one version the robot speaks. 3.3: 55AA frames with
// CRC-32 and AES-128-ECB under the local key. 3.5: 6699 frames with AES-GCM under a session key
// negotiated per connection (commands 3, 4 and 5).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace EufyWorld
{
    public class TuyaServer : IStartable
    {
        private readonly World world;
        private readonly WorldRobot robot;
        private readonly byte[] localKey;
        private readonly bool is35;
        private readonly List<Client> clients = new List<Client>();
        private TcpListener listener;
        private volatile bool disposed;

        public TuyaServer(World world, WorldRobot robot)
        {
            this.world = world;
            this.robot = robot;
            localKey = Encoding.ASCII.GetBytes(robot.localKey);
            is35 = robot.version == "3.5";
        }

        public string address { get { return robot.ip + ":" + world.robotPort; } }

        /// <summary>The clients linked to the robot now.</summary>
        public int connections { get { lock (clients) return clients.Count; } }

        public void Start()
        {
            listener = new TcpListener(IPAddress.Parse(robot.ip), world.robotPort);
            listener.Start();
            robot.onReport += report;
            world.onConsole?.Invoke("Tuya robot " + robot.id + " listening on " + address + ", version " + robot.version);
            new Thread(accept) { IsBackground = true, Name = "Tuya " + robot.ip }.Start();
        }

        public void Dispose()
        {
            disposed = true;
            robot.onReport -= report;
            listener?.Stop();
            Client[] open;
            lock (clients)
            {
                open = clients.ToArray();
                clients.Clear();
            }
            foreach (Client client in open)
                client.tcp.Dispose();
        }

        private void accept()
        {
            try
            {
                while (!disposed)
                {
                    Client client = new Client { tcp = listener.AcceptTcpClient() };
                    lock (clients)
                        clients.Add(client);
                    new Thread(() => serve(client)) { IsBackground = true, Name = "Tuya " + robot.ip + " client" }.Start();
                }
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
        }

        private void serve(Client client)
        {
            List<byte> rx = new List<byte>();
            byte[] buffer = new byte[8192];
            try
            {
                NetworkStream stream = client.tcp.GetStream();
                int n;
                while ((n = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    rx.AddRange(buffer.Take(n));
                    byte[] frame;
                    while ((frame = next(rx)) != null)
                        receive(client, frame);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
            }
            lock (clients)
                clients.Remove(client);
            client.tcp.Dispose();
        }

        // Takes one whole frame of either version off the front of rx; null until one is complete.
        private static byte[] next(List<byte> rx)
        {
            while (rx.Count >= 18)
            {
                uint prefix = read32(rx, 0);
                long size = prefix == 0x55AA ? 16L + read32(rx, 12) : prefix == 0x6699 ? 22L + read32(rx, 14) : -1;
                if (size < 0 || size > 65536 + 22)
                {
                    rx.RemoveAt(0);
                    continue;
                }
                if (rx.Count < size)
                    return null;
                byte[] frame = rx.Take((int)size).ToArray();
                rx.RemoveRange(0, (int)size);
                return frame;
            }
            return null;
        }

        private void receive(Client client, byte[] frame)
        {
            bool frame35 = read32(frame, 0) == 0x6699;
            // a frame in the other version is ignored, as a robot of this version would
            if (frame35 != is35)
                return;
            uint seq = frame35 ? read32(frame, 6) : read32(frame, 4);
            int command = (int)(frame35 ? read32(frame, 10) : read32(frame, 8));
            byte[] payload = frame35 ? open35(client, command, frame) : open33(frame);
            if (payload == null)
                return;
            switch (command)
            {
                case 3:
                    if (payload.Length < 16)
                        return;
                    client.clientNonce = payload.Take(16).ToArray();
                    client.deviceNonce = RandomNumberGenerator.GetBytes(16);
                    client.sessionKey = null;
                    using (HMACSHA256 hmac = new HMACSHA256(localKey))
                        send(client, 4, seq, client.deviceNonce.Concat(hmac.ComputeHash(client.clientNonce)).ToArray(), true);
                    return;
                case 5:
                    finish(client, payload);
                    return;
                case 9:
                    send(client, 9, seq, new byte[0], true);
                    return;
                case 10:
                case 16:
                    JObject dps;
                    lock (robot.sync)
                        dps = (JObject)robot.dps.DeepClone();
                    send(client, command, seq, json(new JObject { { "dps", dps } }), true);
                    return;
                case 7:
                case 13:
                    send(client, command, seq, new byte[0], true);
                    JObject control;
                    try
                    {
                        control = JObject.Parse(Encoding.UTF8.GetString(payload));
                    }
                    catch (JsonException)
                    {
                        return;
                    }
                    if ((control["data"]?["dps"] ?? control["dps"]) is JObject changes)
                        robot.apply(changes);
                    return;
            }
        }

        // 3.5 command 5: the client proves it holds the local key; then both sides take the session key.
        private void finish(Client client, byte[] payload)
        {
            if (client.deviceNonce == null)
                return;
            using (HMACSHA256 hmac = new HMACSHA256(localKey))
            {
                if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(client.deviceNonce), payload.Take(32).ToArray()))
                {
                    world.onConsole?.Invoke("Tuya robot " + robot.id + ": session refused");
                    return;
                }
            }
            byte[] mixed = new byte[16];
            for (int i = 0; i < 16; i++)
                mixed[i] = (byte)(client.clientNonce[i] ^ client.deviceNonce[i]);
            byte[] sealed_ = new byte[16];
            using (AesGcm gcm = new AesGcm(localKey, 16))
                gcm.Encrypt(client.clientNonce.Take(12).ToArray(), mixed, sealed_, new byte[16]);
            client.sessionKey = sealed_;
        }

        private void report(WorldRobot from, JObject changed)
        {
            long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            JObject push = is35
                ? new JObject { { "protocol", 4 }, { "t", t }, { "data", new JObject { { "dps", changed } } } }
                : new JObject { { "devId", robot.id }, { "dps", changed }, { "t", t } };
            Client[] open;
            lock (clients)
                open = clients.ToArray();
            foreach (Client client in open)
            {
                lock (client)
                {
                    if (!is35 || client.sessionKey != null)
                        send(client, 8, ++client.seq, json(push), false);
                }
            }
        }

        private static byte[] json(JObject value)
        {
            return Encoding.UTF8.GetBytes(value.ToString(Formatting.None));
        }

        // ------------------------------------------------------------- 3.3

        private byte[] open33(byte[] frame)
        {
            int end = frame.Length - 8;
            if (read32(frame, end) != crc32(frame, end) || read32(frame, end + 4) != 0xAA55)
                return null;
            int at = 16;
            if (end - at >= 15 && Encoding.ASCII.GetString(frame, at, 3) == "3.3")
                at += 15;
            if (end == at)
                return new byte[0];
            try
            {
                using (Aes aes = ecb())
                    return aes.DecryptEcb(frame.AsSpan(at, end - at), PaddingMode.PKCS7);
            }
            catch (CryptographicException)
            {
                return null;
            }
        }

        private byte[] seal33(int command, uint seq, byte[] payload, bool reply)
        {
            List<byte> body = new List<byte>();
            if (reply)
                body.AddRange(new byte[4]);
            if (command != 9 && command != 10 && command != 16)
            {
                body.AddRange(Encoding.ASCII.GetBytes("3.3"));
                body.AddRange(new byte[12]);
            }
            if (payload.Length > 0)
            {
                using (Aes aes = ecb())
                    body.AddRange(aes.EncryptEcb(payload, PaddingMode.PKCS7));
            }
            List<byte> frame = new List<byte>();
            frame.AddRange(be(0x55AA));
            frame.AddRange(be(seq));
            frame.AddRange(be((uint)command));
            frame.AddRange(be((uint)body.Count + 8));
            frame.AddRange(body);
            frame.AddRange(be(crc32(frame.ToArray(), frame.Count)));
            frame.AddRange(be(0xAA55));
            return frame.ToArray();
        }

        private Aes ecb()
        {
            Aes aes = Aes.Create();
            aes.Key = localKey;
            return aes;
        }

        private static uint crc32(byte[] b, int length)
        {
            uint crc = 0xFFFFFFFF;
            for (int i = 0; i < length; i++)
            {
                crc ^= b[i];
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }

        // ------------------------------------------------------------- 3.5

        // The handshake commands 3 and 5 are sealed with the local key, everything else with the
        // session key once there is one.
        private byte[] key35(Client client, int command)
        {
            return command == 3 || command == 4 || command == 5 || client.sessionKey == null ? localKey : client.sessionKey;
        }

        private byte[] open35(Client client, int command, byte[] frame)
        {
            int length = (int)read32(frame, 14);
            if (length < 28 || read32(frame, 18 + length) != 0x9966)
                return null;
            byte[] plain = new byte[length - 28];
            try
            {
                using (AesGcm gcm = new AesGcm(key35(client, command), 16))
                    gcm.Decrypt(frame.AsSpan(18, 12), frame.AsSpan(30, plain.Length), frame.AsSpan(30 + plain.Length, 16), plain, frame.AsSpan(4, 14));
            }
            catch (CryptographicException)
            {
                return null;
            }
            if (plain.Length >= 15 && Encoding.ASCII.GetString(plain, 0, 3) == "3.5")
                return plain.Skip(15).ToArray();
            return plain;
        }

        private static readonly int[] cHeaderless = { 3, 4, 5, 7, 8, 9, 10, 16, 18, 64 };

        private byte[] seal35(Client client, int command, uint seq, byte[] payload, bool reply)
        {
            List<byte> body = new List<byte>();
            if (reply)
                body.AddRange(new byte[4]);
            if (!cHeaderless.Contains(command))
            {
                body.AddRange(Encoding.ASCII.GetBytes("3.5"));
                body.AddRange(new byte[12]);
            }
            body.AddRange(payload);
            List<byte> aad = new List<byte> { 0, 0 };
            aad.AddRange(be(seq));
            aad.AddRange(be((uint)command));
            aad.AddRange(be((uint)(12 + body.Count + 16)));
            byte[] nonce = RandomNumberGenerator.GetBytes(12);
            byte[] cipher = new byte[body.Count];
            byte[] tag = new byte[16];
            using (AesGcm gcm = new AesGcm(key35(client, command), 16))
                gcm.Encrypt(nonce, body.ToArray(), cipher, tag, aad.ToArray());
            List<byte> frame = new List<byte>();
            frame.AddRange(be(0x6699));
            frame.AddRange(aad);
            frame.AddRange(nonce);
            frame.AddRange(cipher);
            frame.AddRange(tag);
            frame.AddRange(be(0x9966));
            return frame.ToArray();
        }

        // ------------------------------------------------------------- common

        private void send(Client client, int command, uint seq, byte[] payload, bool reply)
        {
            try
            {
                lock (client)
                {
                    byte[] frame = is35 ? seal35(client, command, seq, payload, reply) : seal33(command, seq, payload, reply);
                    client.tcp.GetStream().Write(frame, 0, frame.Length);
                }
            }
            catch (Exception e) when (e is IOException || e is SocketException || e is ObjectDisposedException || e is InvalidOperationException)
            {
                client.tcp.Dispose();
            }
        }

        private static uint read32(IList<byte> b, int at)
        {
            return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
        }

        private static byte[] be(uint v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        private class Client
        {
            public TcpClient tcp;
            public uint seq;
            public byte[] clientNonce;
            public byte[] deviceNonce;
            public byte[] sessionKey;
        }
    }
}
