using System.Collections.Generic;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// One crypto provider: key generation, requests, signing, passwords and key storage. Init
    /// throws when the provider cannot be used on this machine.
    /// </summary>
    public interface ICryptoProvider
    {
        CryptoProviderInfo Info { get; }
        void Init();
        void Done();
        void GenerateKeyPair(CryptoContext context);
        /// <summary>DER encoded PKCS#10 request</summary>
        byte[] MakeCertificateRequest(CryptoContext context);
        byte[] SignData(CryptoContext context, byte[] data);
        bool CheckPassword(CryptoContext context, bool newKey = false);
        void ChangePrivateKeyPassword(CryptoContext context);
        void StoreCertificate(CryptoContext context, byte[] certificate);
        bool ImportExistingKey(KeyConfig config);
        bool CheckCryptoContainerAvailable(CryptoContext context);
        void DeleteKey(CryptoContext context);
        List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts);
        void SaveMetadata(CryptoContext context, byte[] data);
        byte[] LoadMetadata(CryptoContext context);
        void TokenPluggedIn(PhysicalToken physicalToken);
        void TokenRemoved(PhysicalToken physicalToken);
        List<string> Enumerate();
    }
}
