/*
 * Lets the session choose a crypto provider for the current UserId from the required
 * GARDELIX_CRYPTO_PROVIDERS array, and returns the alias of the chosen type as cryptoProvider.
 */
using Newtonsoft.Json.Linq;
using System.Linq;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;

namespace GARDELIX.SessionMethods
{
    /// <summary>
    /// Выбрать токен, на котором будет записан ключ
    /// </summary>
    [SessionMethod("select-provider")]
    public class SelectProvider : BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var providers = getArray("GARDELIX_CRYPTO_PROVIDERS", true);

            CryptoProviderType cryptoProviderType = session.SelectCryptoProvider(UserId, providers);

            JObject jsonResult = new JObject();
            // This is a reverse lookup: the first alias whose type matches wins, and if none
            // matches, FirstOrDefault yields a default pair whose Key is null, so cryptoProvider
            // is null.
            string providerAlias = CryptoRegistry.Aliases.FirstOrDefault(alias => alias.Value == cryptoProviderType).Key;
            jsonResult.Add("cryptoProvider", providerAlias);

            return jsonResult;
        }
    }
}
