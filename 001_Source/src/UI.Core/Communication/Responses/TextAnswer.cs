/*
 * Extracts the body after a tag and splits it into key/value fields, then reads each field as
 * escaped text, a 0/1 flag, an integer, a comma list or a RESULT message. Fields must run first,
 * because the extension readers work on the dictionary it returns. Values keep their escaping in
 * that dictionary and are unescaped only by Text and List.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalterex.Functional;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses
{
    /// <summary>
    /// Reads a text answer line <c>&lt;TAG&gt;:body\r</c>. A body of fields is <c>key=value;key=value</c>,
    /// each value escaped as a URI data string; a list value is its escaped items joined by ','.
    /// </summary>
    internal static class TextAnswer
    {
        public static Maybe<string> Body(Response response, string tag)
        {
            var text = response?.Text;
            // The tag may appear anywhere in the text, not only at its start. A null response or
            // null text gives -1 and so None.
            var start = text?.IndexOf(tag + ":", StringComparison.Ordinal) ?? -1;
            if (start < 0)
            {
                return Maybe<string>.None;
            }

            // Example: "<CFG_SAVE>:1\r" with tag "<CFG_SAVE>" starts at 0, skips 11 characters and
            // yields "1" once the line ending is trimmed.
            return text.Substring(start + tag.Length + 1).TrimEnd('\r', '\n');
        }

        public static Maybe<Dictionary<string, string>> Fields(Response response, string tag)
        {
            var body = Body(response, tag);
            if (body.HasNoValue)
            {
                return Maybe<Dictionary<string, string>>.None;
            }

            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Empty pieces, such as the one after a trailing ';', are dropped, so an empty body
            // gives an empty dictionary, not None.
            foreach (var field in body.Value.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = field.IndexOf('=');
                // A field with no '=' or with an empty key turns the whole body into None. A
                // repeated key overwrites the earlier one.
                if (equals <= 0)
                {
                    return Maybe<Dictionary<string, string>>.None;
                }

                fields[field.Substring(0, equals)] = field.Substring(equals + 1);
            }

            return fields;
        }

        public static string Text(this Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out var value) ? Uri.UnescapeDataString(value) : null;
        }

        public static bool Flag(this Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out var value) && value == "1";
        }

        public static int Number(this Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out var value) && int.TryParse(value, out var number) ? number : 0;
        }

        public static IList<string> List(this Dictionary<string, string> fields, string key)
        {
            return fields.TryGetValue(key, out var value)
                ? value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToList()
                : new List<string>();
        }

        /// <summary>The RESULT field: OK, or a refusal code turned into a message (unknown codes as they are).</summary>
        public static string Error(this Dictionary<string, string> fields, IDictionary<string, string> messages)
        {
            var result = fields.Text("RESULT");
            if (result == "OK")
            {
                return null;
            }

            if (string.IsNullOrEmpty(result))
            {
                return "No result";
            }

            return messages.TryGetValue(result, out var message) ? message : result;
        }
    }
}
