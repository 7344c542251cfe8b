namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Removes the keyword of an unlocked device; answered by a <c>&lt;KEYWORD&gt;:</c> line.</summary>
    public sealed class RemoveKeywordCommand : TextCommand
    {
        private RemoveKeywordCommand() : base("cfg_kwremove")
        {
        }

        public static RemoveKeywordCommand Default { get; } = new RemoveKeywordCommand();
    }
}
