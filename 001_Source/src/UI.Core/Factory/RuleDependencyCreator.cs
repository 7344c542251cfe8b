using System;
using System.Globalization;
using System.Reflection;
using Configuration.Generator.Shared.XmlModels;
using log4net;
using UI.Core.Factory.DynamicProperties;

namespace UI.Core.Factory
{
    /// <summary>When the dependency's parameter takes the dependency's value, the rule's parameter takes the rule's value.</summary>
    public class RuleDependencyCreator : IRuleDependencyCreator
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public Action<object> Create(string ruleValue, PropertyRuleDependency dependency, DynamicPropertyBase ruleProperty)
        {
            return newValue =>
            {
                if (!string.Equals(Convert.ToString(newValue, CultureInfo.InvariantCulture), dependency.Value, StringComparison.Ordinal))
                {
                    return;
                }

                Log.DebugFormat("Parameter {0} is {1}: parameter {2} becomes {3}", dependency.ParameterId, newValue, ruleProperty.Id, ruleValue);
                ruleProperty.UpdateValue(ruleValue);
            };
        }
    }
}
