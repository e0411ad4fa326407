/*
 * Deletes the current UserId's key through the session, passing containerOnly unchanged, and
 * returns an empty object on success.
 */
using GARDELIX.CryptoProviders.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Удаляет ключ пользователя
    /// </summary>
    [SessionMethod("delete-key")]
    public class DeleteKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            try
            {
                session.DeleteKey(UserId, containerOnly);
            }
            catch (Exception e)
            {
                // Any failure is logged in full and replaced by the localized delete-failed error,
                // which names UserId and carries DELETE_FAILED.
                Shared.Log(e);
                throw new GARDELIXException(String.Format(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_FAILED_TO_DELETE_KEY), UserId), S.ERROR_LITERAL.DELETE_FAILED);
            }

            return new JObject();
        }
    }
}
