/*
 * Implements a disk-based crypto provider on top of a native library wrapper. It creates key
 * containers, generates GOST key pairs, builds certificate requests, stores issued certificates,
 * signs data and imports existing containers. Every operation finds the container directory
 * through location2path. Operations on an existing container first use LoadPSE to confirm that the
 * directory's serial file matches the container serial. Library work is wrapped in
 * PKCS7Init/PKCS7Final with try/finally. Passwords reach the library either as arguments or
 * through two callbacks, which read the newPassword and currentPassword fields; callers set those
 * fields just before registering a callback.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.Passwords;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace GARDELIX.CryptoProviders.MessagePro
{
    public partial class MessagePro : ICryptoProvider
    {
        public CryptoProviderInfo Info { get; }

        /// <summary>
        /// Wrapper over the native library; every provider operation goes through this instance.
        /// </summary>
        Library dll;
        /// <summary>
        /// Keeping the delegates passed to native code in fields stops the garbage collector from
        /// reclaiming them while the library can still call them. Being static, they are replaced
        /// each time a provider is constructed.
        /// </summary>
        static Library.KeysNewPasswordCallbackFun keysNewPasswordCallbackFun;
        static Library.KeysPasswordCallbackFun keysPasswordCallbackFun;
        /// <summary>
        /// The working directory at construction; Init looks here for the library file and its
        /// signature file.
        /// </summary>
        string dllLibraryPath;

        /// <summary>
        /// keyn.der holds a freshly generated key until StoreCertificate accepts a matching
        /// certificate and renames it to key.der, the file that signing and password changes use.
        /// </summary>
        const string strNewKeyFilename = "keyn.der";
        const string strOldKeyFilename = "key.der";
        const string strCertificateFilename = "cert.pem";
        const string strCertificateRequestFilename = "req.pem";

        private static readonly Dictionary<string, string> gost256Params = new Dictionary<string, string>{
            { "1.2.643.2.2.35.1", "GOST3410-2012-256-A-ParamSet" },
            { "1.2.643.2.2.36.0", "GOST3410-2012-256-XchA-ParamSet" },
        };

        private static readonly Dictionary<string, string> gost512Params = new Dictionary<string, string>{
            { "1.2.643.7.1.2.1.2.1", "GOST3410-2012-512-A-ParamSet" },
            { "1.2.643.7.1.2.1.2.2", "GOST3410-2012-512-B-ParamSet" },
        };
        /// <summary>
        /// Two-level table from signature algorithm id to the key parameter ids it accepts, each
        /// mapped to the parameter-set name handed to SetNewKeysAlgorithm.
        /// </summary>
        private static readonly Dictionary<string, Dictionary<string, string>> signatureAlgorithms = new Dictionary<string, Dictionary<string, string>>{
            { "1.2.643.7.1.1.3.2", gost256Params },
            { "1.2.643.7.1.1.3.3", gost512Params },
        };

        public MessagePro()
        {
            Info = new CryptoProviderInfo
            {
                Hardware = false,
                SlotCount = 1,
                Type = CryptoProviderType.MessagePro5,
                Name = "Message-PRO"
            };
            
            dll = new Library();
            dllLibraryPath = Directory.GetCurrentDirectory();
            keysNewPasswordCallbackFun = new Library.KeysNewPasswordCallbackFun(KeysNewPasswordCallbackFun);
            keysPasswordCallbackFun = new Library.KeysPasswordCallbackFun(KeysPasswordCallbackFun);
        }

        public void Done()
        {
            
        }

        /// <summary>
        /// strFileNames are the container's own files, which PersistPSE moves or has the library
        /// copy. strOtherFiles are always moved or copied file by file, and import deletes both
        /// sets from a drive root.
        /// </summary>
        static readonly string[] strFileNames = new string[] { "rand.opq", "kek.opq", "masks.db3", "mk.db3" };
        static readonly string[] strOtherFiles = new string[] { "keyn.der", "key.der", "cert.pem", "req.pem" };

        /// <summary>
        /// Returns null unless both ids match a pair in the table. For example, "1.2.643.7.1.1.3.2"
        /// with "1.2.643.7.1.2.1.2.1" gives null, because that parameter set is listed only under
        /// the other algorithm.
        /// </summary>
        string getKeyParametersId(string sigAlgId, string keyParamId)
        {
            string paramId = null;
            if (signatureAlgorithms.TryGetValue(sigAlgId, out Dictionary<string, string> dict))
            {
                dict.TryGetValue(keyParamId, out paramId);
            }
            return paramId;
        }

        /// <summary>
        /// Bit values OR-ed into the key usage mask; digitalSignature plus keyEncipherment gives 1
        /// | 4 = 5.
        /// </summary>
        static readonly Dictionary<BasicKeyUsages, int> keyUsages = new Dictionary<BasicKeyUsages, int>
        {
            { BasicKeyUsages.digitalSignature, 1 },
            { BasicKeyUsages.nonRepudiation, 2 },
            { BasicKeyUsages.keyEncipherment, 4 },
            { BasicKeyUsages.dataEncipherment, 8 },
            { BasicKeyUsages.keyAgreement, 16 },
            { BasicKeyUsages.keyCertSign, 32 },
            { BasicKeyUsages.cRLSign, 64 },
            { BasicKeyUsages.encipherOnly, 128 },
            { BasicKeyUsages.decipherOnly, 256 }
        };

        /// <summary>
        /// Resolves the container directory. An empty location or "." maps under the application
        /// path, and a bare drive such as "E:" maps to E:\gardelix\containers\&lt;Id&gt;. Any other
        /// value is used as given.
        /// </summary>
        string location2path(CryptoContainer container)
        {
            string strPSEPath = container.Location;
            string strAppPath = Shared.GetAppPath();
            if (strPSEPath == null || strPSEPath.Length == 0 || strPSEPath == ".")
            {
                strPSEPath = Path.Combine(strAppPath, "gardelix", "containers", container.Id);
            }
            else if (Regex.IsMatch(strPSEPath, "^[A-z]:$"))
            {
                strPSEPath = Path.Combine(strPSEPath, "gardelix", "containers", container.Id);
            }
            // Anything else, including a drive root with a separator such as "E:\", comes back
            // unchanged.
            return strPSEPath;
        }

        /// <summary>
        /// Writes a new key to keyn.der. If the container directory does not exist yet, a new
        /// container is built in a temporary directory and moved into place only after generation
        /// succeeds.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            try
            {
                // No container path is passed here, since the container may not exist yet.
                dll.PKCS7Init(null);
                string strPSEPath = location2path(context.Container);
                bool bCreate = false;
                string strWorkPath;
                
                if (!Directory.Exists(strPSEPath))
                {
                    bCreate = true;
                    strWorkPath = CreateTempDir();
                }
                else
                {
                    strWorkPath = strPSEPath;
                }
                
                try
                {
                    if (bCreate)
                        dll.PSE_Generation(strWorkPath, 0, null, 0);
                    string strKeyParamId = getKeyParametersId(context.CertificateRequestData.SignatureAlgorithmId, context.CertificateRequestData.KeyParametersId);
                    // An unsupported algorithm/parameter pair is rejected before any key material
                    // is generated.
                    if (strKeyParamId == null)
                    {
                        throw new CryptoProviderException("Недопустимая комбинация параметров алгоритма ключа");
                    }

                    dll.SetNewKeysAlgorithm(strKeyParamId);
                    // The library fetches the password through the callback during
                    // NewKeysGenerationEx, so the buffer must be in place before that call.
                    newPassword?.Dispose();
                    newPassword = context.Password.Copy();
                    dll.SetKeysNewPasswordCallbackFun(keysNewPasswordCallbackFun);
                    dll.NewKeysGenerationEx(strWorkPath, null, Path.Combine(strWorkPath, strNewKeyFilename), "", null);
                    // LoadPSE later compares this file with the container serial, so an existing
                    // directory is tied to this container only from this point.
                    File.WriteAllText(Path.Combine(strWorkPath, "serial"), context.Container.Serial);
                    if (bCreate)
                    {
                        // Moves the new container out of the temporary directory, which PersistPSE
                        // then deletes.
                        PersistPSE(context, strWorkPath);
                    }
                }
                finally
                {
                    // The password copy is disposed whether or not generation succeeded.
                    newPassword?.Dispose();
                    // a temp directory is left only when generation failed before it was moved
                    if (bCreate && Directory.Exists(strWorkPath))
                        Directory.Delete(strWorkPath, true);
                }
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Runs an init/final cycle on the library, then refuses to proceed unless the library
        /// file's signature checks out against its signature file.
        /// </summary>
        public void Init()
        {
            dll.ClearBuffer("F752AA41");
            dll.PKCS7Init(null);
            dll.PKCS7Final();
            if (!dll.VerifyDevelopersSign(Path.Combine(dllLibraryPath, "mespro.dll"), Path.Combine(dllLibraryPath, "mespro.sig")))
            {
                throw new CryptoProviderException("Цифровая подпись СКЗИ Message-PRO не подтверждена");
            }
            Shared.Log("MessagePro init ok");
        }

        /// <summary>
        /// Resets the distinguished name and extensions before filling them, so nothing from an
        /// earlier request carries into this one.
        /// </summary>
        void PrepareCertificateFields(CsrData csrData)
        {
            dll.SetInputCodePage(1);
            dll.SetOutputCodePage(1);
            dll.SetCertificateRequestFlags(0x8);
            dll.ResetDistinguishedName();
            dll.ResetExtensions();

            foreach (var item in csrData.DistinguishedName)
            {
                dll.SetDistinguishedNameAttribute(item.Key, item.Value);
            }
            {
                int keyUsage = 0;
                foreach (var item in csrData.BasicKeyUsage.usages)
                {
                    // Usages without an entry in keyUsages are skipped silently.
                    if (keyUsages.TryGetValue(item, out int value))
                    {
                        keyUsage |= value;
                    }
                }
                // Flags are passed as 1 or 0. Each test is written against false, so only false
                // yields 0.
                dll.SetKeyUsage(keyUsage, csrData.BasicKeyUsage.critical != false ? 1 : 0);

                foreach (var item in csrData.ExtendedKeyUsage.usages)
                {
                    dll.AddExtendedKeyUsage(item, csrData.ExtendedKeyUsage.critical != false ? 1 : 0);
                }

                foreach (var item in csrData.CertificatePolicies.policies)
                {
                    dll.AddCertificatePolicy(item, csrData.CertificatePolicies.critical != false ? 1 : 0);
                }

                dll.SetBasicConstraints(csrData.BasicConstraints.ca != false ? 1 : 0, csrData.BasicConstraints.critical != false ? 1 : 0);
                dll.SetSubjectSignTool();
            }
        }

        /// <summary>
        /// Skips any bytes before the first "-----BEGIN" marker in req.pem, then converts the PEM
        /// text to DER.
        /// </summary>
        byte[] GetDEREncodedCSR(string strPSEPath)
        {
            var bytes = File.ReadAllBytes(Path.Combine(strPSEPath, strCertificateRequestFilename));
            var btMark = Encoding.ASCII.GetBytes("-----BEGIN");
            var iIndex = KPMatch.indexOf(bytes, btMark);
            var pemBytes = new byte[bytes.Length - iIndex];
            Array.Copy(bytes, iIndex, pemBytes, 0, bytes.Length - iIndex);
            return Utils.pem2der(Encoding.ASCII.GetString(pemBytes), "CERTIFICATE REQUEST");

        }

        /// <summary>
        /// LoadPSE runs outside the try, so a missing container throws before PKCS7Init, and
        /// PKCS7Final runs only after an init.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            byte[] result = null;
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                PrepareCertificateFields(context.CertificateRequestData);
                currentPassword?.Dispose();
                currentPassword = context.Password.Copy();
                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                string strRequestPath = Path.Combine(strPSEPath, strCertificateRequestFilename);
                // Signs with keyn.der, the key from GenerateKeyPair; the password comes through
                // the callback registered above. The request written to req.pem is read back as
                // DER.
                dll.MakePSECertificateRequest(strRequestPath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename), null, null);
                result = GetDEREncodedCSR(strPSEPath);

            }
            finally
            {
                dll.PKCS7Final();
            }
            return result;
        }

        /// <summary>
        /// Signs with key.der, the key promoted by StoreCertificate, passing the password directly
        /// rather than through a callback.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            byte[] bSigned = null;
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename), context.Password);
                IntPtr signCtx = IntPtr.Zero;
                try
                {
                    signCtx = dll.GetSignCTX();
                    // CA certificates and CRLs are read from the registry on the first call only
                    // and cached on the context; later calls with that context feed the cached
                    // lists to the library.
                    if (context.lstCACertificates == null)
                    {
                        context.lstCACertificates = new List<byte[]>();
                        context.lstCRLs = new List<byte[]>();
                        using RegistryKey oCAKey = Utils.GetCARegistryKey();
                        foreach (string item in oCAKey.GetValueNames())
                        {
                            // Registry values named *.pem are loaded as CA certificates and *.crl
                            // as CRLs; all other values are ignored.
                            if (item.EndsWith(".pem"))
                            {
                                byte[] bytes = oCAKey.GetValue(item) as byte[];
                                dll.AddCAFromBuffer(bytes);
                                context.lstCACertificates.Add(bytes);
                            }
                            if (item.EndsWith(".crl"))
                            {
                                byte[] crlBytes = oCAKey.GetValue(item) as byte[];
                                dll.AddCRLFromBuffer(crlBytes);
                                context.lstCRLs.Add(crlBytes);
                            }
                        }
                    }
                    else
                    {
                        foreach (var item in context.lstCACertificates)
                        {
                            dll.AddCAFromBuffer(item);
                        }
                        foreach (var item in context.lstCRLs)
                        {
                            dll.AddCRLFromBuffer(item);
                        }
                    }
                    // cert.pem identifies the signer, and both the certificate and the signing
                    // time go into the signature.
                    dll.AddSignerByFile(signCtx, Path.Combine(strPSEPath, strCertificateFilename));
                    dll.InsertCertificateToSign(true);
                    dll.InsertSigningTimeToSign(true);
                    bSigned = dll.SignBufferEx(signCtx, data, true);
                }
                finally
                {
                    // The sign context is released whether signing succeeded or threw.
                    dll.FreeSignCTX(signCtx);
                }
            }
            finally
            {
                dll.PKCS7Final();
            }
            return bSigned;
        }

        /// <summary>
        /// Returns true only if the library loads the selected key with the given password; any
        /// library failure gives false. LoadPSE sits outside the try, so a missing container still
        /// throws.
        /// </summary>
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            bool result = false;
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                string strKeyName = newKey ? strNewKeyFilename : strOldKeyFilename;
                dll.AddPSEPrivateKeyEx(strPSEPath, null, Path.Combine(strPSEPath, strKeyName), context.Password);
                result = true;
            }
            catch { }
            finally
            {
                dll.PKCS7Final();
            }
            return result;
        }

        /// <summary>
        /// Only key.der is re-encrypted; a pending keyn.der keeps its password.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                dll.ChangePrivateKeyPasswordEx(strPSEPath, null, Path.Combine(strPSEPath, strOldKeyFilename), context.Password, context.NewPassword);
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// Writes the certificate as PEM with 64-character lines and checks it against keyn.der,
        /// deleting it and throwing on a mismatch. It then drops the request, promotes keyn.der to
        /// key.der and records the certificate on the container.
        /// </summary>
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            string strPSEPath = LoadPSE(context);
            try
            {
                dll.PKCS7Init(strPSEPath);
                string strCertificatePath = Path.Combine(strPSEPath, strCertificateFilename);
                File.WriteAllText(strCertificatePath, Utils.der2pem(certificate, "CERTIFICATE", 64));
                currentPassword?.Dispose();
                currentPassword = context.Password.Copy();
                dll.SetKeysPasswordCallbackFun(keysPasswordCallbackFun);
                if (!dll.CertAndPSEPrivateKeyMatch(strCertificatePath, strPSEPath, Path.Combine(strPSEPath, strNewKeyFilename)))
                {
                    File.Delete(strCertificatePath);
                    throw new CryptoProviderException("Сертификат и закрытый ключ не подходят друг к другу");
                }

                // удаляем запрос
                try
                {
                    File.Delete(Path.Combine(strPSEPath, strCertificateRequestFilename));
                }
                catch { }

                // keyn to key
                try
                {
                    // The old key is deleted first because File.Move throws when the target file
                    // exists. Failures in this block are ignored.
                    File.Delete(Path.Combine(strPSEPath, strOldKeyFilename));
                    File.Move(Path.Combine(strPSEPath, strNewKeyFilename), Path.Combine(strPSEPath, strOldKeyFilename));
                }
                catch
                { }

                // The container record changes only after the certificate has matched the key.
                context.Container.Request = null;
                context.Container.Certificate = certificate;
                context.Container.Persist();
            }
            finally
            {
                dll.PKCS7Final();
            }
        }

        /// <summary>
        /// A randomly named directory under the system temp path.
        /// </summary>
        string CreateTempDir()
        {
            string strPSEPath = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(strPSEPath);
            return strPSEPath;
        }

        /// <summary>
        /// Moves a container from psePath into the container's resolved directory, or copies it
        /// when bCopyPSE is set. It returns at once when the two paths are equal.
        /// </summary>
        void PersistPSE(CryptoContext context, string psePath, bool bCopyPSE = false)
        {
            if (psePath == null || !Directory.Exists(psePath))
            {
                throw new Exception("Каталог ключевого контейнера не задан или не доступен");
            }
            string result = location2path(context.Container);
            if (psePath.Equals(result))
            {
                return;
            }
            Directory.CreateDirectory(result);
            if (!Directory.Exists(result))
            {
                throw new Exception("Каталог ключевого контейнера не доступен");
            }
            if (bCopyPSE)
            {
                dll.PSE_Copy(psePath, null, result, 0);
            }
            else
            {
                foreach (string fileName in strFileNames)
                {
                    string sourcePath = Path.Combine(psePath, fileName);
                    string targetPath = Path.Combine(result, fileName);
                    // When a file is absent from the source, any copy at the target is deleted so
                    // the target holds only what the source had.
                    if (File.Exists(sourcePath))
                    {
                        File.Move(sourcePath, targetPath);
                    }
                    else if (File.Exists(targetPath))
                    {
                        File.Delete(targetPath);
                    }
                }
            }
            foreach (string fileName in strOtherFiles)
            {
                string sourcePath = Path.Combine(psePath, fileName);
                string targetPath = Path.Combine(result, fileName);
                if (File.Exists(sourcePath))
                {
                    if (bCopyPSE)
                    {
                        File.Copy(sourcePath, targetPath);
                    }
                    else
                    {
                        File.Move(sourcePath, targetPath);
                    }
                }
                else if (File.Exists(targetPath))
                {
                    File.Delete(targetPath);
                }
            }
            // Rewritten so LoadPSE accepts the target for this container's serial.
            File.WriteAllText(Path.Combine(result, "serial"), context.Container.Serial);
            if (!bCopyPSE)
            {
                // The source directory is removed only when moving; in copy mode, as on import, it
                // stays.
                Directory.Delete(psePath, true);
            }
        }

        /// <summary>
        /// Returns the directory only when its serial file exists and its text equals the container
        /// serial exactly. A missing directory, a missing file and a mismatch all surface as the
        /// same exception naming the serial.
        /// </summary>
        string LoadPSE(CryptoContext context)
        {
            string result = location2path(context.Container);
            try
            {
                string storedSerial = File.ReadAllText(Path.Combine(result, "serial"));
                if (context.Container.Serial != storedSerial)
                {
                    throw new Exception();
                }
                return result;
            }
            catch
            {
                throw new CryptoProviderException("Ключевой носитель с серийным номером " + context.Container.Serial + " не подключен к ПК");
            }
        }


        public bool ImportExistingKey(KeyConfig config)
        {
            // A config without a location names a key that is already here (import-legacy-key):
            // only its ids change, which the caller does.
            if (config.KeyLocation == null)
            {
                return true;
            }
            // Locations take the form "disk:<path>"; an empty path means the directory of the
            // config file.
            if (!config.KeyLocation.StartsWith("disk:"))
            {
                throw new CryptoProviderException("У выбранного ключа неподдерживаемый способ хранения");
            }
            try
            {
                string location = config.KeyLocation.Substring(5);
                string psePath = location.Length == 0 ? Path.GetDirectoryName(config.ConfigFileName) : location;

                // An unparsable slot leaves iSlot at 0.
                int.TryParse(config.KeySlot, out int iSlot);
                CryptoContainer container = new CryptoContainer(CryptoProviderType.MessagePro5, config.KeySerial, iSlot);
                container.UserId = config.UserId;
                container.UserName = config.UserName;
                CryptoContext context = new CryptoContext(container);
                // The drive whose root name begins the location; null if none does.
                DriveInfo driveInfo = Array.Find(DriveInfo.GetDrives(), (info) => { return location.StartsWith(info.Name); });
                bool removable = false;
                if (location.Length > 0)
                {
                    // For a removable drive, or a path on no known drive, the user gets up to 30
                    // minutes to attach the media. The location is then cut to its drive letter,
                    // so "E:\keys\old" becomes "E:", which location2path maps under
                    // E:\gardelix\containers.
                    if (driveInfo == null || driveInfo.DriveType == DriveType.Removable)
                    {   
                        removable = true;
                        container.Location = location;
                        KeyInstance instance = new KeyInstance(container);
                        if (!UI.MediaPresent(instance, DateTime.Now.AddMinutes(30)))
                        {
                            throw new GARDELIXException("Ключевой носитель не подключен к компьютеру", null);
                        }
                        container.Location = location.Substring(0, 2);
                    }
                }
                dll.PKCS7Init(psePath);
                // Copy mode leaves the original key files in place until the user chooses to
                // delete them below.
                PersistPSE(context, psePath, true);

                config.KeyLocation = container.Location;
                // Certificate and request are optional; if a file is missing or unreadable, its
                // field stays unset.
                try
                {
                    var pem = File.ReadAllText(Path.Combine(psePath, strCertificateFilename));
                    container.Certificate = Utils.pem2der(pem, "CERTIFICATE");
                }
                catch { }
                try
                {
                    var pem = File.ReadAllText(Path.Combine(psePath, strCertificateRequestFilename));
                    container.Request = Utils.pem2der(pem, "CERTIFICATE REQUEST");
                }
                catch { }
                container.PersistConfig(config);
                CryptoRegistry.AddCryptoContainer(container);

                // Removing the old key is offered only for keys imported from removable media.
                if (removable)
                {
                    DialogResult res = MessageBox.Show("Удалить старый ключ?", "Импорт ключа ЭП", MessageBoxButtons.YesNo, MessageBoxIcon.None, MessageBoxDefaultButton.Button1, MessageBoxOptions.DefaultDesktopOnly);
                    if (res == DialogResult.Yes)
                    {
                        // a key from the drive's root: the new container lies under that root too,
                        // so only the old key's files go
                        if (location.TrimEnd('\\', '/') == container.Location)
                        {
                            foreach (string fileName in strFileNames)
                                File.Delete(Path.Combine(location, fileName));
                            foreach (string fileName in strOtherFiles)
                                File.Delete(Path.Combine(location, fileName));
                        }
                        else
                        {
                            Directory.Delete(location, true);
                        }
                    }
                }
            }
            catch (Exception ex)
            when (!(ex is GARDELIXException))
            {
                throw new GARDELIXException("Не удалось импортировать ключ", "IMPORT_FAILED");
            }
            finally
            {
                dll.PKCS7Final();
            }
            return true;
        }


        /// <summary>
        /// True when LoadPSE succeeds, meaning the directory exists and its serial file matches.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            try
            {
                LoadPSE(context);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The serial check in LoadPSE runs before anything is deleted, so a directory carrying
        /// another serial is left alone.
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            string psePath = LoadPSE(context);
            Directory.Delete(psePath, true);
        }

        /// <summary>
        /// The library calls this for the new key's password; it copies newPassword into the native
        /// buffer up to maxLength and returns the password's full length.
        /// </summary>
        int KeysNewPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved)
        {
            newPassword.CopyTo(password, maxLength);
            return newPassword.Length();
        }

        /// <summary>
        /// Same as above but supplies currentPassword, used when an existing key is opened.
        /// </summary>
        int KeysPasswordCallbackFun(IntPtr password, int maxLength, int newPassOrAccess, IntPtr reserved)
        {
            currentPassword.CopyTo(password, maxLength);
            return currentPassword.Length();
        }

        /// <summary>
        /// Set by the calling operation just before a callback is registered; the callbacks read
        /// them during the library call.
        /// </summary>
        private MaskedBuffer newPassword;
        private MaskedBuffer currentPassword;
    }
}
