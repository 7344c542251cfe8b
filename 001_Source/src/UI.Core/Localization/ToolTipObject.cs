namespace UI.Core.Localization
{
    /// <summary>A translated tool tip: a header and a body.</summary>
    public class ToolTipObject
    {
        public string ToolTipHeader { get; set; }

        public string ToolTipBody { get; set; }
    }
}
