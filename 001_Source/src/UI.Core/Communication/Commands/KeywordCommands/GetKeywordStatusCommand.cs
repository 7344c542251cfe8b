namespace UI.Core.Communication.Commands.KeywordCommands
{
    /// <summary>Asks the keyword state; answered by a <c>&lt;KEYWORD&gt;:</c> line.</summary>
    public sealed class GetKeywordStatusCommand : TextCommand
    {
        private GetKeywordStatusCommand() : base("cfg_kwstatus")
        {
        }

        public static GetKeywordStatusCommand Default { get; } = new GetKeywordStatusCommand();
    }
}
