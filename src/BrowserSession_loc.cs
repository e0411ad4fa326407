/*
 * Supplies Russian and English texts for key loading, key creation and password change prompts and
 * errors, looked up by an enum id. LS reads the process-wide language held by LocalizableForm,
 * maps NO_LANGUAGE to Russian, then indexes the per-language table and then the id. The tables are
 * built once, when the class is first touched, and nothing here changes them afterwards.
 */
namespace GARDELIX {
    using System;
    using System.Collections.Generic;
    internal class BrowserSession_loc {
        /// <summary>
        /// Returns the text for id in the current language. Both lookups use the indexer, so a
        /// language with no table here or an id missing from that table throws KeyNotFoundException
        /// instead of returning a default. For example, with the language still NO_LANGUAGE,
        /// LS(I.STR_LOAD_KEY) reads the RU table.
        /// </summary>
        public static String LS(BrowserSession_loc.I id) {
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }
        /// <summary>
        /// Each member needs an entry in every language table, because LS has no fallback to
        /// another language when an id is missing; STR_ members are prompts and titles, ERR_
        /// members are error texts.
        /// </summary>
        internal enum I {	// Sources: BrowserSession.cs
            STR_LOAD_KEY,
            STR_ENTER_PASSWORD,
            /// <summary>
            /// The text for this id holds a {0} placeholder, so callers need to pass it through
            /// String.Format with the key identifier; shown raw, the braces appear literally.
            /// </summary>
            ERR_KEY_NOT_FOUND,
            ERR_KEY_IS_NOT_ATTACHED,
            ERR_NO_CERTIFICATE,
            ERR_KEY_IS_NOT_LOADED,
            ERR_NO_TOKEN_SELECTED,
            ERR_NO_EMPTY_SLOTS,
            ERR_NO_DISK_SELECTED,
            STR_NEW_KEY_PASSWORD,
            STR_OLD_KEY_PASSWORD,
            STR_NEW_KEY_CREATION,
            STR_CHANGE_PASS_NEW_PASS,
            STR_CHANGE_PASS,
            STR_TOKEN_PASSWORD,
            ERR_CREATE_CSR,
            ERR_NO_CHANGE_UKEP
        }
        /// <summary>
        /// Tables are keyed first by language, then by id. Entry order does not matter, but listing
        /// the same id twice within one language makes the collection initializer's Add throw,
        /// which fails the class's static initialization on first use. Both tables cover all
        /// seventeen ids.
        /// </summary>
        private static readonly Dictionary<Language, Dictionary<BrowserSession_loc.I, String>> strings =
            new Dictionary<Language, Dictionary<BrowserSession_loc.I, String>>(){
                // RUSSIAN
                {
                    Language.RU, new Dictionary<BrowserSession_loc.I, String>() {
                        { BrowserSession_loc.I.STR_LOAD_KEY, "Загрузка ключа ЭП" },
                        { BrowserSession_loc.I.STR_ENTER_PASSWORD, "Введите пароль ключа ЭП" },
                        { BrowserSession_loc.I.ERR_KEY_NOT_FOUND, "В приложении не найден ключ с идентификатором {0}" },
                        { BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED, "Ключевой носитель не подключен к компьютеру" },
                        { BrowserSession_loc.I.ERR_NO_CERTIFICATE, "Для этого ключа отсутствует сертификат ЭП" },
                        { BrowserSession_loc.I.ERR_KEY_IS_NOT_LOADED, "Ключ ЭП не загружен" },
                        { BrowserSession_loc.I.ERR_NO_TOKEN_SELECTED, "Пользователь не выбрал токен" },
						{ BrowserSession_loc.I.ERR_NO_EMPTY_SLOTS, "На токене нет свободных слотов для нового ключа" },
					    { BrowserSession_loc.I.ERR_NO_DISK_SELECTED, "Пользователь не выбрал диск для ключа" },
						{ BrowserSession_loc.I.STR_NEW_KEY_PASSWORD, "Пароль нового ключа ЭП" },
						{ BrowserSession_loc.I.STR_OLD_KEY_PASSWORD, "Пароль старого ключа ЭП" },
						{ BrowserSession_loc.I.STR_NEW_KEY_CREATION, "Создание нового ключа ЭП" },
                        { BrowserSession_loc.I.STR_TOKEN_PASSWORD, "Пароль доступа к токену" },
						{ BrowserSession_loc.I.ERR_CREATE_CSR, "Ошибка при создании запроса на сертификат" },
                        { BrowserSession_loc.I.ERR_NO_CHANGE_UKEP, "Не могу поменять пароль на этом ключе" },
						{ BrowserSession_loc.I.STR_CHANGE_PASS, "Изменение пароля ключа ЭП" },
						{ BrowserSession_loc.I.STR_CHANGE_PASS_NEW_PASS, "Введите новый пароль ключа ЭП" },

                    }
                },
       // END_OF_RUSSIAN
       // ENGLISH
                {
                    Language.EN, new Dictionary<BrowserSession_loc.I, String>() {
                        { BrowserSession_loc.I.STR_LOAD_KEY, "Accessing the key" },
                        { BrowserSession_loc.I.STR_ENTER_PASSWORD, "Enter the password for the key" },
                        { BrowserSession_loc.I.ERR_KEY_NOT_FOUND, "No key with ID {0} found in the application" },
                        { BrowserSession_loc.I.ERR_KEY_IS_NOT_ATTACHED, "The key media is not connected to the computer" },
                        { BrowserSession_loc.I.ERR_NO_CERTIFICATE, "There is no digital signature certificate for this key" },
                        { BrowserSession_loc.I.ERR_KEY_IS_NOT_LOADED, "Digital signature key not loaded" },
                        { BrowserSession_loc.I.ERR_NO_TOKEN_SELECTED, "The user has not selected a token" },
						{ BrowserSession_loc.I.ERR_NO_EMPTY_SLOTS, "There are no free slots on the token for a new key"},
						{ BrowserSession_loc.I.ERR_NO_DISK_SELECTED, "The user has not selected a disk for the key" },
						{ BrowserSession_loc.I.STR_NEW_KEY_PASSWORD, "Password for the new key" },
						{ BrowserSession_loc.I.STR_OLD_KEY_PASSWORD, "Password for the old key" },
						{ BrowserSession_loc.I.STR_NEW_KEY_CREATION, "Creating a new digital signature key" },
						{ BrowserSession_loc.I.STR_TOKEN_PASSWORD, "Token access password" },
                        { BrowserSession_loc.I.ERR_CREATE_CSR, "Error creating certificate request" },
                        { BrowserSession_loc.I.ERR_NO_CHANGE_UKEP, "Cannot change password for this key" },
                        { BrowserSession_loc.I.STR_CHANGE_PASS, "Changing the password" },
                        { BrowserSession_loc.I.STR_CHANGE_PASS_NEW_PASS, "New password for the key" }

                    }
                },
       // END_OF_ENGLISH
            };
    }
}
