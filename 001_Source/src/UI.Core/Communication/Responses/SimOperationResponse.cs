/*
 * Reads the <SIMPIN> answer into a SimOperationInfo. A missing tag or a field without a key gives
 * None; otherwise every field is filled even on a refusal, so ATTEMPTS can still be read after a
 * wrong PIN.
 */
using System.Collections.Generic;
using Jalterex.Functional;
using SerialPortWrapper;
using UI.Core.Communication.Models;

namespace UI.Core.Communication.Responses
{
    /// <summary><c>&lt;SIMPIN&gt;:RESULT=code;SIM=1|2;PIN=0|1;READY=0|1;ATTEMPTS=n\r</c>.</summary>
    public static class SimOperationResponse
    {
        private static readonly Dictionary<string, string> Messages = new Dictionary<string, string>
        {
            { "WRONG_PIN", "Wrong PIN" },
            { "BLOCKED", "SIM card is blocked (PUK needed)" },
            { "INVALID_PIN", "PIN must be 4 to 8 digits" },
            { "PIN_DISABLED", "SIM card does not ask for a PIN" },
            { "UNKNOWN", "Unknown SIM operation" }
        };

        public static Maybe<SimOperationInfo> GetResponseValues(Response response)
        {
            var fields = TextAnswer.Fields(response, "<SIMPIN>");
            if (fields.HasNoValue)
            {
                return Maybe<SimOperationInfo>.None;
            }

            var values = fields.Value;
            var error = values.Error(Messages);
            // SIM and ATTEMPTS read 0 when absent or not an integer, so a 0 cannot be told apart
            // from a missing field.
            return new SimOperationInfo(error == null, error, values.Number("SIM"), values.Flag("PIN"), values.Flag("READY"), values.Number("ATTEMPTS"));
        }
    }
}
