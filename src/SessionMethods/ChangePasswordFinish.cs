/*
 * Completes a password change for the context named by CONTEXT_ID. The context must exist and hold
 * both an old and a new password; each missing case throws the same localized no-context error,
 * and only the log tells which part was absent. The required WEAK_PASSWORD flag goes to the
 * session, and the context is removed whether the change succeeds or throws, so a retry needs a
 * new context. Success returns an empty object.
 */
using Newtonsoft.Json.Linq;
using System;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("change-password-finish")]
    class ChangePasswordFinish : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string ContextId = getString("CONTEXT_ID", true);
            var PasswordContext = session.GetPasswordContext(ContextId);
            if(PasswordContext == null)
            {
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }
            if (PasswordContext.OldPassword == null)
            {
                Shared.Log("В контексте нет старого пароля");
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }
            if(PasswordContext.Password == null)
            {
                Shared.Log("В контексте нет нового пароля");
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }
            bool WeakPassword = getBool("WEAK_PASSWORD", true);

            try
            {
                session.ChangePasswordFinish(PasswordContext, WeakPassword);
            }
            finally
            {
                session.RemovePasswordContext(PasswordContext);
            }
            return new JObject();
            
        }
    }
}
