using System.Collections.Generic;

namespace FMB.Portation
{
    /// <summary>The parameter values of a configuration file.</summary>
    public class ConfigurationPortation
    {
        public List<ConfigurationPortationItem> ConfigurationPortationItems { get; set; } = new List<ConfigurationPortationItem>();
    }

    /// <summary>One parameter of a configuration file: its id and its value as text.</summary>
    public class ConfigurationPortationItem
    {
        public int Id { get; set; }

        public string Value { get; set; }
    }
}
