using System.Collections.Generic;

namespace GARDELIX.Forms
{
    class BrowseForFolderDialog_loc
    {
        public enum I
        {
            STR_TITLE,
            STR_TEXT
        }

        public static Dictionary<Language, Dictionary<I, string>> strings
            = new Dictionary<Language, Dictionary<I, string>>
        {
        { Language.RU, new Dictionary<I, string>
            {
                { I.STR_TITLE,        "Выберите каталог" },
                { I.STR_TEXT,         "Выберите или укажите каталог" },
            }
        },

        { Language.EN, new Dictionary<I, string>
            {
                { I.STR_TITLE,        "Select directory" },
                { I.STR_TEXT,         "Please select a directory" },
            }
        },
        };

        public static string LS(I id)
        {
            // Reads the language on each call, so a change applies to the next lookup; a language
            // with no table throws KeyNotFoundException.
            return strings[LocalizableForm.language][id];
        }
    }
}
