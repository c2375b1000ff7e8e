using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace LanviRel.Updater
{
    /// <summary>
    /// JSON reading/writing helpers over <see cref="JavaScriptSerializer"/>, which is
    /// available in every .NET Framework 4.x, including 4.8, which this project
    /// targets. Keeping the small typed accessors here lets the manifest
    /// and state parsers share one strict view of a document, so a wrong or missing
    /// field fails identically everywhere instead of being read one way and
    /// validated another.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// The largest manifest or state document accepted. A manifest is a few
        /// hundred bytes; nothing legitimate approaches this, so a download that
        /// did would be junk or an attack trying to exhaust memory.
        /// </summary>
        public const int MaxDocumentBytes = 262144;

        /// <summary>
        /// Parses text into a top-level JSON object or throws JsonException; every failure,
        /// including a serializer error, surfaces as that one exception type so callers need a
        /// single catch.
        /// </summary>
        public static Dictionary<string, object> ParseObject(string text)
        {
            if (text == null)
            {
                throw new JsonException("empty document");
            }

            // The limit is counted in UTF-8 bytes, not chars, so 100,000 characters of three-byte
            // text (300,000 bytes) is refused even though its length looks small.
            if (Encoding.UTF8.GetByteCount(text) > MaxDocumentBytes)
            {
                throw new JsonException("document exceeds " + MaxDocumentBytes + " bytes");
            }

            JavaScriptSerializer serializer = new JavaScriptSerializer();
            // MaxJsonLength counts characters, so the byte check above is the tighter of the two
            // limits for non-ASCII text.
            serializer.MaxJsonLength = MaxDocumentBytes;
            // Recursion is bounded well below the serializer default: a manifest
            // nests only a level or two, so anything much deeper is hostile.
            serializer.RecursionLimit = 32;
            object parsed;
            try
            {
                parsed = serializer.DeserializeObject(text);
            }
            catch (Exception exception)
            {
                throw new JsonException("malformed JSON: " + exception.Message);
            }

            // A valid document whose root is an array, string or number deserializes to something
            // other than a dictionary and is refused here.
            Dictionary<string, object> obj = parsed as Dictionary<string, object>;
            if (obj == null)
            {
                throw new JsonException("document root is not a JSON object");
            }

            return obj;
        }

        public static bool Has(Dictionary<string, object> obj, string key)
        {
            // A field present with a JSON null counts as absent, so optional accessors return
            // their fallback for both.
            return obj != null && obj.ContainsKey(key) && obj[key] != null;
        }

        public static string RequireString(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || value == null)
            {
                throw new JsonException("missing required field '" + key + "'");
            }

            string text = value as string;
            if (text == null)
            {
                throw new JsonException("field '" + key + "' must be a string");
            }

            return text;
        }

        public static string OptionalString(Dictionary<string, object> obj, string key, string fallback)
        {
            if (!Has(obj, key))
            {
                return fallback;
            }

            string text = obj[key] as string;
            if (text == null)
            {
                throw new JsonException("field '" + key + "' must be a string");
            }

            return text;
        }

        public static bool OptionalBool(Dictionary<string, object> obj, string key, bool fallback)
        {
            if (!Has(obj, key))
            {
                return fallback;
            }

            if (!(obj[key] is bool))
            {
                throw new JsonException("field '" + key + "' must be a boolean");
            }

            return (bool)obj[key];
        }

        public static long RequireInteger(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || value == null)
            {
                throw new JsonException("missing required field '" + key + "'");
            }

            // JavaScriptSerializer yields int for small numbers and long for larger ones, so both
            // must be accepted.
            if (value is int)
            {
                return (int)value;
            }

            if (value is long)
            {
                return (long)value;
            }

            // JavaScriptSerializer may read a number as decimal, so accept a
            // decimal that carries no fraction.
            if (value is decimal)
            {
                decimal number = (decimal)value;
                if (decimal.Truncate(number) != number)
                {
                    throw new JsonException("field '" + key + "' must be a whole number");
                }

                // A whole decimal outside the long range makes this cast throw OverflowException,
                // which is not a JsonException.
                return (long)number;
            }

            throw new JsonException("field '" + key + "' must be an integer");
        }

        public static long OptionalInteger(Dictionary<string, object> obj, string key, long fallback)
        {
            if (!Has(obj, key))
            {
                return fallback;
            }

            // Reuses the required path so an optional integer obeys the same whole-number rule
            // once present.
            return RequireInteger(obj, key);
        }

        public static Dictionary<string, object> RequireObject(Dictionary<string, object> obj, string key)
        {
            object value;
            if (obj == null || !obj.TryGetValue(key, out value) || value == null)
            {
                throw new JsonException("missing required field '" + key + "'");
            }

            Dictionary<string, object> nested = value as Dictionary<string, object>;
            if (nested == null)
            {
                throw new JsonException("field '" + key + "' must be an object");
            }

            return nested;
        }

        public static List<string> OptionalStringArray(Dictionary<string, object> obj, string key)
        {
            List<string> result = new List<string>();
            if (!Has(obj, key))
            {
                return result;
            }

            // The serializer may hand back either object[] or ArrayList, so both are tried before
            // refusing the field.
            IEnumerable items = obj[key] as object[];
            if (items == null)
            {
                items = obj[key] as ArrayList;
            }

            if (items == null)
            {
                throw new JsonException("field '" + key + "' must be an array");
            }

            foreach (object item in items)
            {
                string text = item as string;
                if (text == null)
                {
                    throw new JsonException("field '" + key + "' must contain only strings");
                }

                result.Add(text);
            }

            return result;
        }

        /// <summary>Quotes a string for JSON output, escaping the characters JSON requires.</summary>
        public static string Quote(string value)
        {
            // A null value throws here; callers must not pass null.
            StringBuilder builder = new StringBuilder(value.Length + 8);
            builder.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (c < 0x20 || c > 0x7e)
                        {
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            builder.Append(c);
                        }
                        break;
                }
            }

            builder.Append('"');
            return builder.ToString();
        }

        /// <summary>
        /// Formats an integer with the invariant culture. <c>value.ToString()</c>
        /// alone formats in the *current* culture, so a machine whose locale uses a
        /// group separator or a non-Arabic digit script writes a number that no
        /// strict JSON reader will read back.
        /// </summary>
        public static string Number(long value)
        {
            return value.ToString(CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Thrown when a document is not a well-formed object or misses a field.</summary>
    public sealed class JsonException : Exception
    {
        public JsonException(string message) : base(message) { }
    }
}
