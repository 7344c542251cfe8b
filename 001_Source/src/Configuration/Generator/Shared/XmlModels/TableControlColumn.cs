using System.Collections.Generic;

namespace Configuration.Generator.Shared.XmlModels
{
    /// <summary>A column of a table control: its name and the control of each row.</summary>
    public class TableControlColumn
    {
        public string Name { get; set; }

        public List<UiControl> UiControls { get; set; } = new List<UiControl>();
    }
}
