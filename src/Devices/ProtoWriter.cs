using System.IO;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Writes a protobuf message by appending field after field, so a message can be
    /// extended at run time.
    /// </summary>
    public class ProtoWriter
    {
        /// <summary>
        /// Fields accumulate in write order. toArray copies the stream, so the writer can keep
        /// growing after each call.
        /// </summary>
        private readonly MemoryStream stream = new MemoryStream();

        public ProtoWriter()
        {
        }

        public ProtoWriter number(int field, ulong value)
        {
            // Tag = field << 3 with wire type 0. For example, field 2 gives tag 0x10.
            EufyProto.writeVarint(stream, (ulong)(field << 3));   // wire type 0
            EufyProto.writeVarint(stream, value);
            return this;
        }

        public ProtoWriter flag(int field, bool value)
        {
            return number(field, value ? 1UL : 0UL);
        }

        public ProtoWriter bytes(int field, byte[] value)
        {
            // Field 3 with wire type 2 gives tag 0x1A. The length prefix is written before the
            // bytes.
            EufyProto.writeVarint(stream, (ulong)(field << 3 | 2));  // wire type 2
            EufyProto.writeVarint(stream, (ulong)value.Length);
            stream.Write(value, 0, value.Length);
            return this;
        }

        /// <summary>Append already-encoded protobuf fields verbatim, e.g. a union of message alternatives.</summary>
        public ProtoWriter raw(byte[] fields)
        {
            // No tag is added here, so the bytes must already be complete encoded fields.
            stream.Write(fields, 0, fields.Length);
            return this;
        }

        public ProtoWriter message(int field, ProtoWriter inner)
        {
            // The inner writer is snapshotted at this point. Later writes to it do not reach this
            // message.
            return bytes(field, inner.toArray());
        }

        public ProtoWriter text(int field, string value)
        {
            // A null string is written as an empty field, so the field is still present.
            return bytes(field, Encoding.UTF8.GetBytes(value ?? string.Empty));
        }

        public byte[] toArray()
        {
            return stream.ToArray();
        }
    }
}
