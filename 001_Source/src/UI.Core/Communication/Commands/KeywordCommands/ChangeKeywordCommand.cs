namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Replaces the keyword (the old one must match); answered by a <c>&lt;KEYWORD&gt;:</c> line.</summary>
    public sealed class ChangeKeywordCommand : TextCommand
    {
        public ChangeKeywordCommand(string oldKeyword, string newKeyword) : base("cfg_kwchange", oldKeyword, newKeyword)
        {
        }
    }
}
