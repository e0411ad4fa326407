/*
 * Supplies the display text for three dialogs in Russian and English: password or PIN entry,
 * document signing preview, and key-type selection. Each class pairs an enum of text ids with a
 * static two-level table, keyed first by language and then by id, which is built once on first use
 * of the class. Its LS method reads LocalizableForm.language on every call, so changing that value
 * changes what later calls return without rebuilding any table. A lookup throws
 * KeyNotFoundException when the language or the id has no entry.
 */
using GARDELIX;
using System.Collections.Generic;

namespace GARDELIX.Forms
{
    class PasswordForm_loc
    {
        /// <summary>
        /// Ids for the password and PIN prompts and for the password-check messages. Any id added
        /// here needs a text in both the RU and EN tables, or LS throws for it at run time.
        /// </summary>
        public enum I
        {
            STR_WINDOW_TITLE,
            STR_BOX_TEXT,
            STR_NEW_PASS,
            STR_ENTER_PASS,
            STR_ENTER_PASS2,
            STR_BTN_CONTINUE,
            STR_BTN_CANCEL,
            STR_BOX_PIN_TEXT,
            STR_NEW_PIN,
            STR_ENTER_PIN,
            STR_ENTER_PIN2,
            STR_MIN_LENGTH,
            /// <summary>
            /// Both texts for this id hold a {0} placeholder, so they need one formatting argument
            /// before they read correctly.
            /// </summary>
            STR_MIN_SYMBOL_GROUPS,
            STR_ADJACENT_KEYS,
            STR_RECURRING_KEYS,
            STR_PASSWORD_POLICY_FAIL,
        }

        /// <summary>
        /// Only RU and EN are keys, so LS throws if LocalizableForm.language holds any other value.
        /// Entries are found by enum key, so their order inside each table does not matter.
        /// </summary>
        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
        {
            { Language.RU, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Ключ электронной подписи" },
                { I.STR_BOX_TEXT, "Введите пароль ключа ЭП" },
                { I.STR_NEW_PASS, "Новый пароль" },
                { I.STR_ENTER_PASS, "Введите пароль" },
                { I.STR_ENTER_PASS2, "Введите еще раз" },
                { I.STR_BOX_PIN_TEXT, "Введите PIN код токена" },
                { I.STR_NEW_PIN, "Новый PIN код" },
                { I.STR_ENTER_PIN, "Введите PIN код" },
                { I.STR_ENTER_PIN2, "Введите еще раз" },
                { I.STR_BTN_CONTINUE, "Продолжить" },
                { I.STR_BTN_CANCEL, "Отмена" },

                { I.STR_MIN_LENGTH, "Пароль слишком короткий" },
                { I.STR_MIN_SYMBOL_GROUPS, "Должны быть символы {0}" },
                { I.STR_ADJACENT_KEYS, "Много соседних клавиш" },
                { I.STR_RECURRING_KEYS, "Много повторяющихся подряд символов" },
                { I.STR_PASSWORD_POLICY_FAIL, "Пароль не соответствует условиям" },
            } },
            { Language.EN, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Digital signature key" },
                { I.STR_BOX_TEXT, "Enter key password" },
                { I.STR_NEW_PASS, "New password" },
                { I.STR_ENTER_PASS, "Enter password" },
                { I.STR_ENTER_PASS2, "Confirm password" },
                { I.STR_BOX_PIN_TEXT, "Enter token PIN code" },
                { I.STR_NEW_PIN, "New PIN code" },
                { I.STR_ENTER_PIN, "Enter PIN code " },
                { I.STR_ENTER_PIN2, "Confirm PIN code" },
                { I.STR_BTN_CONTINUE, "Continue" },
                { I.STR_BTN_CANCEL, "Cancel" },

                { I.STR_MIN_LENGTH, "The password is too short" },
                { I.STR_MIN_SYMBOL_GROUPS, "Password must contain {0}" },
                { I.STR_ADJACENT_KEYS, "Too many adjacent keys" },
                { I.STR_RECURRING_KEYS, "Too many recurrent keys" },
                { I.STR_PASSWORD_POLICY_FAIL, "The password is not good enough" },
            } },
        };

        /// <summary>
        /// The first index picks the table for the current language and the second picks the text.
        /// For example, with the language set to EN, LS(I.STR_BTN_CANCEL) returns "Cancel".
        /// </summary>
        public static string LS( I id )
        {
            return strings[ LocalizableForm.language ][ id ];
        }
    }
    class PreviewForm_loc
    {
        /// <summary>
        /// Ids for the signing preview dialog, including the unit labels used for data sizes and
        /// the error for empty data.
        /// </summary>
        public enum I
        {
            STR_WINDOW_TITLE,

            STR_BTN_CONTINUE,
            STR_BTN_CANCEL,

            STR_NO_PREVIEW,

            STR_BYTE,
            /// <summary>
            /// Both languages use the bare letters "K" and "M" for the larger units, so only the
            /// plain byte label differs between them.
            /// </summary>
            STR_KBYTE,
            STR_MBYTE,

            ERR_CANT_SIGN_EMPTY_DATA
        }

        /// <summary>
        /// Each id in the enum above has one entry in each language here, so every id resolves for
        /// RU and EN.
        /// </summary>
        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
        {
            { Language.RU, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Подписание документа электронной подписью" },

                { I.STR_BTN_CONTINUE, "Продолжить" },
                { I.STR_BTN_CANCEL, "Отмена" },

                { I.STR_NO_PREVIEW, "Больше не показывать это окно" },

                { I.STR_BYTE, "байт" },
                { I.STR_KBYTE, "K" },
                { I.STR_MBYTE, "M" },

                { I.ERR_CANT_SIGN_EMPTY_DATA, "Невозможно подписать пустые данные" },
            } },
            { Language.EN, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Sign the document" },

                { I.STR_BTN_CONTINUE, "Continue" },
                { I.STR_BTN_CANCEL, "Cancel" },

                { I.STR_NO_PREVIEW, "Do not show again this window" },

                { I.STR_BYTE, "bytes" },
                { I.STR_KBYTE, "K" },
                { I.STR_MBYTE, "M" },

                { I.ERR_CANT_SIGN_EMPTY_DATA, "Cannot sign empty data" },
            } },
        };

        /// <summary>
        /// Works the same way as the password dialog lookup, but it indexes this class's own table.
        /// </summary>
        public static string LS( I id )
        {
            return strings[ LocalizableForm.language ][ id ];
        }
    }
    class SelectCryptoProviderForm_loc
    {
        /// <summary>
        /// Ids for the dialog that asks the user to choose the key type.
        /// </summary>
        public enum I
        {
            STR_WINDOW_TITLE,
            STR_BOX_TEXT,
            STR_PROMPT,
            STR_BTN_CONTINUE,
            STR_BTN_CANCEL,
        }

        /// <summary>
        /// Both the RU and EN tables list all five ids, so a lookup for any of them succeeds in
        /// either language.
        /// </summary>
        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
        {
            { Language.RU, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Ключ электронной подписи" },
                { I.STR_BOX_TEXT , "Выберите тип ключа ЭП" },
                { I.STR_PROMPT , "Выберите вариант" },
                {I.STR_BTN_CONTINUE , "Продолжить"},
                {I.STR_BTN_CANCEL , "Отмена"},
            } },
            { Language.EN, new Dictionary<I, string>() {
                { I.STR_WINDOW_TITLE, "Digital signature key" },
                { I.STR_BOX_TEXT , "Select the type of digital signature key"},
                { I.STR_PROMPT , "Please select"},
                {I.STR_BTN_CONTINUE , "Continue"},
                {I.STR_BTN_CANCEL , "Cancel"},
            } },
        };

        /// <summary>
        /// Looks up the language and then the id in this table. For example, with the language set
        /// to RU, LS(I.STR_PROMPT) returns "Выберите вариант".
        /// </summary>
        public static string LS( I id )
        {
            return strings[ LocalizableForm.language ][ id ];
        }
    }
}
