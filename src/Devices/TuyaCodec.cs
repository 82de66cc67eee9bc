/*
 * Frames outgoing commands and splits an incoming byte stream into frames for a Tuya local
 * connection, in one of two formats chosen by version. encode sends each message to encode33
 * (big-endian header, AES-ECB payload under the local key, CRC-32 trailer) or encode35 (an AES-GCM
 * sealed body whose 14 header bytes are the associated data). For 3.5 the caller runs
 * sessionStart, sends its frame, then passes the device's reply to sessionAnswer; once that sets
 * sessionKey, encode35 and decode35 switch from the local key to it, and reset clears it again.
 * decode takes whole frames out of a shared receive buffer and leaves a partial one there for the
 * next call. decodeBroadcast is static and uses only the fixed broadcast key.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Tuya local-network protocol framing: the two frame generations ("3.3"
    /// CRC-framed with AES-ECB payloads, "3.5" AEAD-framed with AES-GCM) and,
    /// for 3.5, the session handshake that derives the frame key for the rest of
    /// the connection.
    /// </summary>
    public class TuyaCodec
    {
        public const string cV33 = "3.3";
        public const string cV35 = "3.5";

        /// <summary>
        /// Frame markers, written big-endian through be: a 3.3 frame starts with 0x000055AA and
        /// ends with 0x0000AA55, and a 3.5 frame uses 0x00006699 and 0x00009966.
        /// </summary>
        private const uint cPrefix55 = 0x000055AA;
        private const uint cSuffix = 0x0000AA55;
        private const uint cPrefix6699 = 0x00006699;
        private const uint cSuffix9966 = 0x00009966;

        /// <summary>
        /// crypt33 assigns these bytes to Aes.Key, which accepts only 16, 24 or 32 bytes, so a key
        /// of any other length makes 3.3 encryption throw.
        /// </summary>
        private readonly byte[] localKey;          // ASCII local key
        /// <summary>
        /// While this is null, encode35 and decode35 fall back to localKey.
        /// </summary>
        private byte[] sessionKey;                 // 3.5 session key, null until negotiated
        /// <summary>
        /// Nonce set by sessionStart; sessionAnswer returns null while it is null.
        /// </summary>
        private byte[] randomLocal;
        private string currentVersion;
        /// <summary>
        /// Built on the first crc32 call and shared by every instance.
        /// </summary>
        private static uint[] crcTable;
        /// <summary>
        /// A 16-byte MD5 digest of a fixed ASCII string, used only by decodeBroadcast.
        /// </summary>
        private static readonly byte[] cBroadcastKey = MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("yGAdlopoPVldABfn"));

        public TuyaCodec(string localKey, string version)
        {
            this.localKey = Encoding.ASCII.GetBytes(localKey ?? string.Empty);
            // Any value other than exactly "3.5", null included, selects 3.3 framing.
            setVersion(version == cV35 ? cV35 : cV33);
        }

        // commands sent without the 3.5 version header
        private static readonly HashSet<int> cSessionlessCommands = new HashSet<int> { TuyaFrame.cQuery, TuyaFrame.cQueryNew, 18, TuyaFrame.cHeartbeat, TuyaFrame.cSessionStart, TuyaFrame.cSessionReply, TuyaFrame.cSessionFinish, 64 };

        public string version
        {
            get { return currentVersion; }
        }

        private void setVersion(string value)
        {
            currentVersion = value;
        }

        /// <summary>
        /// 3.3 has no handshake, so it counts as ready at once; 3.5 is ready only after
        /// sessionAnswer has derived a key.
        /// </summary>
        public bool hasSession
        {
            get { return version != cV35 || sessionKey != null; }
        }

        /// <summary>
        /// Clearing randomLocal as well makes sessionAnswer return null until a new sessionStart.
        /// </summary>
        public void reset()
        {
            sessionKey = null;
            randomLocal = null;
        }

        // ------------------------------------------------------------- encoding

        /// <summary>Frame one message for the current session key.</summary>
        public byte[] encode(int command, uint seq, byte[] payload)
        {
            // A null payload becomes empty so that both encoders can read its Length.
            payload = payload ?? new byte[0];
            return version == cV35 ? encode35(command, seq, payload) : encode33(command, seq, payload);
        }

        public byte[] encode(int command, uint seq, string json)
        {
            return encode(command, seq, Encoding.UTF8.GetBytes(json ?? string.Empty));
        }

        private byte[] encode33(int command, uint seq, byte[] payload)
        {
            List<byte> body = new List<byte>();
            // Heartbeats and queries go without the header; every other command gets "3.3" plus 12
            // zero bytes, the 15 bytes that decode33 skips.
            if (command != TuyaFrame.cHeartbeat && command != TuyaFrame.cQuery && command != TuyaFrame.cQueryNew)
            {
                body.AddRange(Encoding.ASCII.GetBytes(cV33));
                body.AddRange(new byte[12]); // "3.3" header of encoded commands
            }
            // An empty payload is left out entirely; encrypting it would still emit one 16-byte
            // PKCS7 padding block.
            if (payload.Length != 0)
                body.AddRange(crypt33(payload, true));
            List<byte> frame = new List<byte>();
            frame.AddRange(TuyaCodec.be(cPrefix55));
            frame.AddRange(TuyaCodec.be(seq));
            frame.AddRange(TuyaCodec.be((uint)command));
            // The length counts the body plus the 8 bytes of CRC and suffix: a 15-byte header and
            // 32 bytes of ciphertext give 55.
            frame.AddRange(TuyaCodec.be((uint)(body.Count + 8)));
            frame.AddRange(body);
            // The CRC covers the prefix through the body and not the suffix.
            frame.AddRange(TuyaCodec.be(crc32(frame.ToArray(), 0, frame.Count)));
            frame.AddRange(TuyaCodec.be(cSuffix));
            return frame.ToArray();
        }

        private byte[] encode35(int command, uint seq, byte[] payload)
        {
            List<byte> body = new List<byte>();
            if (!cSessionlessCommands.Contains(command))
            {
                body.AddRange(Encoding.ASCII.GetBytes(cV35)); // "3.5" header
                body.AddRange(new byte[12]);
            }
            body.AddRange(payload);
            // Session start and finish always use the local key; other commands use the session
            // key once it exists.
            byte[] key = command == TuyaFrame.cSessionStart || command == TuyaFrame.cSessionFinish || sessionKey == null ? localKey : sessionKey;
            // A fresh random nonce for each frame travels in the clear right after the associated
            // data.
            byte[] nonce = new byte[12];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(nonce);
            // The 14 associated-data bytes are copied verbatim into the frame after the prefix,
            // which is where decode35 reads them back from (offsets 4 to 17).
            List<byte> aad = new List<byte>(new byte[] { 0, 0 });  // AAD is unencrypted: [0,0], seq, command, length
            aad.AddRange(TuyaCodec.be(seq));
            aad.AddRange(TuyaCodec.be((uint)command));
            // The length covers nonce, body and the 16-byte tag: a 20-byte body gives 48.
            aad.AddRange(TuyaCodec.be((uint)(12 + body.Count + 16))); // nonce + body + tag
            byte[] sealed_ = SOLNOTECAesGcm.encrypt(key, nonce, body.ToArray(), aad.ToArray());
            List<byte> frame = new List<byte>();
            // Layout: prefix (4), associated data (14), nonce (12), ciphertext and tag, suffix
            // (4).
            frame.AddRange(TuyaCodec.be(cPrefix6699));
            frame.AddRange(aad);
            frame.AddRange(nonce);
            frame.AddRange(sealed_);
            frame.AddRange(TuyaCodec.be(cSuffix9966));
            return frame.ToArray();
        }

        // ------------------------------------------------- session negotiation

        /// <summary>3.5 first message: a random 16-byte nonce under the local key.</summary>
        public byte[] sessionStart(uint seq)
        {
            // Clearing the key makes this frame, and any sent before the answer, go out under the
            // local key.
            sessionKey = null;
            randomLocal = new byte[16];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(randomLocal);
            return encode(TuyaFrame.cSessionStart, seq, randomLocal);
        }

        /// <summary>
        /// Answer the device's session-start: prove it knows the local key (by
        /// echoing the nonces under an HMAC) and derive the session key. Returns
        /// the frame to send, or null on an unparseable answer.
        /// </summary>
        public byte[] sessionAnswer(TuyaFrame reply, uint seq)
        {
            byte[] body = reply.payload;
            // The reply must hold the device nonce (16 bytes) followed by an HMAC-SHA256 (32
            // bytes) of our nonce under the local key.
            if (body == null || body.Length < 48 || randomLocal == null)
                return null;
            byte[] randomDevice = body.Take(16).ToArray();
            byte[] hmac = body.Skip(16).Take(32).ToArray();
            using (HMACSHA256 verifier = new HMACSHA256(localKey))
            {
                if (!SOLNOTECStreamCipher.cryptEqual(verifier.ComputeHash(randomLocal), hmac))
                    return null; // the device does not hold the key we have - nothing will negotiate
                // The answer is encoded before sessionKey is assigned, and the finish command is
                // forced onto the local key anyway.
                byte[] answer = encode(TuyaFrame.cSessionFinish, seq, verifier.ComputeHash(randomDevice));
                byte[] keyBlock = new byte[16];
                // Bytewise XOR of the two nonces: 0x0F and 0xF0 give 0xFF.
                for (int i = 0; i < 16; i++)
                    keyBlock[i] = (byte)(randomLocal[i] ^ randomDevice[i]);
                // the session key is the first 16 bytes of the XORed nonces sealed under the local key
                sessionKey = SOLNOTECAesGcm.encrypt(localKey, randomLocal.Take(12).ToArray(), keyBlock, null).Take(16).ToArray();
                return answer;
            }
        }

        // ------------------------------------------------------------- parsing

        /// <summary>
        /// Resync to the next frame prefix, decrypt what is authentic, and return
        /// the decoded frames.
        /// </summary>
        public List<TuyaFrame> decode(List<byte> rx)
        {
            List<TuyaFrame> frames = new List<TuyaFrame>();
            // 16 bytes is a full 3.3 header; the 3.5 branch needs 18 and checks again.
            while (rx.Count >= 16)
            {
                // A fresh snapshot is taken each pass because rx shrinks as frames are removed.
                byte[] b = rx.ToArray();
                uint prefix = TuyaCodec.read32(b, 0);
                if (prefix == cPrefix55)
                {
                    // The 3.3 length at offset 12 counts everything after the 16-byte header, CRC
                    // and suffix included, so length 55 takes 71 bytes. An implausible length
                    // discards the whole buffer.
                    int length = (int)TuyaCodec.read32(b, 12);
                    if (length < 8 || length > 65536)
                    {
                        rx.Clear(); // implausible length: unframeable
                        break;
                    }
                    // Incomplete frame: it stays in rx until more bytes arrive.
                    if (b.Length < 16 + length)
                        break;
                    // Removed before decoding, so a frame that fails to decode is still dropped.
                    rx.RemoveRange(0, 16 + length);
                    TuyaFrame frame = decode33(b, length);
                    if (frame != null)
                        frames.Add(frame);
                }
                else if (prefix == cPrefix6699)
                {
                    if (b.Length < 18)
                        break;
                    // The 3.5 length at offset 14 counts nonce, ciphertext and tag, so 28 is an
                    // empty body; the frame takes 18 + length + 4 bytes.
                    int length = (int)TuyaCodec.read32(b, 14);
                    if (length < 28 || length > 65536)
                    {
                        rx.Clear();
                        break;
                    }
                    if (b.Length < 18 + length + 4)
                        break;
                    rx.RemoveRange(0, 18 + length + 4);
                    TuyaFrame frame = decode35(b, length);
                    if (frame != null)
                        frames.Add(frame);
                }
                else
                {
                    // Skips to the next prefix; if none is found, the whole buffer is discarded.
                    int next = findNextPrefix(b);
                    if (next <= 0)
                    {
                        rx.Clear();
                        break;
                    }
                    rx.RemoveRange(0, next);
                }
            }
            return frames;
        }

        private TuyaFrame decode33(byte[] frame, int length)
        {
            // The sequence is at offset 4 and the command at offset 8.
            TuyaFrame result = new TuyaFrame { seq = TuyaCodec.read32(frame, 4), command = (int)TuyaCodec.read32(frame, 8) };
            int at = 16;
            // The last 8 bytes of the frame are CRC and suffix.
            int limit = 16 + length - 8; // the CRC+suffix at the end are not payload
            // A word whose top byte is zero is taken as a return code: 00 00 00 01 gives code 1,
            // while text such as "3.3…" (top byte 0x33) is left alone.
            if (limit - at >= 4 && (TuyaCodec.read32(frame, at) >> 8) == 0)
            {
                result.returnCode = (int)TuyaCodec.read32(frame, at);
                at += 4;
            }
            if (limit - at >= 15 && Encoding.ASCII.GetString(frame, at, 3) == cV33)
                at += 15; // embedded version header
            int sizeEncrypted = limit - at;
            if (sizeEncrypted <= 0)
                return result;
            byte[] encrypted = new byte[sizeEncrypted];
            Buffer.BlockCopy(frame, at, encrypted, 0, sizeEncrypted);
            try
            {
                // Only a multiple of 16 bytes is decrypted; anything else, or a failed decryption,
                // is returned as the raw bytes.
                result.payload = sizeEncrypted % 16 == 0 ? crypt33(encrypted, false) : encrypted;
            }
            catch
            {
                result.payload = encrypted; // undecryptable: hand back the raw bytes so the caller can tell
            }
            return result;
        }

        private TuyaFrame decode35(byte[] frame, int length)
        {
            // The sequence is at offset 6 and the command at offset 10, after the prefix and the
            // two zero bytes.
            TuyaFrame result = new TuyaFrame { seq = TuyaCodec.read32(frame, 6), command = (int)TuyaCodec.read32(frame, 10) };
            byte[] aad = new byte[14];
            Buffer.BlockCopy(frame, 4, aad, 0, 14);
            byte[] nonce = new byte[12];
            Buffer.BlockCopy(frame, 18, nonce, 0, 12);
            // Ciphertext and tag together: length minus the 12 nonce bytes, starting after the
            // nonce.
            byte[] sealed_ = new byte[length - 12];
            Buffer.BlockCopy(frame, 30, sealed_, 0, sealed_.Length);
            // The device sends its session reply before any session key exists, so that reply is
            // decrypted with the local key.
            byte[] key = result.command == TuyaFrame.cSessionReply || sessionKey == null ? localKey : sessionKey;
            // A null result means decryption or authentication failed.
            byte[] plain = SOLNOTECAesGcm.decrypt(key, nonce, sealed_, aad);
            if (plain == null)
                return null; // not ours / wrong key: nothing usable in the frame
            int at = 0;
            // A session reply gives up a return code only if at least 52 bytes (4 + 48) remain, so
            // a bare 48-byte reply whose nonce starts with a zero byte is not cut short.
            if (plain.Length >= 4 && (TuyaCodec.read32(plain, 0) >> 8) == 0 && (result.command != TuyaFrame.cSessionReply || plain.Length >= 52))
            {
                result.returnCode = (int)TuyaCodec.read32(plain, 0);
                at = 4;
            }
            if (plain.Length - at >= 15 && Encoding.ASCII.GetString(plain, at, 3) == cV35)
                at += 15; // embedded version header
            result.payload = plain.Skip(at).ToArray();
            return result;
        }

        /// <summary>
        /// Decode a discovery advertisement (the same prefixes as data
        /// frames) and return the UTF-8 JSON object inside - null if the bytes
        /// are not one.
        /// </summary>
        public static string decodeBroadcast(byte[] b)
        {
            try
            {
                // 28 bytes is the smallest 3.3 advertisement: a 20-byte lead and an 8-byte
                // trailer.
                if (b == null || b.Length < 28)
                    return null;
                uint prefix = TuyaCodec.read32(b, 0);
                if (prefix == cPrefix6699)
                {
                    int length = (int)TuyaCodec.read32(b, 14);
                    byte[] aad = b.Skip(4).Take(14).ToArray();
                    byte[] nonce = b.Skip(18).Take(12).ToArray();
                    byte[] sealed_ = b.Skip(30).Take(length - 12).ToArray();
                    byte[] plain = SOLNOTECAesGcm.decrypt(cBroadcastKey, nonce, sealed_, aad);
                    if (plain == null)
                        return null;
                    string text = Encoding.UTF8.GetString(plain);
                    // Anything before the first brace is dropped, leaving the JSON object.
                    int brace = text.IndexOf('{');
                    return brace < 0 ? null : text.Substring(brace);
                }
                if (prefix != cPrefix55)
                    return null;
                // Takes the bytes between a 20-byte lead and the 8-byte CRC and suffix.
                byte[] encrypted = b.Skip(20).Take(b.Length - 28).ToArray();
                string json;
                try
                {
                    using (Aes aes = Aes.Create())
                    {
                        aes.Mode = CipherMode.ECB;
                        aes.Padding = PaddingMode.PKCS7;
                        aes.Key = cBroadcastKey;
                        json = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(encrypted, 0, encrypted.Length));
                    }
                }
                catch
                {
                    json = Encoding.UTF8.GetString(encrypted); // legacy broadcasts are plaintext JSON
                }
                int start = json.IndexOf('{');
                return start < 0 ? null : json.Substring(start);
            }
            catch
            {
                // Any failure, such as a short or inconsistent frame, yields null.
                return null;
            }
        }

        // ------------------------------------------------------ primitives

        private byte[] crypt33(byte[] payload, bool encrypt)
        {
            // Decryption throws on bad padding or a bad key; decode33 catches that.
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = localKey;
                return (encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor()).TransformFinalBlock(payload, 0, payload.Length);
            }
        }

        private static int findNextPrefix(byte[] b)
        {
            // The search starts at 1 because the current offset has already failed to match.
            for (int i = 1; i + 4 <= b.Length; i++)
            {
                uint v = TuyaCodec.read32(b, i);
                if (v == cPrefix55 || v == cPrefix6699)
                    return i;
            }
            return -1;
        }

        /// <summary>Big-endian 32-bit read.</summary>
        public static uint read32(byte[] b, int at)
        {
            // Bytes 00 00 55 AA read as 0x000055AA.
            return (uint)b[at] << 24 | (uint)b[at + 1] << 16 | (uint)b[at + 2] << 8 | b[at + 3];
        }

        /// <summary>Big-endian 32-bit bytes.</summary>
        public static byte[] be(uint v)
        {
            return new byte[] { (byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v };
        }

        /// <summary>Standard (reflected, 0xEDB88320) CRC-32 of the given range.</summary>
        public static uint crc32(byte[] b, int offset, int length)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            // The register starts at all ones and the result is inverted, as in the standard
            // CRC-32.
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
                crc = crcTable[(crc ^ b[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }
    }
}
