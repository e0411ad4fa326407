/*
 * Starts a password change for the current UserId and returns the new context's id as CONTEXT_ID,
 * the value that later requests pass back.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Запрос на старт изменения пароля
    /// </summary>
    [SessionMethod("change-password-init")]
    class ChangePasswordInit : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            return new JObject()
            {
                {"CONTEXT_ID", session.ChangePasswordInit(UserId) }
            };
        }

    }
}
