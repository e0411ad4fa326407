using System.Collections.Generic;

namespace GARDELIX.Forms
{
    class WeakPasswordForm_loc
    {
        public enum I
        {
            STR_WINDOW_TITLE,
            STR_PASSWORD_IS_WEAK,
            STR_PASSWORD_IS_TRIVIAL,
            STR_BTN_CHANGE,
            STR_BTN_KEEP,
            STR_DONT_ASK
        }

        /// <summary>
        /// Keyed by language, then by I; both languages define the same six keys. Long messages are
        /// joined from adjacent literals, with trailing spaces keeping words apart, and the
        /// default-password text uses \r\n to break onto two lines.
        /// </summary>
        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
        { Language.RU, new Dictionary<I, string>
            {
                { I.STR_WINDOW_TITLE,    "Ключ электронной подписи" },
                { I.STR_PASSWORD_IS_WEAK,  "Пароль ключа электронной подписи не " +
                                            "соответствует требованиям безопасности. " +
                                            "Рекомендуется произвести его замену." },
                { I.STR_PASSWORD_IS_TRIVIAL, "Используемый пароль является стандартным (установленным по умолчанию).\r\n" +
                                              "В целях безопасности требуется его немедленная замена." },
                { I.STR_BTN_CHANGE,        "Сменить" },
                { I.STR_BTN_KEEP,          "Оставить" },
                { I.STR_DONT_ASK,          "Не предлагать сменить пароль в ближайшие 24 часа" }
            }
        },

        { Language.EN, new Dictionary<I, string>
            {
                { I.STR_WINDOW_TITLE,     "Digital signature key" },
                { I.STR_PASSWORD_IS_WEAK, "The password for the digital signature key " +
                                           "does not meet security requirements. " +
                                           "It is recommended to change it." },
                { I.STR_PASSWORD_IS_TRIVIAL, "The password you are using is the default password.\r\n" +
                                              "For security reasons, it should be changed immediately." },
                { I.STR_BTN_CHANGE,        "Change" },
                { I.STR_BTN_KEEP,          "Keep" },
                { I.STR_DONT_ASK,          "Don't prompt me to change my password for the next 24 hours" }
            }
        }
        };

        public static string LS(I id)
        {
            // Reads the current language on each call; a language with no table throws
            // KeyNotFoundException.
            return strings[LocalizableForm.language][id];
        }
    }
}
