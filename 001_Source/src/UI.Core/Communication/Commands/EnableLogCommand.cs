namespace UI.Core.Communication.Commands
{
    /// <summary>Turns the device log on: the device then writes log lines (each ended by '\r') until it is turned off.</summary>
    public sealed class EnableLogCommand : TextCommand
    {
        private EnableLogCommand() : base("cfg_log", "1")
        {
        }

        public static EnableLogCommand Default { get; } = new EnableLogCommand();
    }
}
