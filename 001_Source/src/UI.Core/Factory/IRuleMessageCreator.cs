/*
 * Builds a rule message's body and header from two localization keys.
 */
namespace UI.Core.Factory
{
    public interface IRuleMessageCreator
    {
        (string messageBody, string messageHeader) Create(string messageLocalizationKey, string rulePropertyLocalizationKey);
    }
}
