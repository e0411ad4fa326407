/*
 * Walks every key in the shared BrowserSession.keys collection, collects JsonDNAndCertificate from
 * those whose IsUKEP is true, and returns them under "certificates"; with no such key the array is
 * empty.
 */
using Newtonsoft.Json.Linq;

namespace GARDELIX.SessionMethods
{
    // ==============================================
    // Получить поля сертификатов УКЭП
    // ==============================================
    [SessionMethod("get-certificate-fields")]
    class GetCertificateFields : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject result = new JObject();
            JArray certificates = new JArray();

            foreach (KeyInstance ki in BrowserSession.keys.Values)
            {
                if (ki.IsUKEP)
                {
                    certificates.Add(ki.JsonDNAndCertificate);
                }
            }
            result.Add("certificates", certificates);

            return result;
        }
    }
}
