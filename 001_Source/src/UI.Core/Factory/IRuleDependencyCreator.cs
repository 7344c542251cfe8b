using System;
using Configuration.Generator.Shared.XmlModels;
using UI.Core.Factory.DynamicProperties;

namespace UI.Core.Factory
{
    public interface IRuleDependencyCreator
    {
        /// <summary>The action that the dependency's parameter runs with its new value.</summary>
        Action<object> Create(string ruleValue, PropertyRuleDependency dependency, DynamicPropertyBase ruleProperty);
    }
}
