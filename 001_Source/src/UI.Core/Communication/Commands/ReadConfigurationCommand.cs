namespace UI.Core.Communication.Commands
{
    /// <summary>Asks the parameter table; answered by a dump (see <c>ReadConfigurationResponse</c>).</summary>
    public sealed class ReadConfigurationCommand : TextCommand
    {
        private ReadConfigurationCommand() : base("cfg_getparams")
        {
        }

        public static ReadConfigurationCommand Default { get; } = new ReadConfigurationCommand();
    }
}
