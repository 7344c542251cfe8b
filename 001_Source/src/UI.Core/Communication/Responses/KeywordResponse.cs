/*
 * Reads the <KEYWORD> answer into a KeywordInfo: success when RESULT is OK, otherwise the mapped
 * message, plus the SET and LOCKED flags, which read false when absent or not exactly "1".
 */
using System.Collections.Generic;
using Jalterex.Functional;
using SerialPortWrapper;
using UI.Core.Communication.Models;

namespace UI.Core.Communication.Responses
{
    /// <summary><c>&lt;KEYWORD&gt;:RESULT=code;SET=0|1;LOCKED=0|1\r</c>, the answer to every keyword command.</summary>
    public static class KeywordResponse
    {
        /// <summary>
        /// Messages for the keyword refusal codes. Error returns any other code as it is, and "No
        /// result" when RESULT is missing or empty.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "WRONG", "Wrong keyword" },
            { "MISMATCH", "Keyword and its repeat differ" },
            { "INVALID", "Keyword must be 4 to 10 letters or digits" },
            { "NOT_SET", "No keyword is set" },
            { "ALREADY_SET", "A keyword is already set" },
            { "LOCKED", "Enter the keyword first" },
            { "WRONG_CODE", "Wrong unlock code" }
        };

        public static Maybe<KeywordInfo> GetResponseValues(Response response)
        {
            var fields = TextAnswer.Fields(response, "<KEYWORD>");
            if (fields.HasNoValue)
            {
                return Maybe<KeywordInfo>.None;
            }

            var error = fields.Value.Error(Messages);
            return new KeywordInfo(error == null, error, fields.Value.Flag("SET"), fields.Value.Flag("LOCKED"));
        }
    }
}
