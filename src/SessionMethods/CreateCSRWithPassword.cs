/*
 * Creates a certificate request using the password context named by CONTEXT_ID, which must exist
 * and hold a password; either failure raises the localized no-context error. The session's result
 * is returned as the response as is.
 */
using Newtonsoft.Json.Linq;
using System;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Подготовить и записать на токен запрос сертификата
    /// </summary>
    [SessionMethod("create-csr-with-password")]
    class CreateCSRWithPassword : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string ContextId = getString("CONTEXT_ID", true);
            var PasswordContext = session.GetPasswordContext(ContextId);

            if (PasswordContext == null)
            {
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);

            }
            if(PasswordContext.Password == null)
            {
                Shared.Log("В контексте нет пароля");
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }
            bool WeakPassword = getBool("WEAK_PASSWORD", true);
            try
            {
                // The return value is computed before the finally block runs, so the context is
                // removed after CreateCSRWithPassword finishes, and also when it throws.
                return session.CreateCSRWithPassword(PasswordContext, WeakPassword);
            }
            finally
            {
                session.RemovePasswordContext(PasswordContext);
            }
        }
    }
}
