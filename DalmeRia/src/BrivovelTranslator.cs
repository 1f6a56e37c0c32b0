/*
 * Holds per-language string tables keyed by language name; getLanguage returns a language's table,
 * or null for a null, empty or unknown name.
 */
using System.Collections.Generic;

namespace DalmeRia
{
    public class BrivovelTranslator
    {
        public static Dictionary<string, Dictionary<string, string>> translations = new Dictionary<string, Dictionary<string, string>>();

        public static Dictionary<string, string> getLanguage(string language)
        {
            if (string.IsNullOrEmpty(language))
                return null;

            if (translations.TryGetValue(language, out var dict))
            {
                return dict;
            }

            return null;
        }
    }
}
