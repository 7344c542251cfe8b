namespace UI.Core.Factory.Controls
{
    /// <summary>The base of the controls that show a parameter (a table's cells hold them).</summary>
    public abstract class ControlBase
    {
    }
}
