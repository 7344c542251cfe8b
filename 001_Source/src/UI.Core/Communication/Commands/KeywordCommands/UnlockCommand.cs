namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>
    /// Removes a forgotten keyword with the device's unlock code; answered by a <c>&lt;KEYWORD&gt;:</c> line.
    /// The code is taken as <c>GetUnlockCode</c> gives it (its line end trimmed).
    /// </summary>
    public sealed class UnlockCommand : TextCommand
    {
        public UnlockCommand(string code) : base("cfg_kwunlock", code?.Trim())
        {
        }
    }
}
