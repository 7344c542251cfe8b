/*
 * Reads the <CFG_SAVE> answer into a one-item list keyed by the tag that holds the number the
 * device sent back. None means there is no tag or the body is not an unsigned decimal.
 */
using System.Collections.Generic;
using System.Globalization;
using Jalterex.Functional;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses
{
    /// <summary><c>&lt;CFG_SAVE&gt;:1\r</c> when the device saved its parameters, <c>&lt;CFG_SAVE&gt;:0\r</c> when it did not.</summary>
    public static class StoreConfigurationResponse
    {
        private const string Tag = "<CFG_SAVE>";

        public static Maybe<List<ResponseValue>> GetResponseValues(Response response)
        {
            var body = TextAnswer.Body(response, Tag);
            // NumberStyles.None refuses signs and whitespace, so " 1" or "-1" give None.
            if (body.HasNoValue || !int.TryParse(body.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int saved))
            {
                return Maybe<List<ResponseValue>>.None;
            }

            return new List<ResponseValue> { new ResponseValue(Tag, saved) };
        }
    }
}
