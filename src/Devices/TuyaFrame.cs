/*
 * Holds one frame decoded by TuyaCodec, whose decoders fill in the sequence, command, return code
 * and payload. The command constants are the values TuyaCodec checks to choose a frame's header
 * and key, and text reads the payload as UTF-8.
 */
using System.Text;
using SOLNOTEC.Support;
using Crestron.SimplSharp;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// One decoded Tuya frame: sequence number, command, return code and payload.
    /// </summary>
    public class TuyaFrame
    {
        public const int cControl = 7;
        public const int cStatus = 8;
        public const int cHeartbeat = 9;
        public const int cQuery = 10;
        public const int cControlNew = 13;
        public const int cQueryNew = 16;
        public const int cSessionStart = 3;
        public const int cSessionReply = 4;
        public const int cSessionFinish = 5;

        private uint sequence;
        private int cmd;
        private int code;
        /// <summary>
        /// Starts empty, so a frame with nothing after its header reads as zero-length rather than
        /// null.
        /// </summary>
        private byte[] data = new byte[0];

        public TuyaFrame()
        {
        }

        public uint seq
        {
            get { return sequence; }
            set { sequence = value; }
        }

        public int command
        {
            get { return cmd; }
            set { cmd = value; }
        }

        public int returnCode
        {
            get { return code; }
            set { code = value; }
        }

        public byte[] payload
        {
            get { return data; }
            set { data = value; }
        }

        public string text
        {
            // A payload set to null reads as an empty string.
            get { return Encoding.UTF8.GetString(payload ?? new byte[0]); }
        }
    }
}
