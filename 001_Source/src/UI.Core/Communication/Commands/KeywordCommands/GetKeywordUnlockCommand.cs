namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Asks the unlock code of a keyword-protected device; answered by <c>&lt;UNLCKCODE&gt;:code\r</c>.</summary>
    public sealed class GetKeywordUnlockCommand : TextCommand
    {
        private GetKeywordUnlockCommand() : base("cfg_kwunlockcode")
        {
        }

        public static GetKeywordUnlockCommand Default { get; } = new GetKeywordUnlockCommand();
    }
}
