/*
 * Turns a <BT> answer line into a BluetoothControlInfo. TextAnswer splits the body into raw
 * fields, Error maps RESULT through the code table, and the flag, text and list readers fill in
 * the rest of the state. A missing tag or a field without a key yields None, never a partly filled
 * object.
 */
using System.Collections.Generic;
using Jalterex.Functional;
using SerialPortWrapper;
using UI.Core.Communication.Models;

namespace UI.Core.Communication.Responses
{
    /// <summary>
    /// <c>&lt;BT&gt;:RESULT=code;DISCOVERABLE=0|1;SCAN=0|1;PAIRING=status;PAIRADDR=address;DISCOVERED=a,b;PAIRED=a,b\r</c>:
    /// every Bluetooth control command is answered with the device's whole Bluetooth state.
    /// </summary>
    public static class BluetoothControlResponse
    {
        /// <summary>
        /// Refusal codes the device may put in RESULT. Error passes a code that is not listed here
        /// to the info object as the raw code.
        /// </summary>
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "NOT_FOUND", "No such device" },
            { "NOT_PAIRING", "No pairing is waiting for a PIN" },
            { "WRONG_PIN", "Wrong PIN" },
            { "INVALID", "Invalid argument" },
            { "UNKNOWN", "Unknown Bluetooth operation" }
        };

        public static Maybe<BluetoothControlInfo> GetResponseValues(Response response)
        {
            var fields = TextAnswer.Fields(response, "<BT>");
            if (fields.HasNoValue)
            {
                return Maybe<BluetoothControlInfo>.None;
            }

            var values = fields.Value;
            var error = values.Error(Messages);
            return new BluetoothControlInfo(error == null, error, values.Flag("DISCOVERABLE"), values.Flag("SCAN"), values.Text("PAIRING"), values.Text("PAIRADDR"),
                values.List("DISCOVERED"), values.List("PAIRED"));
        }
    }
}
