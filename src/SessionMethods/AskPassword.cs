/*
 * Handles the ask-password request. It finds the password context named by CONTEXT_ID and hands it
 * to one of three session calls, chosen by the context's flags, each with a deadline 50 seconds
 * from now. It then answers with HASH_RESULT, the upper-cased string form of the SHA-256 digest of
 * the context's password as UTF-8. An unknown CONTEXT_ID fails with the localized no-context error
 * before any session call is made.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Security.Cryptography;
using System.Text;
using GARDELIX.CryptoProviders.Common;


namespace GARDELIX.SessionMethods
{
    // ================================================
    // Отправить пароль на токен для возможства
    // загрузить ключ или создать запрос
    // ================================================
    [SessionMethod("ask-password")]
    class AskPassword : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var ContextId = getString("CONTEXT_ID", true);
            var PasswordContext = session.GetPasswordContext(ContextId);
            if(PasswordContext == null)
            {
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_NO_PASSWORD_CONTEXT)), null);
            }
            
            // для обратной регистрации отправим хэш пароля, чтобы можно было проверить, 
            // практически без риска передачи реального пароля
            if(PasswordContext.ChangePassword)
            {
                // ChangePassword is tested first, so a context with both flags set takes the
                // change route, and a context with neither flag goes to the key preload call.
                Shared.Log("change-password-ask");
                session.ChangePasswordAsk(PasswordContext, DateTime.Now.AddSeconds(50));
            }
            else if(PasswordContext.NewPassword)
            {
                Shared.Log("create-csr-ask");
                session.CreateCSRAskPassword(PasswordContext, DateTime.Now.AddSeconds(50));
            }
            else
            {
                Shared.Log("preload-key-ask");
                session.PreLoadKeyAskPassword(PasswordContext, DateTime.Now.AddSeconds(50));
            }
            // Hashing runs after the session call above returns, on whatever Password the same
            // context object holds at that point.
            SHA256Managed SHA256 = new SHA256Managed();
            byte[] bPassword = Encoding.UTF8.GetBytes(PasswordContext.Password.CopyText());
            var result = Utils.ByteArrayToString(SHA256.ComputeHash(bPassword));
            var rnd = new Random();
            // The UTF-8 copy of the password is overwritten with random bytes only after the
            // digest string was built, so the result is unaffected.
            rnd.NextBytes(bPassword);
            return new JObject()
            {
                {"HASH_RESULT", result.ToUpper() }
            };
        }
    }
}
