namespace UI.Core.Communication.Commands
{
    /// <summary>Restores the default parameters; answered by <c>&lt;DEFAULT_CFG_END&gt;\r</c>.</summary>
    public sealed class ResetToDefaultCommand : TextCommand
    {
        private ResetToDefaultCommand() : base("cfg_default")
        {
        }

        public static ResetToDefaultCommand Default { get; } = new ResetToDefaultCommand();
    }
}
