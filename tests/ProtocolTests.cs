/*
 * Tests the protocol and helper code beneath the device drivers, building every input by hand.
 * Tuya frames come either from TuyaCodec itself or from frame33, which assembles them with .NET
 * AES and the codec's own big-endian and CRC helpers, so decoding is checked against a second
 * construction. The 3.5 test likewise rebuilds the session key and opens frames directly with
 * AES-GCM. The remaining tests cover the base64 protobuf data-point format, Eufy model lookup and
 * parsing the control system version from a stubbed console answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Crestron.SimplSharp;
using SOLNOTEC.Devices;
using SOLNOTEC.License;
using SOLNOTEC.Support;
using Xunit;

public class ProtocolTests
{
    private const string cKey = "0123456789abcdef";

    /// <summary>
    /// AES in ECB mode with PKCS7 padding, the cipher under a 3.3 frame body; the 16-byte key makes
    /// it AES-128.
    /// </summary>
    private static byte[] ecb(byte[] key, byte[] plain)
    {
        using Aes aes = Aes.Create();
        aes.Key = key;
        return aes.EncryptEcb(plain, PaddingMode.PKCS7);
    }

    /// <summary>A 3.3 frame as a device sends it: return code, then the payload under the key.</summary>
    private static byte[] frame33(byte[] key, int command, string json)
    {
        List<byte> f = new List<byte>();
        byte[] body = ecb(key, Encoding.UTF8.GetBytes(json));
        f.AddRange(TuyaCodec.be(0x55AA)); f.AddRange(TuyaCodec.be(5)); f.AddRange(TuyaCodec.be((uint)command));
        // The length field counts everything after the 16-byte header: 4 bytes of return code, the
        // body, then 8 bytes of CRC and suffix, so a 16-byte body gives 28.
        f.AddRange(TuyaCodec.be((uint)(4 + body.Length + 8))); f.AddRange(TuyaCodec.be(0)); f.AddRange(body);
        // The CRC covers every byte written so far and sits just before the 4-byte suffix.
        f.AddRange(TuyaCodec.be(TuyaCodec.crc32(f.ToArray(), 0, f.Count))); f.AddRange(TuyaCodec.be(0xAA55));
        return f.ToArray();
    }

    [Fact]
    public void Frame33RoundTripsWithHeaderCrcAndReturnCode()
    {
        byte[] control = new TuyaCodec(cKey, "3.3").encode(TuyaFrame.cControl, 42, "{\"dps\":{\"1\":true}}");
        Assert.Equal(TuyaCodec.crc32(control, 0, control.Length - 8), TuyaCodec.read32(control, control.Length - 8));
        // A client control frame carries the version text directly after the 16-byte header.
        Assert.Equal("3.3", Encoding.ASCII.GetString(control, 16, 3));
        // a split frame waits for its rest; a frame behind garbage is found
        List<byte> rx = new List<byte>(new byte[] { 1, 2, 3 }.Concat(control.Take(20)));
        TuyaCodec peer = new TuyaCodec(cKey, "3.3");
        Assert.Empty(peer.decode(rx));
        rx.AddRange(control.Skip(20));
        TuyaFrame f = Assert.Single(peer.decode(rx));
        Assert.Equal((42u, 7, "{\"dps\":{\"1\":true}}"), (f.seq, f.command, f.text));
        // decode removes what it consumed from the list, the leading junk included.
        Assert.Empty(rx);

        // A device-style reply with command 8, return code 0 and no version header decodes as a
        // status frame carrying that return code.
        TuyaFrame reply = Assert.Single(peer.decode(new List<byte>(frame33(Encoding.ASCII.GetBytes(cKey), 8, "{\"dps\":{\"2\":5}}"))));
        Assert.Equal((0, TuyaFrame.cStatus, "{\"dps\":{\"2\":5}}"), (reply.returnCode, reply.command, reply.text));
    }

    [Fact]
    public void Session35NegotiatesTheKeyAndRefusesAWrongHmac()
    {
        byte[] key = Encoding.ASCII.GetBytes(cKey);
        TuyaCodec client = new TuyaCodec(cKey, "3.5"), device = new TuyaCodec(cKey, "3.5");
        Assert.False(client.hasSession);
        // The device codec decodes the session start, and its payload is the client nonce.
        byte[] clientNonce = Assert.Single(device.decode(new List<byte>(client.sessionStart(1)))).payload;
        byte[] deviceNonce = Enumerable.Range(100, 16).Select(i => (byte)i).ToArray();
        byte[] hmac = new HMACSHA256(key).ComputeHash(clientNonce);

        // a device that does not hold the key: no answer
        TuyaFrame wrong = Assert.Single(client.decode(new List<byte>(device.encode(TuyaFrame.cSessionReply, 1, deviceNonce.Concat(new byte[32]).ToArray()))));
        // A reply whose HMAC is 32 zero bytes instead of the HMAC of the client nonce gets no
        // answer.
        Assert.Null(client.sessionAnswer(wrong, 2));

        TuyaFrame reply = Assert.Single(client.decode(new List<byte>(device.encode(TuyaFrame.cSessionReply, 1, deviceNonce.Concat(hmac).ToArray()))));
        byte[] answer = client.sessionAnswer(reply, 2);
        // The answer's payload is HMAC-SHA256 of the device nonce under the local key.
        Assert.Equal(new HMACSHA256(key).ComputeHash(deviceNonce), Assert.Single(device.decode(new List<byte>(answer))).payload);
        Assert.True(client.hasSession);

        byte[] xor = clientNonce.Zip(deviceNonce, (a, b) => (byte)(a ^ b)).ToArray();
        // Session key: the two nonces XORed, encrypted with AES-GCM under the local key with the
        // first 12 bytes of the client nonce as IV and no associated data, keeping the first 16
        // bytes.
        byte[] sessionKey = SOLNOTECAesGcm.encrypt(key, clientNonce.Take(12).ToArray(), xor, null).Take(16).ToArray();
        // Reads a 3.5 frame by offset: bytes 4 to 17 are the authenticated header, 18 to 29 the
        // IV, and from 30 up to the last 4 bytes the ciphertext with its tag.
        Func<byte[], byte[]> open = f => SOLNOTECAesGcm.decrypt(sessionKey, f.Skip(18).Take(12).ToArray(), f.Skip(30).Take(f.Length - 34).ToArray(), f.Skip(4).Take(14).ToArray());
        byte[] data = client.encode(TuyaFrame.cControlNew, 3, "{\"data\":{\"dps\":{\"1\":1}}}");
        byte[] plain = open(data);
        Assert.Equal("3.5", Encoding.ASCII.GetString(plain, 0, 3));
        // The plaintext starts with a 15-byte version header, so the JSON begins at offset 15.
        Assert.Equal("{\"data\":{\"dps\":{\"1\":1}}}", Encoding.UTF8.GetString(plain, 15, plain.Length - 15));
        // control and status carry the version header too; a heartbeat does not
        Assert.Equal("3.5", Encoding.ASCII.GetString(open(client.encode(TuyaFrame.cControl, 4, "{}")), 0, 3));
        Assert.Equal("3.5", Encoding.ASCII.GetString(open(client.encode(TuyaFrame.cStatus, 5, "{}")), 0, 3));
        Assert.Equal("{}", Encoding.ASCII.GetString(open(client.encode(TuyaFrame.cHeartbeat, 6, "{}"))));
        // the device, still on the local key, cannot read it
        Assert.Empty(device.decode(new List<byte>(data)));
    }

    [Fact]
    public void Broadcast33GivesItsJson()
    {
        // The broadcast key is the MD5 of a fixed ASCII string; frame33 builds a command-19 frame
        // under it.
        byte[] broadcastKey = MD5.HashData(Encoding.ASCII.GetBytes("yGAdlopoPVldABfn"));
        Assert.Equal("{\"ip\":\"10.0.0.5\"}", TuyaCodec.decodeBroadcast(frame33(broadcastKey, 19, "{\"ip\":\"10.0.0.5\"}")));
        // Forty zero bytes are not a frame, so the result is null.
        Assert.Null(TuyaCodec.decodeBroadcast(new byte[40]));
    }

    [Fact]
    public void ProtoDpRoundTripsAndRefusesMalformed()
    {
        // Writes 300 to field 2, a nested message with text "x" in field 1 to field 3, and true to
        // field 4; decodeDp reads the base64 text that encodeDp returns.
        string dp = EufyProto.encodeDp(new ProtoWriter().number(2, 300).message(3, new ProtoWriter().text(1, "x")).flag(4, true));
        ProtoMessage m = EufyProto.decodeDp(dp);
        Assert.Equal((300, "x", true), (m.integer(2), m.message(3).text(1), m.flag(4)));
        // A lone byte with its high bit set is a varint that never ends.
        Assert.Null(EufyProto.decodeDp(Convert.ToBase64String(new byte[] { 0x80 })));
        // Field 1 (tag 0x0A) declares 5 bytes but only one follows.
        Assert.Null(EufyProto.decodeDp(Convert.ToBase64String(new byte[] { 3, 0x0A, 0x05, 1 })));
    }

    [Theory]
    [InlineData("T2118A-EU", "T2118A")]
    [InlineData(" T2118X ", "T2118")]
    [InlineData("T21", "T21")]
    public void ModelCodeKeepsTheSixthCharacterOnlyForAKnownModel(string raw, string code)
    {
        // "T2118A-EU" keeps its sixth character; " T2118X " is trimmed and loses the X; "T21" is
        // too short to cut.
        Assert.Equal(code, EufyModels.code(raw));
    }

    [Fact]
    public void ModelFindGivesKnownAndUnknownModels()
    {
        EufyModel x10 = EufyModels.find("T2351");
        Assert.Equal(("3.3", false, "AutoClean"), (x10.tuyaVersion, x10.isNovel, x10.autoWord));
        EufyModel unknown = EufyModels.find("T9999");
        Assert.True(unknown.isNovel);
        Assert.Equal("Eufy T9999", unknown.name);
        // An unknown model is made up from its code and is not added to the known list.
        Assert.DoesNotContain(unknown, EufyModels.all);
    }

    [Fact]
    public void HomeVersionReadsTheControlSystemAndRetriesAMiss()
    {
        CrestronConsole.versionResponse = "CP4 cntrl eng";
        // An answer with no readable version gives an empty string, and atLeast with true as its
        // third argument still passes.
        Assert.Equal(string.Empty, SOLNOTECHomeVersion.version());
        Assert.True(SOLNOTECHomeVersion.atLeast(1, 0, true));
        // without the parenthesis, major and minor come from the version itself
        CrestronConsole.versionResponse = "Version: 3.02.07";
        // After a miss, the next call reads the console again.
        Assert.Equal("3.02.07", SOLNOTECHomeVersion.version());
        // "3.02.07" reads as major 3 and minor 2, so 3.2 passes while 3.3 and 4.0 fail.
        Assert.True(SOLNOTECHomeVersion.atLeast(3, 2));
        Assert.False(SOLNOTECHomeVersion.atLeast(3, 3));
        Assert.False(SOLNOTECHomeVersion.atLeast(4, 0));
    }
}
