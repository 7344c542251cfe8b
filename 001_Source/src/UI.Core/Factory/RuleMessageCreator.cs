using System;
using System.Reflection;
using Jalterex.Wpf.Localization;
using UI.Core.Localization;
using ILog = log4net.ILog;
using LogManager = log4net.LogManager;

namespace UI.Core.Factory
{
    public class RuleMessageCreator : IRuleMessageCreator
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public (string messageBody, string messageHeader) Create(string messageLocalizationKey, string rulePropertyLocalizationKey)
        {
            try
            {
                var rule = LanguageDictionary.Current.Translate<ToolTipObject>($"RulesMessages.{messageLocalizationKey}.Tooltip");
                var parameter = LanguageDictionary.Current.Translate(rulePropertyLocalizationKey, null, string.Empty);

                var messageBody = rule?.ToolTipBody;
                var messageHeader = rule?.ToolTipHeader?.Replace("{name}", parameter ?? "");

                return (messageBody, messageHeader);
            }
            catch (Exception e)
            {
                Log.Error(e);

                return (string.Empty, string.Empty);
            }
        }
    }
}
