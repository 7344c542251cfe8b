namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Sets the keyword (the device checks that the repeat matches); answered by a <c>&lt;KEYWORD&gt;:</c> line.</summary>
    public sealed class SetKeywordCommand : TextCommand
    {
        public SetKeywordCommand(string keyword, string keywordRepeat) : base("cfg_kwset", keyword, keywordRepeat)
        {
        }
    }
}
