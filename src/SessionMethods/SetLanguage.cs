/*
 * Switches the interface language to the one named by the required interface-language value,
 * falling back to RU.
 */
using Newtonsoft.Json.Linq;
using System;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("set-language")]
    class SetLanguage : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string languageStr = getString("interface-language", true)?.ToUpper();
            Language language;
            // The value is upper-cased first, so "en" parses as EN; an unparsable value or
            // NO_LANGUAGE becomes RU, while Enum.TryParse also accepts numeric strings.
            if (!Enum.TryParse<Language>(languageStr, out language) || language == Language.NO_LANGUAGE)
            {
                language = Language.RU;
            }

            Shared.Log(String.Format("Переключаюсь на язык {0}", language));
            LocalizableForm.SetLanguage(language);

            return new JObject();
        }
    }
}
