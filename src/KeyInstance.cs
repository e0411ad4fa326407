/*
 * Wraps one signing key: a crypto container, the provider for its type, a CryptoContext built over
 * that container, and the key's X.509 certificate when one can be loaded. Each constructor fills
 * these from a different source (a UKEP certificate, an existing container, or a physical token's
 * metadata) and then derives Status and Enabled from the certificate's validity. CheckPassword
 * puts the password into the shared Context, which Sign and StoreCertificate later pass to the
 * provider. The two JSON properties turn container fields and certificate details into objects for
 * the client.
 */
using System;
using System.Windows.Forms;
using System.Security.Cryptography.X509Certificates;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.Data;
using GARDELIX.Tokens;
using GARDELIX.Passwords;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX
{
    public class KeyInstance
    {
        /// <summary>
        /// Builds a key from a certificate alone, but assigns members only when isUKEP is true. It
        /// is the only constructor that sets Config. The container uses Config's KeySerial with
        /// slot 0 and takes its user fields from Config.
        /// </summary>
        public KeyInstance(X509Certificate2 certificate, bool isUKEP = false)
        {
            // implemented only for UKEP
            // т.е. не инициализация не УКЕП ключей не должна вызывать данный конструктор
            if (isUKEP)
            {
                Config = new KeyConfig(certificate);
                Enabled = false;

                
                CryptoProvider = CryptoRegistry.GetInstance(CryptoProviderType.UKEP);

                // создаем экземпляр контейнера
                Container = new CryptoContainer(CryptoProviderType.UKEP, Config.KeySerial, 0)
                {
                    // с другого источника получаем идентификатор пользователя
                    UserId = Config.KeyId,
                    UserName = Config.UserName,
                    Organization = Config.Parser.Organization,
                    // установка сертификата
                    Certificate = certificate.RawData
                };

                Context = new CryptoContext(Container);
                Certificate = certificate;
                Parser = new CertificateParser(certificate);
                IsUKEP = true;

                // The checks run in order and each one overwrites Status. A valid certificate ends
                // with OK and Enabled true, while expired or not-yet-valid ones leave Enabled
                // false.
                if (Parser.Expired) { Status = "Expired"; }
                if (Parser.NotYetValid) { Status = "NotYetValid"; }
                if (Parser.Valid) { Enabled = true; Status = "OK"; }
            }
        }

        public KeyInstance(CryptoContainer cryptoContainer)
        {
            Enabled = false;
            // A null Status means no problem has been found yet. The try and catch only ever set a
            // failure value, and the check after them turns a remaining null into OK.
            Status = null;

            Container = cryptoContainer;
            IsUKEP = cryptoContainer.Type == CryptoProviderType.UKEP;
            CryptoProvider = CryptoRegistry.GetInstance(cryptoContainer.Type);
            Context = new CryptoContext(cryptoContainer);

            // попытка инициализировать сертификат
            // иногда сертификат у контейнера отсутствует
            try
            {
                // Any failure here, such as missing or unparsable certificate bytes, is caught and
                // reported as NoCertificate. Certificate and Parser are then left null.
                Certificate = new X509Certificate2(cryptoContainer.Certificate);
                Parser = new CertificateParser(Certificate);

                if (Parser.Expired) { Status = "Expired"; }
                if (Parser.NotYetValid) { Status = "NotYetValid"; }
            }
            catch
            {
                Certificate = null;
                Status = "NoCertificate";
            }

            if (Status == null) { Enabled = true; Status = "OK"; }

            // фиксим недостающий параметр организации если так оказалось
            if (Container.Organization == null && Parser?.Organization != null)
            {
                Container.Organization = Parser.Organization;
                // UKEP containers get the organization only in memory, while other container types
                // also call Persist.
                if (!IsUKEP) { Container.Persist(); }
            }
        }

        /// <summary>
        /// Builds a key for one user on a physical token. The token supplies the key metadata, and
        /// the registry returns the matching container, creating it if needed, under the token's
        /// provider type and serial.
        /// </summary>
        public KeyInstance(PhysicalToken physicalToken, string userId)
        {
            Enabled = false;
            Status = null;

            var kmd = physicalToken.GetKeyMetadata(userId);
            Container = CryptoRegistry.GetOrCreateContainer(physicalToken.CryptoProvider.Info.Type, physicalToken.Serial, kmd, userId);
            CryptoProvider = physicalToken.CryptoProvider;
            Context = new CryptoContext(Container);

            // попытка инициализировать сертификат
            // иногда сертификат у контейнера отсутствует
            try
            {
                // The metadata holds the certificate as Base64, so a bad or absent value throws
                // inside the try and yields NoCertificate.
                Certificate = new X509Certificate2(Convert.FromBase64String(kmd.Certificate));
                Parser = new CertificateParser(Certificate);

                if (Parser.Expired) { Status = "Expired"; }
                if (Parser.NotYetValid) { Status = "NotYetValid"; }
            }
            catch
            {
                Certificate = null;
                Status = "NoCertificate";
            }

            if (Status == null) { Enabled = true; Status = "OK"; }
        }

        public void StoreCertificate(byte[] certificate)
        {
            Shared.Log($"Ключ({Container.Serial}:{Container.Slot}), сохранение сертификата, context: {(Context == null ? "(null)" : "not null")}");
            // null это ок
            CryptoProvider.StoreCertificate(Context, certificate);
        }

        /// <summary>
        /// The password stays on the shared Context after the check, and later Sign and
        /// StoreCertificate calls pass that same Context to the provider. newKey is forwarded
        /// unchanged.
        /// </summary>
        public bool CheckPassword(MaskedBuffer password, bool newKey = false)
        {
            Context.Password = password;
            return CryptoProvider.CheckPassword(Context, newKey);
        }

        /// <summary>
        /// Identity and status are always included, while certificate-derived fields appear only
        /// when the container has a KeyId.
        /// </summary>
        public JObject JsonValue
        {
            get
            {
                var result = new JObject();
                result.Add("USER_ID", Container.UserId);
                result.Add("USER_NAME", Container.UserName);
                result.Add("ORGANIZATION", Container.Organization);

                result.Add("requestId", Container.RequestId);
                result.Add("status", Status);

                // A key with a KeyId but no loaded certificate gives null dates.
                if (Container.KeyId != null)
                {
                    // когда пользователь отказывается от импорта, ключ не инициализируется
                    result.Add("keyId", Container.KeyId);
                    result.Add("notBefore", Certificate?.NotBefore);
                    result.Add("notAfter", Certificate?.NotAfter);
                    result.Add("OGRN", OGRN);
                    result.Add("OGRNIP", OGRNIP);
                }

                // This name marks a key whose import has not been done; the client is told an
                // import is needed.
                if (Container.UserName == Shared.STR_METADATA_IMPORT_REQUIRED)
                {
                    result.Add("importRequired", true);
                }

                if (IsUKEP)
                {
                    result.Add("ukep", true);
                }

                return result;
            }
        }


        /// <summary>
        /// Null whenever no certificate could be loaded, which is why the properties built on it
        /// use ?. and yield null.
        /// </summary>
        private protected CertificateParser Parser;

        /// <summary>
        /// Unlike JsonValue, this reads NotBefore, NotAfter and RawData straight from Certificate,
        /// so a loaded certificate is needed. The DN string is spliced between brackets into JSON
        /// text and parsed, so it must already be valid array content.
        /// </summary>
        public JObject JsonDNAndCertificate
        {
            get
            {
                var parser = new CertificateParser(Certificate);
                var result = JsonConvert.DeserializeObject<JObject>("{DN:[" + parser.DN + "]}");

                result.Add("KEY_ID", Container.KeyId);

                if (Container.KeyId != null)
                {
                    // когда пользователь отказывается от импорта, ключ не инициализируется
                    result.Add("notBefore", Certificate.NotBefore);
                    result.Add("notAfter", Certificate.NotAfter);
                }

                result.Add("Issuer", Issuer);
                result.Add("ORGANIZATION", Container.Organization);

                result.Add("CERTIFICATE", Convert.ToBase64String(Certificate.RawData));

                return result;
            }
        }

        public ICryptoProvider CryptoProvider { get; }

        public bool Enabled { get; }

        public string Status { get; }

        /// <summary>
        /// Splits the issuer on commas, trims leading spaces, and returns the first part starting
        /// with O=, minus that prefix and any double quotes. For example, CN=Test CA, O="Test Org"
        /// gives Test Org. The result is null when there is no parser, no issuer or no O= part.
        /// </summary>
        public string Issuer
        {
            get
            {
                if (Parser != null && Parser.Issuer != null)
                {
                    foreach (var line in Parser.Issuer.Split(','))
                    {
                        var value = line.TrimStart();
                        if (value.StartsWith("O="))
                        {
                            return value.Substring(2).Replace("\"", string.Empty);
                        }
                    }
                }

                // остальные случаи
                return null;
            }
        }

        public string NotBefore => Parser?.NotBefore.ToString("yyyy-MM-dd'T'HH:mm:ss");

        public string NotAfter => Parser?.NotAfter.ToString("yyyy-MM-dd'T'HH:mm:ss");

        public bool IsHardware => CryptoProvider.Info.Hardware;

        public string OGRN => Parser?.OGRNValue;

        public string OGRNIP => Parser?.OGRNIPValue;

        public KeyConfig Config { get; }

        public CryptoContext Context { get; }

        public X509Certificate2 Certificate { get; }

        /// <summary>
        /// Signs the inline data and each file separately with the same provider and Context,
        /// storing every signature on its own item. KeyId is stamped on the request even when there
        /// was nothing to sign.
        /// </summary>
        public void Sign(DataToSign dataToSign)
        {
            if (dataToSign.HasContent)
            {
                dataToSign.Signature = CryptoProvider.SignData(Context, dataToSign.Data);
            }

            if (dataToSign.HasFiles)
            {
                foreach (var fileToSign in dataToSign.FilesToSign)
                {
                    fileToSign.Signature = CryptoProvider.SignData(Context, fileToSign.FileData);
                }
            }

            dataToSign.KeyId = Container.KeyId;
        }

        public CryptoContainer Container { get; }

        public bool IsUKEP { get; }
    }
}
