using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace HexTuner.Updater
{
    /// <summary>
    /// One JSON object whose members are strings, numbers, true, false or null. Nesting,
    /// duplicate names and trailing text are refused. Every violation throws FormatException,
    /// which the callers wrap in their own UpdaterException.
    /// </summary>
    internal sealed class FlatJsonObject
    {
        /// <summary>
        /// Numbers keep their JSON spelling, so a number is never confused with a string.
        /// </summary>
        private sealed class JsonNumber
        {
            /// <summary>
            /// The raw spelling, such as "-1.5e+3", is kept and only parsed when RequireInteger
            /// asks for it.
            /// </summary>
            internal string Text;
        }

        /// <summary>
        /// Ordinal names, so "Version" and "version" are two different members, and the duplicate
        /// check below is exact.
        /// </summary>
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly string json;
        private int index;

        private FlatJsonObject(string text)
        {
            json = text;
        }

        /// <summary>
        /// The limit counts UTF-16 characters, not bytes. A null document is refused the same way
        /// as an oversized one.
        /// </summary>
        public static FlatJsonObject Parse(string json, int maximumCharacters)
        {
            if (json == null || json.Length > maximumCharacters)
            {
                throw new FormatException("The JSON document is missing or oversized.");
            }
            FlatJsonObject result = new FlatJsonObject(json);
            result.ParseObject();
            return result;
        }

        private void ParseObject()
        {
            SkipWhitespace();
            Expect('{');
            SkipWhitespace();
            // "{}" is accepted and leaves no members.
            if (Peek() == '}')
            {
                index++;
            }
            else
            {
                while (true)
                {
                    SkipWhitespace();
                    // ReadString demands a quote, so unquoted names are refused, and so is a
                    // trailing comma, because "}" then arrives where a name must start.
                    string name = ReadString();
                    SkipWhitespace();
                    Expect(':');
                    SkipWhitespace();
                    object value = ReadValue();
                    // The whole member is parsed before the check. A member whose value is null
                    // still occupies its name.
                    if (values.ContainsKey(name))
                    {
                        throw new FormatException("The JSON object has a duplicate member.");
                    }
                    values.Add(name, value);
                    SkipWhitespace();
                    char next = Next();
                    if (next == '}')
                    {
                        break;
                    }
                    if (next != ',')
                    {
                        throw new FormatException("The JSON object is malformed.");
                    }
                }
            }
            SkipWhitespace();
            // Trailing whitespace is allowed; any other text after "}" is refused.
            if (index != json.Length)
            {
                throw new FormatException("Text follows the JSON object.");
            }
        }

        private object ReadValue()
        {
            // At the end of input Peek gives '\0', which matches nothing below and ends in the
            // final throw.
            char c = Peek();
            if (c == '"')
            {
                return ReadString();
            }
            if (c == '-' || (c >= '0' && c <= '9'))
            {
                return ReadNumber();
            }
            // Only a prefix is compared. "truex" reads as true, and the "x" then fails the
            // separator check in ParseObject.
            if (ReadLiteral("true"))
            {
                return true;
            }
            if (ReadLiteral("false"))
            {
                return false;
            }
            if (ReadLiteral("null"))
            {
                return null;
            }
            throw new FormatException("Only flat string, number, boolean and null members are accepted.");
        }

        private bool ReadLiteral(string literal)
        {
            if (String.CompareOrdinal(json, index, literal, 0, literal.Length) != 0)
            {
                return false;
            }
            index += literal.Length;
            return true;
        }

        private JsonNumber ReadNumber()
        {
            // -?(0|[1-9][0-9]*)(.[0-9]+)?([eE][+-]?[0-9]+)?
            int start = index;
            if (Peek() == '-') index++;
            // A leading zero ends the integer part, so "01" reads "0" and the "1" is refused as a
            // stray character. A lone "-" fails because no digit follows it.
            if (Peek() == '0') index++;
            else if (!ReadDigits()) throw new FormatException("A JSON number is malformed.");
            if (Peek() == '.')
            {
                index++;
                if (!ReadDigits()) throw new FormatException("A JSON number is malformed.");
            }
            if (Peek() == 'e' || Peek() == 'E')
            {
                index++;
                if (Peek() == '+' || Peek() == '-') index++;
                if (!ReadDigits()) throw new FormatException("A JSON number is malformed.");
            }
            return new JsonNumber { Text = json.Substring(start, index - start) };
        }

        private bool ReadDigits()
        {
            int start = index;
            while (Peek() >= '0' && Peek() <= '9')
            {
                index++;
            }
            return index > start;
        }

        private string ReadString()
        {
            Expect('"');
            StringBuilder text = new StringBuilder();
            while (true)
            {
                char c = Next();
                if (c == '"')
                {
                    return text.ToString();
                }
                // Raw characters below U+0020 must arrive escaped.
                if (c < ' ')
                {
                    throw new FormatException("A JSON string contains an unescaped control character.");
                }
                if (c != '\\')
                {
                    text.Append(c);
                    continue;
                }
                char escape = Next();
                switch (escape)
                {
                    case '"': text.Append('"'); break;
                    case '\\': text.Append('\\'); break;
                    case '/': text.Append('/'); break;
                    case 'b': text.Append('\b'); break;
                    case 'f': text.Append('\f'); break;
                    case 'n': text.Append('\n'); break;
                    case 'r': text.Append('\r'); break;
                    case 't': text.Append('\t'); break;
                    case 'u':
                        int code;
                        // Exactly four hex digits; AllowHexSpecifier accepts no sign or
                        // whitespace. Each escape adds one UTF-16 unit, so two escapes rebuild a
                        // surrogate pair.
                        if (index + 4 > json.Length || !Int32.TryParse(json.Substring(index, 4), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out code))
                        {
                            throw new FormatException("A JSON unicode escape is malformed.");
                        }
                        text.Append((char)code);
                        index += 4;
                        break;
                    default:
                        throw new FormatException("A JSON string escape is invalid.");
                }
            }
        }

        private void SkipWhitespace()
        {
            // Only the four JSON whitespace characters are skipped.
            while (index < json.Length && (json[index] == ' ' || json[index] == '\t' || json[index] == '\r' || json[index] == '\n'))
            {
                index++;
            }
        }

        private char Peek()
        {
            return index < json.Length ? json[index] : '\0';
        }

        private char Next()
        {
            if (index >= json.Length)
            {
                throw new FormatException("The JSON document ends early.");
            }
            return json[index++];
        }

        private void Expect(char expected)
        {
            if (Next() != expected)
            {
                throw new FormatException("The JSON document is malformed.");
            }
        }

        /// <summary>
        /// A member outside the list is refused; a listed member may still be absent.
        /// </summary>
        public void RequireOnly(params string[] names)
        {
            HashSet<string> allowed = new HashSet<string>(names, StringComparer.Ordinal);
            foreach (string name in values.Keys)
            {
                if (!allowed.Contains(name))
                {
                    throw new FormatException("The JSON object has an unexpected member: " + name);
                }
            }
        }

        public bool Contains(string name)
        {
            return values.ContainsKey(name);
        }

        /// <summary>
        /// An absent member, a null, a number, a boolean and "" all throw.
        /// </summary>
        public string RequireString(string name, int maximumLength)
        {
            object value;
            values.TryGetValue(name, out value);
            string text = value as string;
            if (String.IsNullOrEmpty(text) || text.Length > maximumLength)
            {
                throw new FormatException("The JSON member " + name + " must be a non-empty string of at most " + maximumLength.ToString(CultureInfo.InvariantCulture) + " characters.");
            }
            return text;
        }

        /// <summary>
        /// Absent or null gives null, but a present value still has to pass RequireString, so ""
        /// throws.
        /// </summary>
        public string OptionalString(string name, int maximumLength)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null)
            {
                return null;
            }
            return RequireString(name, maximumLength);
        }

        public long RequireInteger(string name)
        {
            object value;
            values.TryGetValue(name, out value);
            JsonNumber number = value as JsonNumber;
            long result;
            // Only a plain integer spelling is accepted: no fraction, no exponent, within a long.
            if (number == null || !Int64.TryParse(number.Text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result))
            {
                // For example, "1.0" and "1e3" fail, and so does 9223372036854775808, which
                // overflows a long. "-0" gives 0.
                throw new FormatException("The JSON member " + name + " must be an integer.");
            }
            return result;
        }

        public long? OptionalInteger(string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null)
            {
                return null;
            }
            return RequireInteger(name);
        }

        public bool? OptionalBoolean(string name)
        {
            object value;
            if (!values.TryGetValue(name, out value) || value == null)
            {
                return null;
            }
            // A number such as 1, or the string "true", is refused.
            if (!(value is bool))
            {
                throw new FormatException("The JSON member " + name + " must be true or false.");
            }
            return (bool)value;
        }
    }

    internal static class JsonText
    {
        /// <summary>
        /// A JSON string literal, or null for a null value. Quotes, backslashes and control
        /// characters are escaped.
        /// </summary>
        public static string Quote(string value)
        {
            if (value == null)
            {
                // Null becomes the bare literal, without quotes.
                return "null";
            }
            StringBuilder text = new StringBuilder(value.Length + 2);
            text.Append('"');
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': text.Append("\\\""); break;
                    case '\\': text.Append("\\\\"); break;
                    case '\n': text.Append("\\n"); break;
                    case '\r': text.Append("\\r"); break;
                    case '\t': text.Append("\\t"); break;
                    default:
                        if (c < ' ')
                        {
                            text.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        }
                        else
                        {
                            text.Append(c);
                        }
                        break;
                }
            }
            return text.Append('"').ToString();
        }
    }
}
