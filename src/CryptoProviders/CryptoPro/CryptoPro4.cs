using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Tokens;

namespace GARDELIX.CryptoProviders.CryptoPro
{
    /// <summary>
    /// CryptoPro CSP 4.0 through cpro4.dll. A software provider: the container lives in the
    /// gardelix\containers folder of the disk the user chose (Location), or beside the program.
    /// </summary>
    public class CryptoPro4 : ICryptoProvider
    {
        readonly CryptoProLib lib = new CryptoProLib();

        public CryptoPro4()
        {
            Info = new CryptoProviderInfo
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.CryptoPro_40,
                Name = "КриптоПро CSP 4.0"
            };
        }

        public CryptoProviderInfo Info { get; }

        public void Init()
        {
            if (!lib.CheckVersion())
            {
                throw new CryptoProviderException("СКЗИ КриптоПро CSP 4.0 не установлено");
            }
        }

        public void Done()
        {
        }

        /// <summary>
        /// A bare drive such as "E:" becomes its root; no location means the program's folder.
        /// </summary>
        static string ContainerName(CryptoContainer container)
        {
            string root = container.Location;
            if (string.IsNullOrEmpty(root) || root == ".")
            {
                root = Shared.GetAppPath();
            }
            else if (Regex.IsMatch(root, "^[A-z]:$"))
            {
                root += Path.DirectorySeparatorChar;
            }
            return Path.Combine(root, "gardelix", "containers", container.Serial);
        }

        /// <summary>
        /// The library takes passwords as zero-terminated ASCII.
        /// </summary>
        static byte[] PasswordBytes(MaskedBuffer password)
        {
            return Encoding.ASCII.GetBytes(password.CopyText() + "\0");
        }

        public void GenerateKeyPair(CryptoContext context)
        {
            string name = ContainerName(context.Container);
            Directory.CreateDirectory(Path.GetDirectoryName(name));
            lib.GenerateKeyPair(name, PasswordBytes(context.Password),
                context.CertificateRequestData.KeyParametersId, context.CertificateRequestData.SignatureAlgorithmId);
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            return lib.MakeCertificateRequest(ContainerName(context.Container), context.CertificateRequestData.CsrDataString);
        }

        public byte[] SignData(CryptoContext context, byte[] data)
        {
            return lib.SignData(ContainerName(context.Container), PasswordBytes(context.Password), context.Container.Certificate, data);
        }

        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            return lib.CheckPassword(ContainerName(context.Container), context.Password);
        }

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            lib.ChangePassword(ContainerName(context.Container), PasswordBytes(context.Password), PasswordBytes(context.NewPassword));
        }

        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            lib.StoreCertificate(ContainerName(context.Container), certificate);
            context.Container.Request = null;
            context.Container.Certificate = certificate;
            context.Container.Persist();
        }

        /// <summary>
        /// Registers a container named in a key.cfg: location "disk:&lt;path&gt;", an empty path
        /// meaning the folder of the config file. Without a location the key is already here and
        /// only its ids change, which the caller does.
        /// </summary>
        public bool ImportExistingKey(KeyConfig config)
        {
            if (config.KeyLocation == null)
            {
                return true;
            }
            if (!config.KeyLocation.StartsWith("disk:"))
            {
                throw new CryptoProviderException("У выбранного ключа неподдерживаемый способ хранения");
            }
            string location = config.KeyLocation.Substring(5);
            int.TryParse(config.KeySlot, out int slot);
            var container = new CryptoContainer(CryptoProviderType.CryptoPro_40, config.KeySerial, slot)
            {
                UserId = config.UserId,
                UserName = config.UserName,
                Location = location.Length == 0 ? Path.GetDirectoryName(config.ConfigFileName) : location
            };
            if (!CheckCryptoContainerAvailable(new CryptoContext(container)))
            {
                throw new CryptoProviderException("Ключевой контейнер " + config.KeySerial + " не найден");
            }
            config.KeyLocation = container.Location;
            container.PersistConfig(config);
            CryptoRegistry.AddCryptoContainer(container);
            return true;
        }

        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return Directory.Exists(ContainerName(context.Container));
        }

        public void DeleteKey(CryptoContext context)
        {
            lib.DeleteContainer(ContainerName(context.Container));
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
