/*
 * Loads a key using the password context named by CONTEXT_ID and the required WEAK_PASSWORD flag,
 * then answers with the DN of session.activeKey's certificate and its KEY_ID. A missing context,
 * or one without a password, raises the localized no-context error.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using GARDELIX.CryptoProviders.Common;


namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Загрузить ключ с паролем, полученным предыдущим запросом.
    /// После вызова этого метода контекст пароля удаляется
    /// </summary>
    [SessionMethod("load-key-with-password")]
    class LoadKeyWithPassword : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string ContextId = getString("CONTEXT_ID", true);
            var PasswordContext = session.GetPasswordContext(ContextId);
            if(PasswordContext == null)
            {
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }

            if (PasswordContext.Password == null)
            {
                Shared.Log("В контексте нет пароля");
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);

            }
            bool WeakPassword = getBool("WEAK_PASSWORD", true);
            try
            {
                session.LoadKeyWithPassword(PasswordContext, WeakPassword);
            }
            finally
            {
                // Removal runs on success and failure alike; if loading throws, the response below
                // is never built.
                session.RemovePasswordContext(PasswordContext);
            }
            CertificateParser cp = new CertificateParser(session.activeKey.Certificate);
            // cp.DN is spliced in as the body of a JSON array under an unquoted DN name, which
            // Json.NET accepts, so its text must already be a list of JSON values that become the
            // array's elements.
            JObject result = JsonConvert.DeserializeObject<JObject>("{DN:[" + cp.DN + "]}");
            result.Add("KEY_ID", session.activeKey.Container.KeyId);
            return result;
        }
    }
}
