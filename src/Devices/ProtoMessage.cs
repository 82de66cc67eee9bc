using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A minimal protobuf message parser. Varint and length-delimited fields are
    /// kept by field number, fixed32/fixed64 fields are skipped, and nested
    /// messages inside bytes fields are parsed on demand.
    /// </summary>
    public class ProtoMessage
    {
        /// <param name="bytes">May be null (an empty message).</param>
        public ProtoMessage(byte[] bytes) : this(bytes, 0, bytes != null ? bytes.Length : 0)
        {
        }

        /// <summary>
        /// Each field number maps to its values in arrival order, so repeated fields keep every
        /// occurrence and accessors can pick the last one.
        /// </summary>
        private readonly Dictionary<int, List<object>> fields = new Dictionary<int, List<object>>();

        /// <summary>
        /// Parse the fields between <paramref name="offset"/> and
        /// <paramref name="offset"/> + <paramref name="length"/>.
        /// Throws <see cref="InvalidDataException"/> on a malformed field.
        /// </summary>
        public ProtoMessage(byte[] bytes, int offset, int length)
        {
            if (bytes == null)
                return;
            // The end is offset + length, not the array length, so a nested slice parses only its
            // own bytes.
            int at = offset, end = offset + length;
            while (at < end)
            {
                ulong tag = EufyProto.varint(bytes, ref at);
                // A protobuf tag packs the field number above the low 3 bits. For example, tag
                // 0x1A gives field 3 with wire type 2.
                int number = (int)(tag >> 3);
                int wireType = (int)(tag & 7);
                object value;
                switch (wireType)
                {
                    case 0: // varint
                        value = EufyProto.varint(bytes, ref at);
                        break;
                    // Fixed-width fields are skipped without being stored, so has() reports false
                    // and number() returns 0 for them.
                    case 1: // fixed64
                        at += 8;
                        continue;
                    case 5: // fixed32
                        at += 4;
                        continue;
                    case 2: // length-delimited
                        int size = (int)EufyProto.varint(bytes, ref at);
                        // The bound is the message end rather than the array end, so a nested
                        // field cannot read into its parent's later bytes. A varint above
                        // int.MaxValue casts to a negative size and is rejected here.
                        if (size < 0 || at + size > end)
                            throw new InvalidDataException("Protobuf length-delimited field overruns its message");
                        byte[] slice = new byte[size];
                        Buffer.BlockCopy(bytes, at, slice, 0, size);
                        at += size;
                        value = slice;
                        break;
                    default:
                        throw new InvalidDataException("Unsupported protobuf wire type " + wireType);
                }
                List<object> values;
                // The first occurrence of a field number creates its list, and later occurrences
                // append to it.
                if (!fields.TryGetValue(number, out values))
                    fields[number] = values = new List<object>();
                values.Add(value);
            }
        }

        public bool has(int field)
        {
            return fields.ContainsKey(field);
        }

        /// <summary>The <b>last</b> occurrence of a varint field - protobuf's last-wins default.</summary>
        public ulong number(int field)
        {
            List<object> values;
            // Only a varint value counts. A bytes value stored last under the same number yields
            // 0, not a cast failure.
            if (fields.TryGetValue(field, out values) && values[values.Count - 1] is ulong)
                return (ulong)values[values.Count - 1];
            return 0;
        }

        public int integer(int field)
        {
            // This truncates to 32 bits, so a negative int32 sent as a 10-byte varint comes back
            // as its original negative value.
            return (int)number(field);
        }

        public bool flag(int field)
        {
            return number(field) != 0;
        }

        public byte[] bytes(int field)
        {
            List<object> values;
            byte[] value;
            // A missing field and a last value that is a varint both give null.
            return fields.TryGetValue(field, out values) && (value = values[values.Count - 1] as byte[]) != null
                ? value : null;
        }

        public string text(int field)
        {
            byte[] value = bytes(field);
            // A missing field reads as an empty string, never null.
            return value != null ? Encoding.UTF8.GetString(value) : string.Empty;
        }

        /// <summary>
        /// The <b>last</b> occurrence of a nested-message field. Never throws: a field
        /// that is missing or not a valid nested message yields an empty message, so
        /// every accessor of the result reads its own fallback.
        /// </summary>
        public ProtoMessage message(int field)
        {
            try
            {
                // A missing field parses as an empty message, not null.
                return new ProtoMessage(bytes(field) ?? new byte[0]);
            }
            catch
            {
                return new ProtoMessage(new byte[0]);
            }
        }

        public List<ProtoMessage> messages(int field)
        {
            List<ProtoMessage> result = new List<ProtoMessage>();
            List<object> values;
            if (!fields.TryGetValue(field, out values))
                return result;
            // Values that are not bytes are skipped, so a varint under a message field number adds
            // nothing to the result.
            foreach (object value in values)
            {
                byte[] data = value as byte[];
                if (data != null)
                {
                    try { result.Add(new ProtoMessage(data)); } catch { } // structurally unlike a message: skip
                }
            }
            return result;
        }

        /// <summary>Every value of a repeated varint field; packed encoding included.</summary>
        public List<ulong> numbers(int field)
        {
            List<ulong> result = new List<ulong>();
            List<object> values;
            if (!fields.TryGetValue(field, out values))
                return result;
            foreach (object value in values)
            {
                if (value is ulong)
                    result.Add((ulong)value);
                else if (value is byte[])
                {
                    byte[] data = (byte[])value;
                    // A bytes value is read as packed varints until its end. For example, 03 8E 02
                    // gives 3 and 270.
                    for (int at = 0; at < data.Length; )
                        result.Add(EufyProto.varint(data, ref at));
                }
            }
            return result;
        }
    }
}
