namespace UI.Core.Communication.Commands
{
    /// <summary>Turns the device log off; answered by <c>&lt;LOG&gt;:0\r</c>.</summary>
    public sealed class DisableLogCommand : TextCommand
    {
        private DisableLogCommand() : base("cfg_log", "0")
        {
        }

        public static DisableLogCommand Default { get; } = new DisableLogCommand();
    }
}
