/*
 * Implements a crypto provider for a hardware GOST token through a PKCS#11 wrapper attached to the
 * plugged-in PhysicalToken. Init checks that the vendor driver loads and is recent enough.
 * TokenPluggedIn attaches a Jacarta2PKCS11 wrapper, and TokenRemoved or Done closes and disposes
 * it. Each token operation first calls Session, which opens a session on demand and logs in only
 * when a password is passed, so signing, CSR creation and key generation log in while metadata and
 * certificate calls do not. Keys on the token are addressed by selectors such as slot[0][new] or
 * slot[0][active], built from the container's Slot and stage.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.Diagnostics;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using GARDELIX.Tokens;
using GARDELIX.Forms;
using GARDELIX.Passwords;
using GARDELIX.Data;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;

namespace GARDELIX.CryptoProviders
{
    public class Jacarta2 : ICryptoProvider
    {
        /// <summary>
        /// The token currently plugged in, or null; set by TokenPluggedIn and cleared by
        /// TokenRemoved.
        /// </summary>
        PhysicalToken ptoken;
        /// <summary>
        /// Label given to the generated public key.
        /// </summary>
        const string label = "Запрос создан, ожидается выпуск сертификата";
        /// <summary>
        /// Parameter OIDs are encoded once by Utils.oid2bytes and passed as the GOST parameter
        /// attributes of the generated key pair.
        /// </summary>
        static readonly byte[] bGost3410Params = Utils.oid2bytes("1.2.643.2.2.35.1", true);
        static readonly byte[] bGostR3411_256 = Utils.oid2bytes("1.2.643.7.1.1.2.2", true);
        /// <summary>
        /// Looks up a message in the current language and uses RU when none is chosen; a language
        /// with no entry in strings throws KeyNotFoundException.
        /// </summary>
        private static string LS(I id)
        {
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }
        public Jacarta2()
        {
            // Fixed description: a hardware provider with four slots. SlotCount is also passed to
            // the legacy certificate search.
            Info = new CryptoProviderInfo
            {
                Hardware = true,
                SlotCount = 4,
                Type = CryptoProviderType.JaCarta2,
                Name = "JaCarta-2 ГОСТ"
            };
        }
        public CryptoProviderInfo Info { get; }
        /// <summary>
        /// Makes sure a session is open before any token call. The two checks separate "no token
        /// plugged in" from "a token whose wrapper is missing or of another type". Login happens
        /// only when a password is given and the token is not already logged in, so an existing
        /// login is reused and the password is not checked again.
        /// </summary>
        private void Session(string serial, MaskedBuffer password = null)
        {
            if (ptoken == null)
            {
                throw new GARDELIXException(LS(I.ERR_NO_TOKEN), S.ERROR_LITERAL.TOKEN_UNPLUGGED);
            }
            if (Token == null)
            {
                throw new GARDELIXException(LS(I.ERR_NO_TOKEN2), S.ERROR_LITERAL.TOKEN_UNPLUGGED);
            }
            if (!Token.HasSession)
            {
                Token.OpenSession(serial);
            }
            if (password != null && !Token.LoggedIn)
            {
                Token.Login(password);
            }
        }
        /// <summary>
        /// The plugged token's wrapper as Jacarta2PKCS11; null when no token is plugged in or its
        /// wrapper is of another type.
        /// </summary>
        private Jacarta2PKCS11 Token
        {
            get
            {
                return ptoken?.Token as Jacarta2PKCS11;
            }
        }
        /// <summary>
        /// Opens a session without logging in and passes the old and new PIN to ChangePIN.
        /// </summary>
        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            Session(context.Container.Serial);
            Token.ChangePIN(context.Password, context.NewPassword);
        }
        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            Session(context.Container.Serial);
            // Logging out first makes Login test the given PIN instead of reusing an earlier
            // login.
            if (Token.LoggedIn)
            {
                Token.Logout();
            }
            // A wrong PIN is a failed check, so the caller asks for it again.
            try
            {
                // Login's own result is returned; PKCS#11 errors other than an incorrect PIN
                // propagate to the caller.
                return Token.Login(context.Password);
            }
            catch (Pkcs11Exception ex) when (ex.RV == CKR.CKR_PIN_INCORRECT)
            {
                Shared.Log(ex);
                return false;
            }
        }
        /// <summary>
        /// Closes any open session and disposes the wrapper even when closing throws; ptoken and
        /// its wrapper stay attached until TokenRemoved clears them.
        /// </summary>
        public void Done()
        {
            if (Token != null)
            {
                try
                {
                    if (Token.HasSession)
                    {
                        Token.CloseSession();
                    }
                }
                finally
                {
                    Token.Dispose();
                }
            }
        }
        /// <summary>
        /// Logs in, removes whatever is left in the slot's new stage, then generates a GOST key
        /// pair stored on the token. The private key is marked private, and both keys can sign and
        /// share the same CKA_ID.
        /// </summary>
        public void GenerateKeyPair(CryptoContext context)
        {
            Session(context.Container.Serial, context.Password);
            Mechanism mechanism = new Mechanism(CKM.CKM_GOSTR3410_KEY_PAIR_GEN);
            var privateKeyAttributes = new List<ObjectAttribute>() {
                new ObjectAttribute(CKA.CKA_TOKEN, true),
                new ObjectAttribute(CKA.CKA_LABEL, "Запрос создан, ожидается выпуск сертификата (закрытый ключ)"),
                new ObjectAttribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
                new ObjectAttribute(CKA.CKA_PRIVATE, true),
                new ObjectAttribute(CKA.CKA_SIGN, true),
                new ObjectAttribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new ObjectAttribute(CKA.CKA_ID, "gardelix") };
            var publicKeyAttributes = new List<ObjectAttribute>() {
                new ObjectAttribute(CKA.CKA_TOKEN, true),
                new ObjectAttribute(CKA.CKA_LABEL, label),
                new ObjectAttribute(CKA.CKA_GOSTR3410_PARAMS, bGost3410Params),
                new ObjectAttribute(CKA.CKA_GOSTR3411_PARAMS, bGostR3411_256),
                new ObjectAttribute(CKA.CKA_PRIVATE, false),
                new ObjectAttribute(CKA.CKA_SIGN, true),
                new ObjectAttribute(CKA.CKA_KEY_TYPE, CKK.CKK_GOSTR3410),
                new ObjectAttribute(CKA.CKA_ID, "gardelix") };
            // For Slot 2 the selector is slot[2][new]. Each delete loop repeats until the call
            // returns false, so every leftover private key, public key and certificate of that
            // stage is gone before generation.
            string keySelector = $"slot[{context.Container.Slot}][new]";
            while (Token.DeletePrivateKey(keySelector)) ;
            while (Token.DeletePublicKey(keySelector)) ;
            while (Token.DeleteCertificate(keySelector)) ;
            Token.GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes);
            Token.SetKeyId(keySelector);
        }
        /// <summary>
        /// Checks that the driver library loads and that its file version is at least the minimum.
        /// No handle is kept: the library is freed right after its path is read.
        /// </summary>
        public void Init()
        {
            IntPtr lib;

            lib = NativeMethods.LoadLibrary("jcPKCS11-2.dll");
            if (lib == IntPtr.Zero)
            {
                throw new Exception(LS(I.ERR_NO_DRIVER));
            }
            var sb = new StringBuilder(512);
            // The module's full path is needed because FileVersionInfo reads the version from the
            // file, not from the handle.
            NativeMethods.GetModuleFileName(lib, sb, sb.Capacity);
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(sb.ToString());
            var version = new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
            var minver = new Version("2.4.0.2923");
            NativeMethods.FreeLibrary(lib);
            if (version.CompareTo(minver) < 0)
            {
                throw new Exception(string.Format(LS(I.ERR_DRIVER_VERSION), version.ToString(), minver.ToString()));
            }
        }
        /// <summary>
        /// Logs in and asks the token to build a CSR for the distinguished name, with an empty
        /// attribute set and extensions given as strings. These are the key usages joined by
        /// commas, a certificate policies value assembled as DER hex, and two fixed pre-encoded
        /// values.
        /// </summary>
        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            Session(context.Container.Serial, context.Password);
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            Dictionary<string, string> extensions = new Dictionary<string, string>();
            extensions.Add("keyUsage", string.Join(",", context.CertificateRequestData.BasicKeyUsage.usages));
            extensions.Add("extendedKeyUsage", string.Join(",", context.CertificateRequestData.ExtendedKeyUsage.usages));
            List<string> policies = new List<string>();
            int totalLength = 0;
            // Each policy becomes SEQUENCE { OID }: tag 30, length eoid+2, then tag 06, length
            // eoid, then the OID bytes, for eoid+4 bytes in all.
            foreach (string s in context.CertificateRequestData.CertificatePolicies.policies)
            {
                string der = Utils.oid2der(s, false);
                // der is colon-separated hex, three characters per byte except the last, so
                // (Length+1)/3 is the byte count: 01:02:03 has 8 characters and gives 3.
                int eoidlength = (der.Length + 1) / 3;
                totalLength += eoidlength + 4;
                // With that example the entry is 30:05:06:03:01:02:03 and adds 7 to totalLength.
                // Lengths are written as single hex bytes in DER short form, so each must stay
                // below 0x80.
                policies.Add("30:" + String.Format("{0:X2}", eoidlength + 2) + ":06:" + String.Format("{0:X2}", eoidlength) + ":" + der);
            }
            string critical = context.CertificateRequestData.CertificatePolicies.critical ? "critical," : "";
            // The outer SEQUENCE wraps all entries with their summed length, e.g.
            // DER:30:07:30:05:06:03:01:02:03 for one policy; the critical flag puts "critical," in
            // front.
            extensions.Add("2.5.29.32", critical+"DER:30:" + String.Format("{0:X2}", totalLength) + ":" + String.Join(":", policies));
            // Both of these extensions carry fixed, pre-encoded DER values that do not depend on
            // the request data.
            extensions.Add("1.3.6.1.4.1.311.21.7"/*V2 template name*/, "DER:30:10:06:08:2A:85:03:02:02:2E:00:08:02:01:01:02:01:00");
            extensions.Add("1.2.643.100.111", "DER:0C:5A:D0:A1:D0:9A:D0:97:D0:98:20:22:D0:9A:D1:80:D0:B8:D0:BF:D1:82:D0:BE:D1:82:D0:BE:D0:BA:D0:B5:D0:BD:20:32:20:D0:AD:D0:9F:22:20:D0:B2:20:D1:81:D0:BE:D1:81:D1:82:D0:B0:D0:B2:D0:B5:20:D0:B8:D0:B7:D0:B4:D0:B5:D0:BB:D0:B8:D1:8F:20:4A:61:43:61:72:74:61:20:D0:93:D0:9E:D0:A1:D0:A2");
            return Token.CreateCSR(context.CertificateRequestData.DistinguishedName, attributes, extensions);
        }
        /// <summary>
        /// Logs in when needed and returns the PKCS#7 signature that the wrapper produces for data.
        /// </summary>
        public byte[] SignData(CryptoContext context, byte[] data)
        {
            Session(context.Container.Serial, context.Password);
            return Token.Pkcs7Sign(context, data, 1);
        }
        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            // Needs a session but no login.
            Session(context.Container.Serial);
            Token.StoreCertificate(context, certificate);
            // the key's metadata on the token gets the certificate too
            ptoken.StoreCertificate(context.Container.UserId, certificate);
        }
        /// <summary>
        /// Needs only a plugged-in token, no session; returns true whenever ImportLegacyKey does
        /// not throw.
        /// </summary>
        public bool ImportExistingKey(KeyConfig config)
        {
            if(ptoken == null)
            {
                throw new GARDELIXException(LS(I.ERR_NO_TOKEN), S.ERROR_LITERAL.TOKEN_UNPLUGGED);
            }
            ptoken.ImportLegacyKey(config);
            return true;
        }
        /// <summary>
        /// Available means only that some token is plugged in; the context is not checked.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context)
        {
            return ptoken != null;
        }
        /// <summary>
        /// Searches the provider's four slots for certificates, passing knownCerts through to the
        /// wrapper.
        /// </summary>
        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            Session(context.Container.Serial);
            return Token.SearchForCertificates(Info.SlotCount, knownCerts);
        }
        /// <summary>
        /// Metadata is read and written in a session without login.
        /// </summary>
        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            Session(context.Container.Serial);
            Token.SaveMetadata(data);
        }
        public byte[] LoadMetadata(CryptoContext context)
        {
            Session(context.Container.Serial);
            return Token.LoadMetadata();
        }
        private static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>> {
            { Language.RU,
             new Dictionary<I, string>()
            {
                { I.ERR_NO_TOKEN,       "Токен не подключен" }, 
                { I.ERR_NO_TOKEN2,      "Токен не подключен - 2"},
                { I.ERR_NO_DRIVER,      "Драйвер не установлен" },
                { I.ERR_DRIVER_VERSION, "Версия драйвера {0} меньше чем {1}" },
            }
            },
            { Language.EN,
            new Dictionary<I, string>()
            {
                { I.ERR_NO_TOKEN,       "Token is not connected" },
                { I.ERR_NO_TOKEN2,      "Token is not connected - 2" },
                { I.ERR_NO_DRIVER,      "No token driver installed" },
                { I.ERR_DRIVER_VERSION, "The driver version {0} is less than {1}" },
            }
            } ,
        };
        private enum I
        {
            ERR_NO_TOKEN,
            ERR_NO_TOKEN2,
            ERR_NO_DRIVER,
            ERR_DRIVER_VERSION,
        }
        /// <summary>
        /// Plugging in the same token again keeps its wrapper and session; a different token gets a
        /// fresh Jacarta2PKCS11 wrapper.
        /// </summary>
        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            if (ptoken != physicalToken)
            {
                ptoken = physicalToken;
                ptoken.Token = new Jacarta2PKCS11();
            }
        }
        public void TokenRemoved(PhysicalToken physicalToken)
        {
            // The session is closed and disposed before the wrapper is detached; the provider then
            // has no token, until one is plugged in again (each session tells of the removal).
            Done();
            if (ptoken != null)
            {
                ptoken.Token = null;
                ptoken = null;
            }
        }
        /// <summary>
        /// Uses a separate wrapper that does not depend on ptoken, so it runs with no token plugged
        /// in and does not touch the current session.
        /// </summary>
        public List<string> Enumerate()
        {
            var module = new Jacarta2PKCS11();
            return module.Enumerate();
        }
        /// <summary>
        /// The stage comes from the container: without a certificate the key is still at the
        /// request stage (new), otherwise it is active. For example, slot 1 with a certificate
        /// gives slot[1][active].
        /// </summary>
        public void DeleteKey(CryptoContext context)
        {
            int slot = context.Container.Slot;
            string stage = context.Container.Certificate == null ? "new" : "active";
            string keySelector = $"slot[{slot}][{stage}]";
            Session(context.Container.Serial);
            // Key metadata is removed only when DeleteAll reports that something was deleted.
            if(Token.DeleteAll(keySelector))
            {
                ptoken.RemoveKeyMetadata(context.Container);
            }
        }
    }
}
