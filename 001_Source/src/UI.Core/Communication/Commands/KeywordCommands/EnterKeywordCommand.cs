namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Unlocks the session with the keyword; answered by a <c>&lt;KEYWORD&gt;:</c> line.</summary>
    public sealed class EnterKeywordCommand : TextCommand
    {
        public EnterKeywordCommand(string keyword) : base("cfg_kwenter", keyword)
        {
        }
    }
}
