using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using log4net;
using SerialPortWrapper;

namespace UI.Core.Communication.Responses
{
    /// <summary><c>&lt;SETPARAM_RESULT&gt;:n\r</c>, n the count of parameters the device took.</summary>
    public static class SetParametersResponse
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private const string Tag = "<SETPARAM_RESULT>";

        /// <summary>One value: the count taken (0 when the answer is not a count, so that it matches no command).</summary>
        public static List<ResponseValue> GetResponseValues(Response response)
        {
            var body = TextAnswer.Body(response, Tag);
            if (body.HasNoValue || !int.TryParse(body.Value, NumberStyles.None, CultureInfo.InvariantCulture, out int count))
            {
                Log.ErrorFormat("Unexpected set parameters response: {0}", response?.Text);
                count = 0;
            }

            return new List<ResponseValue> { new ResponseValue(Tag, count) };
        }
    }
}
