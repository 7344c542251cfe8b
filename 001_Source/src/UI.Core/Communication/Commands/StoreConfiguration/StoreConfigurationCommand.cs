namespace UI.Core.Communication.Commands.StoreConfiguration
{
    /// <summary>Saves the parameters set so far; answered by <c>&lt;CFG_SAVE&gt;:1\r</c> (saved) or <c>&lt;CFG_SAVE&gt;:0\r</c>.</summary>
    public sealed class StoreConfigurationCommand : TextCommand
    {
        public StoreConfigurationCommand() : base("cfg_save")
        {
        }
    }
}
