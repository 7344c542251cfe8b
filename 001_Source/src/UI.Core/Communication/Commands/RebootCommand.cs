namespace UI.Core.Communication.Commands
{
    /// <summary>Reboots the device; not answered (the link drops).</summary>
    public sealed class RebootCommand : TextCommand
    {
        private RebootCommand() : base("cfg_reboot")
        {
        }

        public static RebootCommand Default { get; } = new RebootCommand();
    }
}
