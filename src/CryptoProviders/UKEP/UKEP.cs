using System;
using System.Collections.Generic;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.UKEP
{
    /// <summary>
    /// Keys whose certificate sits with its private key in the user's certificate store
    /// (CurrentUser\My). Such a key has no password of ours, and it can be neither made, imported
    /// nor given a new password here. ActiveCert is set by BrowserSession before the key is used.
    /// </summary>
    public class UKEP : ICryptoProvider
    {
        public static X509Certificate2 ActiveCert;

        public UKEP()
        {
            Info = new CryptoProviderInfo
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.UKEP,
                Name = "УКЭП"
            };
        }

        public CryptoProviderInfo Info { get; }

        /// <summary>
        /// The store must open; otherwise the provider is not available.
        /// </summary>
        public void Init()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
            }
        }

        public void Done()
        {
        }

        /// <summary>
        /// Certificates of the store that carry a private key.
        /// </summary>
        public static List<X509Certificate2> StoreCertificates()
        {
            var result = new List<X509Certificate2>();
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    if (cert.HasPrivateKey)
                        result.Add(cert);
                }
            }
            return result;
        }

        public void GenerateKeyPair(CryptoContext context)
        {
            throw new CryptoProviderException("Создание ключа УКЭП не поддерживается");
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            throw new CryptoProviderException("Создание запроса для ключа УКЭП не поддерживается");
        }

        /// <summary>
        /// Detached PKCS#7 signature by ActiveCert.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            if (ActiveCert == null)
                throw new CryptoProviderException("Сертификат УКЭП не выбран");
            var cms = new SignedCms(new ContentInfo(data), true);
            cms.ComputeSignature(new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, ActiveCert));
            return cms.Encode();
        }

        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            return true;
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            throw new CryptoProviderException("Смена пароля ключа УКЭП не поддерживается");
        }

        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            throw new CryptoProviderException("Сертификат ключа УКЭП хранится в хранилище сертификатов");
        }

        public bool ImportExistingKey(KeyConfig config)
        {
            throw new CryptoProviderException("Импорт ключа УКЭП не поддерживается");
        }

        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return true;
        }

        public void DeleteKey(CryptoContext context)
        {
        }

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            return new List<KeyValuePair<int, byte[]>>();
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            return null;
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
        }

        public void TokenRemoved(PhysicalToken physicalToken)
        {
        }

        public List<string> Enumerate()
        {
            return new List<string>();
        }
    }
}
