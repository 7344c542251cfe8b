/*
 * Parses an <INFO> answer into a DeviceInfo. It logs and returns None when the tag is absent or
 * when the IMEI or PROTO field fails; TYPE, NAME and FW may come back null.
 */
using System;
using System.Reflection;
using Jalterex.Functional;
using log4net;
using SerialPortWrapper;
using UI.Core.Communication.Models;

namespace UI.Core.Communication.Responses
{
    /// <summary><c>&lt;INFO&gt;:IMEI=…;TYPE=…;NAME=…;FW=…;PROTO=major.minor\r</c>; IMEI and PROTO are required.</summary>
    public static class InfoResponse
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public static Maybe<DeviceInfo> GetResponseValues(Response response)
        {
            var fields = TextAnswer.Fields(response, "<INFO>");
            if (fields.HasNoValue)
            {
                Log.ErrorFormat("Unexpected info response: {0}", response?.Text);
                return Maybe<DeviceInfo>.None;
            }

            var imei = fields.Value.Text("IMEI");
            // PROTO goes through Version.TryParse, so "2.1" passes while "2" or a missing field
            // fails. An empty IMEI counts as missing.
            if (string.IsNullOrEmpty(imei) || !Version.TryParse(fields.Value.Text("PROTO"), out Version protocolVersion))
            {
                Log.ErrorFormat("Info response misses IMEI or protocol version: {0}", response.Text);
                return Maybe<DeviceInfo>.None;
            }

            return new DeviceInfo(imei, fields.Value.Text("TYPE"), fields.Value.Text("NAME"), fields.Value.Text("FW"), protocolVersion);
        }
    }
}
