namespace UI.Core.Communication.Commands
{
    /// <summary>Opens a configuration session; answered by <c>&lt;CFG_CONNECT&gt;\r</c>.</summary>
    public sealed class ConnectCommand : TextCommand
    {
        private ConnectCommand() : base("cfg_connect")
        {
        }

        public static ConnectCommand Default { get; } = new ConnectCommand();
    }
}
