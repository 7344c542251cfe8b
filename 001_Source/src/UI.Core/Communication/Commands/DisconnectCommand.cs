namespace UI.Core.Communication.Commands
{
    /// <summary>Ends the configuration session; not answered.</summary>
    public sealed class DisconnectCommand : TextCommand
    {
        private DisconnectCommand() : base("cfg_disconnect")
        {
        }

        public static DisconnectCommand Default { get; } = new DisconnectCommand();
    }
}
