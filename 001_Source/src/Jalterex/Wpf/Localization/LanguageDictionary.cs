using System.Collections.Generic;

namespace Jalterex.Wpf.Localization
{
    /// <summary>The translations of one language, keyed by localization key; the application hands them in and makes the dictionary <see cref="Current"/>.</summary>
    public class LanguageDictionary
    {
        private readonly IDictionary<string, object> _translations;

        public LanguageDictionary(IDictionary<string, object> translations)
        {
            _translations = translations;
        }

        /// <summary>The dictionary of the language in use.</summary>
        public static LanguageDictionary Current { get; set; } = new LanguageDictionary(new Dictionary<string, object>());

        /// <summary>The translation of <paramref name="key"/> (or of "key.valueName" when a value name is given), or <paramref name="defaultValue"/> when there is no such translation of type T.</summary>
        public T Translate<T>(string key, string valueName = null, T defaultValue = default(T))
        {
            var fullKey = valueName == null ? key : key + "." + valueName;
            if (fullKey != null && _translations.TryGetValue(fullKey, out var translation) && translation is T typed)
            {
                return typed;
            }

            return defaultValue;
        }
    }
}
