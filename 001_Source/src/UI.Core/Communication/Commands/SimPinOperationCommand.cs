using System.Globalization;
using UI.Core.Helpers.Enums;

namespace UI.Core.Communication.Commands
{
    /// <summary>Acts on the active SIM card's PIN (or switches the active SIM); answered by a <c>&lt;SIMPIN&gt;:</c> line.</summary>
    public sealed class SimPinOperationCommand : TextCommand
    {
        public SimPinOperationCommand(SimPinOperationCode operationCode, string currentPin, string newPin)
            : base("cfg_simpin", ((int)operationCode).ToString(CultureInfo.InvariantCulture), currentPin, newPin)
        {
        }
    }
}
