namespace UI.Core.Communication.Commands
{
    /// <summary>Turns the device log off; a device whose log is already off answers <c>&lt;LOG&gt;:0\r</c> (one whose log is on just stops it).</summary>
    public sealed class DisableLogCommand : TextCommand
    {
        private DisableLogCommand() : base("cfg_log", "0")
        {
        }

        public static DisableLogCommand Default { get; } = new DisableLogCommand();
    }
}
