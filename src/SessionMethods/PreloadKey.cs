/*
 * Creates a password context for the current UserId with both boolean flags false, and returns its
 * id as CONTEXT_ID for use by later password requests.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Подготовить контекст пароля для загрузки ключа
    /// </summary>
    [SessionMethod("preload-key")]
    class PreLoadKey : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject result = new JObject()
            {
                {"CONTEXT_ID", session.NewPasswordContext(UserId, false, false) }
            };
            return result;
        }
    }
}
