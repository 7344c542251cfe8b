namespace UI.Core.Communication.Commands
{
    /// <summary>Asks the device info; answered by one <c>&lt;INFO&gt;:</c> line (see <c>InfoResponse</c>).</summary>
    public sealed class InfoCommand : TextCommand
    {
        private InfoCommand() : base("cfg_info")
        {
        }

        public static InfoCommand Default { get; } = new InfoCommand();
    }
}
