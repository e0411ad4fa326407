/*
 * Checks the inputs for a certificate request and stores them in a new password context for the
 * current UserId, returning its CONTEXT_ID. The stored inputs are the user name, the parsed
 * GARDELIX_CSR_DATA and the crypto provider type found from its alias.
 */
using Newtonsoft.Json.Linq;
using System;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    [SessionMethod("prepare-csr")]
    class PrepareCSR : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string UserName = getString("GARDELIX_USER_NAME", false);
            if (UserName == null)
            {
                string lastName = getString("GARDELIX_USER_LNAME", true);
                string firstName = getString("GARDELIX_USER_FNAME", true);
                string middleName = getString("GARDELIX_USER_MNAME", true);

                // Without GARDELIX_USER_NAME all three name parts are required; each part is
                // trimmed, the parts are joined by spaces, and the outer Trim drops the gap an
                // empty part leaves, e.g. " A ", "B", "" gives "A B".
                UserName = (lastName.Trim() + " " + firstName.Trim() + " " + middleName.Trim()).Trim();
            }

            string strCsrData = getString("GARDELIX_CSR_DATA", true);

            CsrData cd = CsrData.FromString(strCsrData);

            // CSR data is parsed before the provider alias is checked, so malformed data fails
            // first.
            String CryptoProviderAlias = getString("cryptoProvider", true);

            CryptoProviderType Provider;
            CryptoRegistry.Aliases.TryGetValue(CryptoProviderAlias, out Provider);

            // давайте проверим, что параметры валидны
            if (Provider == CryptoProviderType.NO_PROVIDER)
            {
                throw new GARDELIXException(SessionMethods_loc.LS(SessionMethods_loc.I.ERR_UNKNOWN_CRYPTOPROVIDER), S.ERROR_LITERAL.UNKNOWN_CRYPTO_PROVIDER);
            }

            return new JObject
            {
                {"CONTEXT_ID", session.NewPasswordContext(UserId, UserName, cd, Provider) }
            };
        }
    }
}
