using System.Collections.Generic;

namespace Configuration.Generator.Shared.XmlModels
{
    /// <summary>Gives parameter <see cref="ParameterId"/> the value <see cref="Value"/> when a dependency's parameter takes the dependency's value.</summary>
    public class PropertyRule
    {
        public int ParameterId { get; set; }

        public string Value { get; set; }

        public List<PropertyRuleDependency> Dependencies { get; set; } = new List<PropertyRuleDependency>();
    }

    public class PropertyRuleDependency
    {
        public int ParameterId { get; set; }

        public string Value { get; set; }
    }
}
