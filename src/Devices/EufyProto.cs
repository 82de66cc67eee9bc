/*
 * Reads and writes base-128 varints and wraps dp values as base64 text holding a varint length
 * prefix followed by message bytes. decodeDp returns null on empty or malformed input. When the
 * prefix claims more bytes than the buffer holds, the whole buffer is handed to ProtoMessage
 * instead. encodeDp builds the same layout from a ProtoWriter.
 */
using System;
using System.IO;

namespace SOLNOTEC.Devices
{
    public static class EufyProto
    {
        /// <summary>
        /// Each byte adds its low 7 bits, with the lowest group first. For example, 0xAC 0x02 gives
        /// 0x2C + (2 &lt;&lt; 7) = 300. At most ten bytes are read; an eleventh continuation
        /// throws.
        /// </summary>
        public static ulong varint(byte[] b, ref int at)
        {
            ulong r = 0UL;
            int shift = 0;

            do
            {
                if (at >= b.Length) throw new InvalidDataException(EufyText.cVarintPastEnd);

                byte c = b[at++];

                r |= ((ulong) (c & 0x7F)) << shift;
                if ((c & 0x80) == 0) return r;

                shift += 7;
            }
            while (shift <= 63);

            throw new InvalidDataException(EufyText.cVarintTooLong);
        }

        public static void writeVarint(Stream s, ulong v)
        {
            while (v >= 0x80)
            {
                s.WriteByte((byte) ((v & 0x7F) | 0x80));
                v >>= 7;
            }

            s.WriteByte((byte) v);
        }

        public static ProtoMessage decodeDp(string base64)
        {
            try
            {
                if (string.IsNullOrEmpty(base64)) return null;

                byte[] b = Convert.FromBase64String(base64);
                int at = 0;
                // The cast can turn a large value negative, which the check below catches.
                int len = (int) varint(b, ref at);

                if (len < 0 || at + len > b.Length) return new ProtoMessage(b);

                return new ProtoMessage(b, at, len);
            }
            catch { return null; }
        }

        public static string encodeDp(ProtoWriter message)
        {
            byte[] tlv = message.toArray();

            MemoryStream ms = new MemoryStream();
            writeVarint(ms, (ulong) tlv.Length);
            ms.Write(tlv, 0, tlv.Length);

            return Convert.ToBase64String(ms.ToArray());
        }
    }
}
