/*
 * Converts JSON tokens to plain text for reading fields.
 */
using System;

using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    public static partial class EufyText
    {
        /// <summary>
        /// Strings come back unquoted, other tokens as compact JSON, and null or missing tokens as
        /// empty.
        /// </summary>
        public static string str(JToken t) { return t != null && t.Type != JTokenType.Null ? (t.Type == JTokenType.String ? (string) t : t.ToString(Formatting.None)) : string.Empty; }
    }
}
