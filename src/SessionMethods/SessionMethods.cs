/*
 * Handles JSON requests from a browser session and sends back a JSON envelope for each one. Every
 * handler class derives from BrowserSessionMethod and carries a SessionMethod attribute with its
 * method name. processMessage checks that the session is open, unwraps the request's data object
 * and calls the handler's doProcessMessage. It then wraps either the result or the error with
 * sessionId, requestId and methodName. pre-open-session sets the interface language and issues a
 * token; open-session must send that token back inside signed data before other methods are
 * accepted. update-crl and update-ca check a signature and the same token before writing to the CA
 * registry key, and LS reads the process-wide language chosen by pre-open-session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using GARDELIX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Base class for the request handlers. A subclass implements doProcessMessage and reads its
    /// inputs through the get* helpers, which by default read the data object that processMessage
    /// has unwrapped.
    /// </summary>
    public abstract class BrowserSessionMethod
    {
        /// <summary>
        /// Read through session, so it can only be used after processMessage has assigned the
        /// session.
        /// </summary>
        protected string hostUri
        {
            get
            {
                return session.hostUri;
            }
        }

        /// <summary>
        /// Holds the whole request only briefly inside processMessage. After the open-session check
        /// it holds the inner data object, which every get* helper reads unless it is given another
        /// object.
        /// </summary>
        protected internal Newtonsoft.Json.Linq.JObject message;
        /// <summary>
        /// Assigned in processMessage only after the open-session check passes, so handlers never
        /// see a closed session unless they are pre-open-session or open-session.
        /// </summary>
        protected internal BrowserSession session;
        protected string methodName;

        /// <summary>
        /// Reads a JSON array of strings. A missing key throws ERR_NO_PARAMETER, and a value that
        /// is not a string array throws ERR_INCOMPATIBLE_PARAM_TYPE. With throwIfAbsent false the
        /// method returns null instead of throwing.
        /// </summary>
        protected List<string> getArray(string paramName, bool throwIfAbsent = true)
        {
            List<string> s = null;

            if (message != null && message.ContainsKey(paramName))
            {
                try
                {
                    JArray list = message.Value<JArray>(paramName);
                    s = new List<string>();

                    foreach (var element in list.Children())
                    {
                        s.Add(element.Value<string>());
                    }
                }
                catch
                {
                    // Reached both when the value is not an array and when an element fails to
                    // convert. With throwIfAbsent false the error is swallowed: the result is null
                    // in the first case and the partly filled list in the second.
                    if (throwIfAbsent)
                        throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INCOMPATIBLE_PARAM_TYPE), paramName));
                }
            }

            // With throwIfAbsent true a wrong type has already thrown above, so here s is null
            // only because the key was missing.
            if (s == null && throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));

            return s;
        }

        /// <summary>
        /// The optional other object lets a caller read from a JSON object other than the request
        /// data, as OpenSession does with the signed payload. A key that is present but holds JSON
        /// null gives null and is treated like a missing key.
        /// </summary>
        protected string getString(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            string s = null;
            JObject mes = other == null ? message : other;

            if (mes != null && mes.ContainsKey(paramName))
            {
                s = mes[paramName].Value<string>();
            }

            if (s == null && throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));

            return s;
        }
        /// <summary>
        /// Returns false when the key is missing and throwIfAbsent is false, so a caller cannot
        /// tell an absent flag from an explicit false. A value Newtonsoft cannot convert throws a
        /// non-GARDELIX exception, which processMessage reports as INTERNAL_ERROR.
        /// </summary>
        protected bool getBool(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            bool s = false;
            JObject mes = other == null ? message : other;

            if (mes != null && mes.ContainsKey(paramName))
            {
                s = mes[paramName].Value<bool>();
                return s;
            }
            if (throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));

            return s;
        }

        /// <summary>
        /// Returns null when the key is missing and throwIfAbsent is false. A present value is cast
        /// with Value&lt;JObject&gt;, so a non-object value throws from Newtonsoft rather than
        /// giving null.
        /// </summary>
        protected JObject getObject(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            JObject s = null;
            JObject mes = other == null ? message : other;

            if (mes != null && mes.ContainsKey(paramName))
            {
                s = mes[paramName].Value<JObject>();
                return s;
            }
            if (throwIfAbsent) {
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));
            }

            return s;
        }
        /// <summary>
        /// Returns 0 when the key is missing and throwIfAbsent is false, so zero and absence look
        /// the same to the caller.
        /// </summary>
        protected int getInt(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            int s = 0;
            JObject mes = other == null ? message : other;

            if (mes != null && mes.ContainsKey(paramName))
            {
                s = mes[paramName].Value<int>();
                return s;
            }
            if (throwIfAbsent)
                throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PARAMETER), paramName));

            return s;
        }

        /// <summary>
        /// Required on every call that uses it. A request without GARDELIX_USER_ID fails with
        /// ERR_NO_PARAMETER.
        /// </summary>
        protected string UserId
        {
            get
            {
                return getString("GARDELIX_USER_ID");
            }
        }

        /// <summary>
        /// Like UserId, this is required: reading it without GARDELIX_CONTAINER_ONLY in the data
        /// throws ERR_NO_PARAMETER instead of defaulting to false.
        /// </summary>
        protected bool containerOnly
        {
            get
            {
                return getBool("GARDELIX_CONTAINER_ONLY");
            }

        }

        /// <summary>
        /// Entry point for one request. The request is mutated into handler state here, so one
        /// instance should handle one request at a time.
        /// </summary>
        public JObject processMessage(BrowserSession session, JObject message)
        {
            // Set to the whole request first so that the two getString calls below read methodName
            // and requestId from the top level, not from data. Both are optional at this point.
            this.message = message;
            string methodName = getString("methodName", false);
            string requestId = getString("requestId", false);

            JObject returnMessage = new JObject();

            // Only these two methods may run before the session is open. A null methodName is not
            // in the list, so it is rejected while the session is closed.
            List<string> preOpenMethods = new List<string>{
                "pre-open-session",
                "open-session",
            };

            JToken body;
            try
            {
                if (!session.isOpen && !preOpenMethods.Contains(methodName))
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_OPEN_SESSION), S.ERROR_LITERAL.SESSION_NOT_OPENED);
                }
                this.session = session;
                // From here on the helpers read the data object. If the request has no data, the
                // cast yields null and every required parameter then fails with ERR_NO_PARAMETER;
                // a data value that is not an object fails the cast and is reported as
                // INTERNAL_ERROR.
                this.message = (JObject)message["data"];
                this.methodName = methodName;
                body = doProcessMessage();
            }
            catch (Exception ex)
            {
                // A GARDELIX error passes its own message and code through. Any other exception is
                // reported with its full ToString text and code INTERNAL_ERROR, and only these are
                // logged.
                string error = ex is GARDELIXException ? ex.Message : ex.ToString();
                GARDELIXException iex = ex as GARDELIXException;
                string errorCode = iex != null ? iex.Code : S.ERROR_LITERAL.INTERNAL_ERROR;

                if (!(ex is GARDELIXException))
                {
                    Shared.Log(ex);
                }

                JObject jerr = new JObject
                {
                    {"message", error},
                       {"code", errorCode},
                };

                body = new JObject
                {
                    {"error", jerr},
                };
            }

            returnMessage.Add("sessionId", session.id);
            returnMessage.Add("requestId", requestId);
            returnMessage.Add("methodName", methodName);

            // A handler result that is an object with an error key is treated the same as a caught
            // exception. Example: a body of {error:{message,code}} gives an envelope with hasError
            // true and data set to the inner error object, not the whole body.
            JObject jobj = body as JObject;

            if (jobj != null && jobj.ContainsKey("error"))
            {
                returnMessage["hasError"] = true;
                returnMessage["data"] = jobj["error"];
                return returnMessage;
            }

            returnMessage.Add("data", body);

            return returnMessage;
        }

        /// <summary>
        /// Runs with session, message and methodName already set. Its return value becomes the
        /// response's data, and any exception it throws becomes an error envelope.
        /// </summary>
        public abstract Newtonsoft.Json.Linq.JToken doProcessMessage();
    }


    /// <summary>
    /// Refreshes the key list through the session, then reads the static BrowserSession.keys
    /// dictionary, which is shared across sessions. Null entries are skipped, and the result is
    /// {KEYS:[...]} holding each key's JsonValue.
    /// </summary>
    [SessionMethod("enumerate-keys")]
    class EnumerateKeys : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JArray arr = new JArray();

            session.EnumerateKeys();
            foreach (var key in BrowserSession.keys.Values)
            {
                if (key == null) continue;
                arr.Add(key.JsonValue);
            }

            var jo = new JObject
            {  
                {"KEYS", arr},
            };

            return jo;
        }
    }

    /// <summary>
    /// Builds a certificate request. It resolves the subject name and the crypto provider, keeps
    /// them in a password context for the length of the call, asks for a password and returns
    /// whatever CreateCSRWithPassword produces.
    /// </summary>
    [SessionMethod("create-csr")]
    internal class CreateCSR : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string name = getString("GARDELIX_USER_NAME", false);
            // Without GARDELIX_USER_NAME, all three name parts become required. Example: " Lname
            // ", "Fname" and "" give "Lname Fname " before the final Trim, and "Lname Fname" after
            // it.
            if (name == null)
            {
                string sn = getString("GARDELIX_USER_LNAME");
                string gn = getString("GARDELIX_USER_FNAME");
                string mn = getString("GARDELIX_USER_MNAME");

                name = (sn.Trim() + " " + gn.Trim() + " " + mn.Trim()).Trim();
            }
            string csr = getString("GARDELIX_CSR_DATA");

            GARDELIX.CryptoProviders.Common.CsrData data = GARDELIX.CryptoProviders.Common.CsrData.FromString(csr);

            string cryptoProvider = getString("cryptoProvider");

            GARDELIX.CryptoProviders.Common.CryptoProviderType type;
            // An alias that maps to NO_PROVIDER is rejected. When the alias is missing, type keeps
            // the enum's default value, and the check below sees that value.
            GARDELIX.Data.CryptoRegistry.Aliases.TryGetValue(cryptoProvider, out type);
            if (GARDELIX.CryptoProviders.Common.CryptoProviderType.NO_PROVIDER == type)
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UNKNOWN_CRYPTOPROVIDER), S.ERROR_LITERAL.UNKNOWN_CRYPTO_PROVIDER);
            }

            string passwordContextId = session.NewPasswordContext(UserId, name, data, type);

            PasswordContext pc = session.GetPasswordContext(passwordContextId);

            try
            {
                // The password prompt gets a deadline three minutes after the local current time.
                session.CreateCSRAskPassword(pc, DateTime.Now.AddMinutes(3));
                return session.CreateCSRWithPassword(pc, false);
            }
            finally
            {
                // Done in finally, so the context is dropped whether the password step succeeds,
                // times out or throws.
                session.RemovePasswordContext(pc);
            }
        }
    }
    [SessionMethod("finalize-key")]
    class FinalizeKey : BrowserSessionMethod
    {
        /// <summary>
        /// Takes a PEM certificate, turns it into DER bytes with the CERTIFICATE label, and hands
        /// those bytes to the session together with the required user id; the reply is an empty
        /// object.
        /// </summary>
        public override JToken doProcessMessage()
        {
            String certificate = getString("certificate", true);
            byte[] certData = GARDELIX.CryptoProviders.Common.Utils.pem2der(certificate, "CERTIFICATE");

            session.FinalizeKey(UserId, certData);

            return new JObject();
        }

    }

    [SessionMethod("pre-open-session")]
    class PreOpenSession : BrowserSessionMethod
    {
        /// <summary>
        /// First step of the handshake. It refuses an already open session, sets the interface
        /// language, issues a fresh session token and returns that token together with the version
        /// information.
        /// </summary>
        public override JToken doProcessMessage()
        {
            if (session.isOpen)
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_SESSION_ALREADY_OPEN), "SESSION_ALREADY_OPEN");
            }
            // Example: "en" is upper-cased to "EN" and parses to Language.EN. A missing value,
            // text that does not parse, or NO_LANGUAGE all fall back to RU.
            string language = getString("interface-language", false)?.ToUpper();
            Language lang;

            if (!Enum.TryParse(language, out lang) || lang == Language.NO_LANGUAGE)
                lang = Language.RU;

            Shared.Log($"Переключаюсь на язык {lang}");
            // Sets the language for the whole process. LS reads it, so every later message, for
            // any session, uses this language.
            LocalizableForm.SetLanguage(lang);

            // open-session accepts only this token, echoed inside its signed data, so each
            // pre-open-session makes any earlier token useless.
            session.GenerateNewSessionToken();
            return new JObject
            {
                {"token", session.sessionToken},
                {"version", Shared.Version},
                {"have_update", Shared.UpdateVersion},
            };
        }
    }

    [SessionMethod("open-session")]
    class OpenSession : BrowserSessionMethod
    {
        /// <summary>
        /// Second step of the handshake. It verifies the signed payload and the token issued by
        /// pre-open-session, then opens the session with the update and config settings taken from
        /// that payload.
        /// </summary>
        public override JToken doProcessMessage()
        {
            try
            {
                string signedData = getString("signedData");
                string signature = getString("signature");

                // The token, config and update fields are taken from the signed JSON, so they are
                // covered by the signature. passwordPolicy is read from the outer request data.
                JObject sdobj = JsonConvert.DeserializeObject(signedData) as JObject;
                // token is required in the signed object. The three update fields are optional and
                // stay null when absent.
                string token = getString("token", true, sdobj);
                string updateVersion = getString(S.PARAM.JSON_PARAM_UPDATE_TO, false, sdobj);
                string urlUpdate = getString(S.PARAM.JSON_PARAM_URL, false, sdobj);
                string updateHash = getString(S.PARAM.JSON_PARAM_HASH, false, sdobj);

                bool denyRTECP2 = false;
                bool denyPreview = false;

                JObject passwordPolicy = getObject(S.CONFIG.PASSWORD_POLICY, false);

                // config is Base64 of UTF-8 JSON. A missing or malformed config is swallowed here,
                // and both deny flags then stay false.
                try
                {
                    JObject config = JsonConvert.DeserializeObject(System.Text.Encoding.UTF8.GetString(GARDELIX.CryptoProviders.Common.Utils.Base64Decode(getString("config", false, sdobj)))) as JObject;
                    denyRTECP2 = getBool(S.CONFIG.DENY_RT_ECP_2, false, config);
                    denyPreview = getBool(S.CONFIG.DISABLE_PREVIEW_FORM, false, config);

                }
                catch
                {
                }


                bool ok;

                try
                {
                    // The signature is checked over the exact signedData string as received, not
                    // over the reparsed object.
                    ok = Shared.CheckSignature(signature, signedData);
                }
                catch (Exception ex)
                {
                    throw new GARDELIXException(string.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_SIGNATURE), ex.Message));
                }

                // The token must equal the one issued by the latest pre-open-session call on this
                // session.
                if (!ok || token == null || !token.Equals(session.sessionToken))
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_OPEN_SESSION));
                }
                // Settings handed to session.OpenSession. The two deny flags are always set, while
                // the update fields may hold null.
                var jObject = new JObject();
                {
                    jObject.Add(S.PARAM.JSON_PARAM_UPDATE_TO, updateVersion);
                    jObject.Add(S.PARAM.JSON_PARAM_URL, urlUpdate);
                    jObject.Add(S.PARAM.JSON_PARAM_HASH, updateHash);
                    jObject.Add(S.CONFIG.DENY_RT_ECP_2, denyRTECP2);
                    jObject.Add(S.CONFIG.DISABLE_PREVIEW_FORM, denyPreview);
                };

                if (passwordPolicy != null)
                {
                    jObject.Add(S.CONFIG.PASSWORD_POLICY, passwordPolicy);
                }
                session.OpenSession(jObject);

                return new JObject();
            }
            catch
            {
                // Every failure above, including the signature and token checks, is replaced by
                // ERR_SESSION_PARAMS, so the specific reason is not passed on to the caller.
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_SESSION_PARAMS));
            }
        }
    }

    [SessionMethod("close-session")]
    class CloseSession : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // Requires an open session, because processMessage lets only pre-open-session and
            // open-session through when the session is closed.
            session.CloseSession();

            return new JObject();
        }
    }

    class SessionMethods_loc
    {
        internal enum I
        {
            ERR_INCOMPATIBLE_PARAM_TYPE,
            ERR_NO_PARAMETER,
            ERR_NO_OPEN_SESSION,
            ERR_UNKNOWN_CRYPTOPROVIDER,
            ERR_NO_TOKEN_SELECTED,
            ERR_NO_EMPTY_SLOTS,
            ERR_NO_DISK_SELECTED,
            STR_NEW_KEY_CREATION,
            STR_TOKEN_PASSWORD,
            STR_NEW_KEY_PASSWORD,
            STR_OLD_KEY_PASSWORD,
            ERR_FAILED_TO_DELETE_KEY,
            ERR_KEY_NOT_FOUND,
            STR_IMPORT_KEY,
            STR_SELECT_DIRECTORY,
            ERR_USER_REFUSED,
            ERR_NO_KEY_IN_DIR,
            ERR_CONFIG_NO_ID,
            ERR_UNSUPP_CRYPTOPROVIDER,
            ERR_ALREADY_AVAILABLE,
            ERR_UNSUPP_METHOD,
            ERR_INVALID_SIGNATURE,
            ERR_OPEN_SESSION,
            ERR_SESSION_PARAMS,
            ERR_SESSION_ALREADY_OPEN,
            ERR_USER_REFUSED_1C,
            ERR_INCORRECT_SIGNATURE,
            ERR_INVALID_TOKEN,
            ERR_UPDATING_CA,
            ERR_UPDATING_CRLS,
            ERR_INVALID_FORMAT,
            ERR_NO_PASSWORD_CONTEXT,
        }

        static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>> {
            {Language.RU, new Dictionary<I, string>{
				{I.ERR_INCOMPATIBLE_PARAM_TYPE, "Несовместимый тип параметра {0}"},
				{I.ERR_NO_PARAMETER, "В параметре запроса отсутствует {0}"},
				{I.ERR_NO_OPEN_SESSION, "Сессия не открыта"},
				{I.ERR_UNKNOWN_CRYPTOPROVIDER, "Неизвестный крипто провайдер"},
				{I.ERR_NO_TOKEN_SELECTED, "Пользователь не выбрал токен"},
				{I.ERR_NO_EMPTY_SLOTS, "На токене нет свободных слотов для нового ключа"},
				{I.ERR_NO_DISK_SELECTED, "Пользователь не выбрал диск для ключа"},
				{I.STR_NEW_KEY_CREATION, "Создание нового ключа ЭП"},
				{I.STR_TOKEN_PASSWORD, "Пароль доступа к токену"},
				{I.STR_NEW_KEY_PASSWORD, "Пароль нового ключа ЭП"},
				{I.STR_OLD_KEY_PASSWORD, "Пароль старого ключа ЭП"},
				{I.ERR_FAILED_TO_DELETE_KEY, "Не удалось удалить ключ с идентификатором {0}"},
				{I.ERR_KEY_NOT_FOUND, "Указанный ключ отсутствует"},
				{I.STR_IMPORT_KEY, "Импорт ключа ЭП"},
				{I.STR_SELECT_DIRECTORY, "Выберите или укажите каталог, в котором находится существующий ключ ЭП"},
				{I.ERR_USER_REFUSED, "Пользователь отказался от импорта"},
				{I.ERR_NO_KEY_IN_DIR, "В выбранном каталоге нет ключа ЭП"},
				{I.ERR_CONFIG_NO_ID, "Ошибка при чтении параметров, не указан идентификатор ключа"},
				{I.ERR_UNSUPP_CRYPTOPROVIDER, "Неподдерживаемый тип криптопровайдера {0}"},
				{I.ERR_ALREADY_AVAILABLE, "Выбранный ключ уже доступен для использования на этом компьютере"},
				{I.ERR_UNSUPP_METHOD, "Неподдерживаемый метод"},
				{I.ERR_INVALID_SIGNATURE, "Ошибка проверки подписи: {0}"},
				{I.ERR_OPEN_SESSION, "Ошибка установления сессии"},
				{I.ERR_SESSION_PARAMS, "Ошибка параметров сессии"},
				{I.ERR_SESSION_ALREADY_OPEN, "Сессия уже открыта"},
				{I.ERR_USER_REFUSED_1C, "Пользователь отказался от выбора каталога"},
				{I.ERR_INCORRECT_SIGNATURE, "Подпись не верна"},
				{I.ERR_INVALID_TOKEN, "Неверный токен"},
				{I.ERR_UPDATING_CA, "Ошибка обновления сертификатов УЦ"},
				{I.ERR_UPDATING_CRLS, "Ошибка обновления списка отмены сертификатов УЦ"},
				{I.ERR_INVALID_FORMAT, "Неверный формат"},
				{I.ERR_NO_PASSWORD_CONTEXT, "Не заполнен служебный контекст"},
			}
            },
            {Language.EN, new Dictionary<I, string>{
                {I.ERR_INCOMPATIBLE_PARAM_TYPE, "Incompatible parameter type {0}"},
                {I.ERR_NO_PARAMETER, "Missing {0} in request parameter"},
                {I.ERR_NO_OPEN_SESSION, "Session is not opened"},
                {I.ERR_UNKNOWN_CRYPTOPROVIDER, "Unknown crypto provider"},
                {I.ERR_NO_TOKEN_SELECTED, "The user has not selected a token"},
                {I.ERR_NO_EMPTY_SLOTS, "There are no free slots on the token for a new key"},
                {I.ERR_NO_DISK_SELECTED, "The user has not selected a disk for the key"},
                {I.STR_NEW_KEY_CREATION, "Creating a new digital signature key"},
                {I.STR_TOKEN_PASSWORD, "Token access password"},
                {I.STR_NEW_KEY_PASSWORD, "Password for the new key"},
                {I.STR_OLD_KEY_PASSWORD, "Password for the old key"},
                {I.ERR_FAILED_TO_DELETE_KEY, "Unable to delete key with ID {0}"},
                {I.ERR_KEY_NOT_FOUND, "The specified key is missing"},
                {I.STR_IMPORT_KEY, "Importing a digital signature key"},
                {I.STR_SELECT_DIRECTORY, "Select or specify the directory with the existing key"},
                {I.ERR_USER_REFUSED, "The user refused to import"},
                {I.ERR_NO_KEY_IN_DIR, "There is no key in the selected directory"},
                {I.ERR_CONFIG_NO_ID, "Error reading parameters, key identifier not specified"},
                {I.ERR_UNSUPP_CRYPTOPROVIDER, "Unsupported crypto provider type {0}"},
                {I.ERR_ALREADY_AVAILABLE, "The selected key is already available for use on this computer"},
                {I.ERR_UNSUPP_METHOD, "Unsupported method"},
                {I.ERR_OPEN_SESSION, "Error establishing session"},
                {I.ERR_INVALID_SIGNATURE, "Signature verification error: {0}"},
                {I.ERR_SESSION_PARAMS, "Session parameters error"},
                {I.ERR_SESSION_ALREADY_OPEN, "The session is already open"},
                {I.ERR_USER_REFUSED_1C, "The user has declined to select a directory"},
                {I.ERR_INCORRECT_SIGNATURE, "Incorrect signature"},
                {I.ERR_INVALID_TOKEN, "Incorrect token"},
                {I.ERR_UPDATING_CA, "Error updating CA certificates"},
                {I.ERR_UPDATING_CRLS, "Error updating certificate revocation lists"},
                {I.ERR_INVALID_FORMAT, "Invalid format"},
                {I.ERR_NO_PASSWORD_CONTEXT, "The system context is not opened"},
            }
            },
        };



        /// <summary>
        /// NO_LANGUAGE falls back to RU. Any other language value is used directly as a key into
        /// strings.
        /// </summary>
        public static string LS(I id)
        {
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }
    }

    [SessionMethod("start-update")]
    class StartUpdate : BrowserSessionMethod
    {
        /// <summary>
        /// Calls UpdateManager.StartUpdate and reports status "exit" to the caller; it needs an
        /// open session like the other methods.
        /// </summary>
        public override JToken doProcessMessage()
        {
            var result = new JObject();

            UpdateManager.StartUpdate();

            result.Add("status", "exit");

            return result;
        }
    }

    [SessionMethod("update-crl")]
    class UpdateCRLs : BrowserSessionMethod
    {
        /// <summary>
        /// Verifies the signed payload and the session token, then writes each CRL into the CA
        /// registry key as the CRL bytes plus a SHA-1 hash of its DER form. Plain Base64 CRLs and
        /// zipped ones are both accepted.
        /// </summary>
        public override JToken doProcessMessage()
        {
            string signedData = getString("signedData");
            string signature = getString("signature");
            JObject sdobj;
            string token;

            try
            {

                // If signedData is not a JSON object, sdobj is null and the token read throws.
                // Every failure in this block, including a bad signature or token, becomes
                // ERR_UPDATING_CRLS.
                sdobj = JsonConvert.DeserializeObject(signedData) as JObject;

                if (!Shared.CheckSignature(signature, signedData))
                {
                    throw new Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INCORRECT_SIGNATURE));
                }
                token = sdobj["token"].Value<string>();

                if (session.sessionToken != token)
                {
                    throw new Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_TOKEN));
                }


            }
            catch
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
            }

            JToken crls;
            JToken zip;
            try
            {
                // Both CRLs and CRLs_zip must be present; a missing key makes this block fail with
                // ERR_UPDATING_CRLS.
                crls = sdobj["CRLs"].Value<JToken>();
                zip = sdobj["CRLs_zip"].Value<JToken>();
            }
            catch
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
            }

            using Microsoft.Win32.RegistryKey regkey = GARDELIX.CryptoProviders.Common.Utils.GetCARegistryKey();

            var sha1 = new System.Security.Cryptography.SHA1Managed();

            // Each element must be an object whose first property maps a name to Base64 text. An
            // object with no properties makes First throw, which processMessage reports as
            // INTERNAL_ERROR.
            foreach (var crl in crls)
            {
                if (crl as JObject == null)
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CRLS));
                }

                // The property name becomes the registry value prefix. Example: {"ca1":"..."}
                // writes ca1.crl with the decoded bytes and ca1.crl.sha1 with the hash.
                var prop = (crl as JObject).Properties().First();

                // The decoded bytes are PEM text. The raw PEM is stored, while the hash is taken
                // over the DER form of the same CRL.
                byte[] pem = System.Convert.FromBase64String(prop.Value.ToString());

                // An empty CRL is skipped, leaving any earlier registry values under that name
                // unchanged.
                if (pem.Length == 0) continue;

                regkey.SetValue(prop.Name + ".crl", pem);

                byte[] der = GARDELIX.CryptoProviders.Common.Utils.pem2der(System.Text.Encoding.ASCII.GetString(pem), "X509 CRL");
                byte[] hash = sha1.ComputeHash(der);

                regkey.SetValue(prop.Name + ".crl.sha1", GARDELIX.CryptoProviders.Common.Utils.ByteArrayToString(hash));
            }

            foreach (var crl in zip)
            {

                if (!(crl is JObject))
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_FORMAT));
                }

                var prop = (crl as JObject).Properties().First();

                byte[] datazip = System.Convert.FromBase64String(prop.Value.ToString());

                var ms = new System.IO.MemoryStream(datazip);

                // The zip file must resolve inside the current directory. Example: with the base
                // at C:\app\, the name "..\x" resolves to C:\x.zip, which fails the prefix check
                // and throws ERR_INVALID_FORMAT.
                string baseDir = System.IO.Path.GetFullPath(".");
                if (!baseDir.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += System.IO.Path.DirectorySeparatorChar;
                }
                string zipPath = System.IO.Path.GetFullPath(prop.Name + ".zip");
                if (!zipPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_FORMAT));
                }

                // FileMode.Create overwrites an existing file with the same name.
                using (var fs = new System.IO.FileStream(zipPath, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    ms.CopyTo(fs);
                }

                // CopyTo left the stream at its end, so it is rewound before the archive is read
                // from the same bytes.
                ms.Position = 0;
                using Ionic.Zip.ZipFile archive = Ionic.Zip.ZipFile.Read(ms);

                // Only the first entry is used. An archive with no entries makes First throw.
                Ionic.Zip.ZipEntry entry = archive.Entries.First();

                // The buffer is sized from the entry header, and a MemoryStream over a fixed array
                // cannot grow, so extracted output larger than that size throws.
                int entrySize = (int)entry.UncompressedSize;
                byte[] data = new byte[entrySize];

                entry.Extract(new System.IO.MemoryStream(data));

                // An empty entry writes nothing, matching the empty-CRL skip in the first loop.
                if (entrySize > 0)
                {
                    regkey.SetValue(prop.Name + ".crl", data);

                    byte[] der = GARDELIX.CryptoProviders.Common.Utils.pem2der(System.Text.Encoding.ASCII.GetString(data), "X509 CRL");
                    byte[] hash = sha1.ComputeHash(der);

                    regkey.SetValue(prop.Name + ".crl.sha1", GARDELIX.CryptoProviders.Common.Utils.ByteArrayToString(hash));
                }

            }

            return new JObject();
        }
    }



    [SessionMethod("update-ca")]
    class UpdateCAs : BrowserSessionMethod
    {
        /// <summary>
        /// Verifies the signed payload and the token, stores the CA certificates and CRLs it
        /// carries, reports CRLs whose hash differs from the stored one, and deletes registry
        /// values that do not belong to any certificate just stored.
        /// </summary>
        public override JToken doProcessMessage()
        {
            string signedData = getString("signedData");
            string signature = getString("signature");
            JObject sdobj;
            string token;

            try
            {

                sdobj = JsonConvert.DeserializeObject(signedData) as JObject;

                if (!Shared.CheckSignature(signature, signedData))
                {
                    throw new Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INCORRECT_SIGNATURE));
                }

                token = sdobj["token"].Value<string>();

                if (session.sessionToken != token)
                {
                    throw new Exception(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_INVALID_TOKEN));
                }

            }
            catch
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CA));
            }

            // The CAs key is required. Its absence throws ERR_UPDATING_CA before the registry is
            // opened.
            JToken cas;
            if (!sdobj.TryGetValue("CAs", out cas))
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CA));
            }

            using Microsoft.Win32.RegistryKey regkey = GARDELIX.CryptoProviders.Common.Utils.GetCARegistryKey();

            // valids collects the names of stored certificates for the cleanup pass, and keyView
            // collects names whose CRL hash changed.
            List<string> valids = new List<string>();
            JArray keyView = new JArray();

            foreach (var ca in cas)
            {

                if (!(ca is JObject))
                {
                    throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UPDATING_CA));
                }

                IEnumerable<JProperty> prop = ((JObject)ca).Properties();

                JProperty value = prop.ElementAt(0);

                string filename = value.Name;
                string valueData = value.Value.ToString();

                // The name is the text before the first '.'. Example: "root.crl.sha1" gives
                // "root". A filename with no '.' makes IndexOf return -1, and Substring then
                // throws.
                string name = filename.Substring(0, filename.IndexOf('.'));

                // A certificate counts as valid only when its decoded data is non-empty.
                if (filename.EndsWith(".pem"))
                {
                    byte[] data = System.Convert.FromBase64String(valueData);
                    if (data.Length != 0)
                    {
                        regkey.SetValue(filename, data);
                        valids.Add(name);
                    }
                }
                // This is a separate check from the .pem one above. A name ending in ".crl.sha1"
                // does not end in ".crl", so it falls through to the hash branch.
                if (filename.EndsWith(".crl"))
                {
                    byte[] data = System.Convert.FromBase64String(valueData);
                    if (data.Length != 0)
                    {
                        regkey.SetValue(filename, data);
                    }
                }
                else if (filename.EndsWith(".crl.sha1"))
                {
                    // Hashes are compared, not written. When the stored hash is missing or differs
                    // from the one sent, the name is added to keys, and a name can appear more
                    // than once.
                    var oldHash = regkey.GetValue(filename) as string;

                    if (oldHash == null || !oldHash.Equals(valueData))
                    {
                        keyView.Add(name);
                    }
                }


            }

            // Deletes every value in the key, whatever its suffix, whose prefix is not in valids.
            // Example: the registry holds a.pem, a.crl and c.pem, and the payload stores only
            // a.pem, so c.pem is deleted while both a values stay.
            foreach (var key in regkey.GetValueNames())
            {
                string name = key.Substring(0, key.IndexOf('.'));
                if (!valids.Contains(name))
                {
                    regkey.DeleteValue(key);
                }
            }

            // Returns the current session token with the names whose CRL hashes did not match.
            return new JObject
            {
                {"token", session.sessionToken},
                {"keys", keyView},
            };
        }

    }
}
