/*
 * Implements the crypto provider for one kind of hardware token by handing work to
 * RutokenECP2PKCS11 objects, one per plugged-in token, kept in a map keyed by serial number.
 * TokenPluggedIn and TokenRemoved keep that map in step with the hardware, and Init checks the
 * installed driver's file version before use. Most operations first call Session, which opens a
 * PKCS#11 session if none exists, logs in when a PIN is given, and reopens the session when its
 * handle has gone stale. Key generation and deletion work on objects tagged with ids of the form
 * slot[N][new] or slot[N][active].
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;

namespace GARDELIX.CryptoProviders
{
    public class RutokenECP2 : ICryptoProvider
    {
        /// <summary>
        /// Holds an entry only between TokenPluggedIn and TokenRemoved for that serial. For serials
        /// not in it, ptoken returns null and Session throws.
        /// </summary>
        private Dictionary<string, PhysicalToken> tokens;

        /// <summary>
        /// The label given to the public key of a freshly generated pair. The private key gets the
        /// same text plus a suffix (see GenerateKeyPair).
        /// </summary>
        private const string label = "Запрос создан, ожидается выпуск сертификата";
        /// <summary>
        /// Set by Init to the driver's file version in dotted form.
        /// </summary>
        public static string strDriverVersion;

        private enum I
        {
            ERR_NO_TOKEN,
            ERR_NO_TOKEN2,
            ERR_NO_DRIVER,
            ERR_DRIVER_VERSION,
        }

        private static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            {
                Language.RU,
                new Dictionary<I, string>
                {
                    { I.ERR_NO_TOKEN, "Токен не подключен" },
                    { I.ERR_NO_TOKEN2, "Токен не подключен - 2" },
                    { I.ERR_NO_DRIVER, "Драйвер не установлен" },
                    { I.ERR_DRIVER_VERSION, "Версия драйвера {0} меньше чем {1}" },
                }
            },
            {
                Language.EN,
                new Dictionary<I, string>
                {
                    { I.ERR_NO_TOKEN, "Token is not connected" },
                    { I.ERR_NO_TOKEN2, "Token is not connected - 2" },
                    { I.ERR_NO_DRIVER, "No token driver installed" },
                    { I.ERR_DRIVER_VERSION, "The driver version {0} is less than {1}" },
                }
            },
        };

        private static string LS(I id)
        {
            // NO_LANGUAGE falls back to Russian. The table holds RU and EN only.
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }

        public RutokenECP2()
        {
            Info = new CryptoProviderInfo
            {
                Hardware = true,
                SlotCount = 10,
                Type = CryptoProviderType.RutokenECP2,
                Name = "Рутокен ЭЦП"
            };
            tokens = new Dictionary<string, PhysicalToken>();
        }

        public CryptoProviderInfo Info { get; }

        private PhysicalToken ptoken(string Serial)
        {
            if (!tokens.TryGetValue(Serial, out var ret)) return null;
            return ret;
        }
        /// <summary>
        /// Null both when the serial is unknown and when its Token is of another type. It is looked
        /// up afresh on each call, which is why callers repeat Token(serial) instead of keeping a
        /// reference.
        /// </summary>
        private RutokenECP2PKCS11 Token(string Serial) => ptoken(Serial)?.Token as RutokenECP2PKCS11;

        /// <summary>
        /// Throws first when the token is unplugged, then when it has no token object of the
        /// expected type, before touching any session.
        /// </summary>
        private void Session(string serial, MaskedBuffer password = null)
        {
            if (ptoken(serial) == null) throw new GARDELIXException(LS(I.ERR_NO_TOKEN), null);
            if (Token(serial) == null) throw new GARDELIXException(LS(I.ERR_NO_TOKEN2), null);

            Shared.Log($"Session({serial}, {(password == null ? "null" : "pin")}): HasSession={Token(serial).HasSession}, LoggedIn={Token(serial).LoggedIn}");
            if (!Token(serial).HasSession)
            {
                Shared.Log("Открываю новую pkcs11 сессию на токене");
                Token(serial).OpenSession(serial);
            }
            // Without a password only a session is ensured, and a token that is already logged in
            // is not logged in again.
            if (password != null && !Token(serial).LoggedIn)
            {
                Shared.Log("Делаю логин");
                try
                {
                    Token(serial).Login(password);
                }
                catch (Pkcs11Exception ex)
                {
                    // A stale session handle is dropped and the whole call retried, which opens a
                    // new session and logs in again; any other login error (a wrong or locked PIN)
                    // goes to the caller.
                    if (ex.Message.Contains("CKR_SESSION_HANDLE_INVALID"))
                    {
                        Shared.Log("Сессия внезапно протухла, закрываю протухшую сессию");
                        Token(serial).CloseSession();
                        Shared.Log("Сессия внезапно протухла, открываю новую сессию");
                        Session(serial, password);
                        Shared.Log("Все ок");
                    }
                    else
                    {
                        Shared.Log(ex);
                        throw;
                    }
                }
            }
        }

        //--------------------------------------------------------------------------------------------------------------

        public void ChangePrivateKeyPassword(CryptoContext context)
        {
            // Only a session is opened, without a login. ChangePIN receives both the current and
            // the new PIN.
            Session(context.Container.Serial);
            Token(context.Container.Serial).ChangePIN(context.Password, context.NewPassword);
        }

        public void GenerateKeyPair(CryptoContext context)
        {
            // Generating a key needs a logged-in session, so the PIN is passed to Session.
            Session(context.Container.Serial, context.Password);

            Mechanism mechanism = new Mechanism(CKM.CKM_GOSTR3410_KEY_PAIR_GEN);

            List<ObjectAttribute> privateKeyAttributes = new List<ObjectAttribute>
            {
                new ObjectAttribute(CKA.CKA_CLASS,               CKO.CKO_PRIVATE_KEY),
                new ObjectAttribute(CKA.CKA_LABEL,               "Запрос создан, ожидается выпуск сертификата (закрытый ключ)"),
                new ObjectAttribute(CKA.CKA_KEY_TYPE,            CKK.CKK_GOSTR3410),
                new ObjectAttribute(CKA.CKA_TOKEN,               true),
                new ObjectAttribute(CKA.CKA_PRIVATE,             true),
                new ObjectAttribute(CKA.CKA_DERIVE,              true),
                new ObjectAttribute(CKA.CKA_GOSTR3410_PARAMS,    bGost3410Params),
                new ObjectAttribute(CKA.CKA_GOSTR3411_PARAMS,    bGostR3411_256)
            };

            List<ObjectAttribute> publicKeyAttributes = new List<ObjectAttribute>
            {
                new ObjectAttribute(CKA.CKA_CLASS,               CKO.CKO_PUBLIC_KEY),
                new ObjectAttribute(CKA.CKA_LABEL,               label),
                new ObjectAttribute(CKA.CKA_KEY_TYPE,            CKK.CKK_GOSTR3410),
                new ObjectAttribute(CKA.CKA_TOKEN,               true),
                new ObjectAttribute(CKA.CKA_PRIVATE,             false),
                new ObjectAttribute(CKA.CKA_GOSTR3410_PARAMS,    bGost3410Params),
            };

            // For Slot 3 this gives "slot[3][new]"; a pending request always uses the "new" stage.
            string keyid = $"slot[{context.Container.Slot}][new]";
            // Each loop runs until the delete reports nothing was found. This removes every
            // earlier private key, public key and certificate carrying this id, so only the pair
            // generated below holds it after SetKeyId.
            while (Token(context.Container.Serial).DeletePrivateKey(keyid)) { } // throw away anything
            while (Token(context.Container.Serial).DeletePublicKey(keyid)) { } // throw away anything
            while (Token(context.Container.Serial).DeleteCertificate(keyid)) { } // throw away anything
            Token(context.Container.Serial).GenerateKeyPair(mechanism, publicKeyAttributes, privateKeyAttributes);
            Token(context.Container.Serial).SetKeyId(keyid);
        }

        public bool CheckPassword(CryptoContext context, bool newKey = false)
        {
            // no PIN here: the single login below checks it, so a wrong PIN costs one try
            Session(context.Container.Serial);

            // Logging out first means the Login below really tests the entered PIN, rather than
            // relying on an earlier login.
            if (Token(context.Container.Serial).LoggedIn)
                Token(context.Container.Serial).Logout();

            Shared.Log("Проверяю введенный пин - делаю логин");
            try
            {
                Token(context.Container.Serial).Login(context.Password);
                Shared.Log("Пароль верный");
                return true;
            }
            catch (Pkcs11Exception ex)
            {
                // The retry's Login runs inside this catch block, so a wrong PIN there escapes as
                // an exception instead of returning false.
                if (ex.Message.Contains("CKR_SESSION_HANDLE_INVALID"))
                {
                    Shared.Log("Сессия внезапно протухла, закрываю протухшую сессию");
                    Token(context.Container.Serial).CloseSession();
                    Shared.Log("Сессия внезапно протухла, открываю новую сессию без предъявления пина");
                    Session(context.Container.Serial);
                    Shared.Log("Сессия открылась, делаю логин в новой сессии");
                    Token(context.Container.Serial).Login(context.Password);
                    Shared.Log("Пароль верный");
                    return true;
                }
                else Shared.Log(ex);
            }
            catch (Exception ex)
            {
                // Any other error is logged and reported as a failed check, including one that is
                // not a PKCS#11 error.
                Shared.Log(ex);
            }
            return false;
        }

        public void Done()
        {
        }

        private void DoneWithToken(string Serial)
        {
            if (Token(Serial) != null)
            {
                // The finally block disposes the token object even when closing the session
                // throws.
                try
                {
                    if (Token(Serial).HasSession)
                        Token(Serial).CloseSession();
                }
                finally
                {
                    Token(Serial).Dispose();
                }
            }
        }

        public void Init()
        {
            // A load failure means the driver is not installed. The handle is used only to find
            // the file path for the version check.
            IntPtr hModule = NativeMethods.LoadLibrary(@"rtPKCS11.dll");
            if (hModule == IntPtr.Zero) throw new Exception(LS(I.ERR_NO_DRIVER));

            StringBuilder filePath = new StringBuilder(512);
            NativeMethods.GetModuleFileName(hModule, filePath, filePath.Capacity);

            FileVersionInfo vi = FileVersionInfo.GetVersionInfo(filePath.ToString());
            
            // new Version throws if the file version is missing or is not in dotted numeric form.
            Version ver = new Version(vi.FileVersion);
            Version minVersion = new Version("4.2.5.0");

            // The module is freed before the comparison, so it is not left loaded when the version
            // check throws.
            NativeMethods.FreeLibrary(hModule);

            strDriverVersion = ver.ToString();

            Shared.Log("Версия драйвера Рутокен: " + ver.ToString());
            if (ver.CompareTo(minVersion) < 0)
                throw new Exception(string.Format(LS(I.ERR_DRIVER_VERSION), ver.ToString(), minVersion.ToString()));
        }

        public byte[] MakeCertificateRequest(CryptoContext context)
        {
            Session(context.Container.Serial, context.Password);

            // Stays empty: the request carries no extra attributes.
            Dictionary<string, string> attributes = new Dictionary<string, string>();
            List<string> policies = new List<string>();
            int policy_len = 0;
            foreach (string s in context.CertificateRequestData.CertificatePolicies.policies)
            {
                string p = Utils.oid2der(s, false);
                // Counts bytes in a hex string of the form XX:XX:..., where each byte takes three
                // characters except the last. For example, 8 characters give (8+1)/3 = 3.
                int p_len = (p.Length + 1) / 3;
                // Each policy adds its own SEQUENCE header (2) plus the OID header (2) plus the
                // OID bytes. A 3-byte OID adds 7, and its entry reads "30:05:06:03:...".
                policy_len += (2 + p_len) + 2;
                // Lengths are written as a single hex byte, the DER short form, which covers
                // lengths up to 127.
                policies.Add("30:" + string.Format("{0:X2}", p_len + 2) + ":06:" + string.Format("{0:X2}", p_len) + ":" + p);
            }

            string sCritical = context.CertificateRequestData.CertificatePolicies.critical ? "critical," : "";
            string sTemplateId = Shared.strDefaultCertificateTemplate;
            // The configured template OID is used only when it is present and non-empty; otherwise
            // the shared default applies.
            if (context.CertificateRequestData.TemplateId != null && context.CertificateRequestData.TemplateId.oid != null && context.CertificateRequestData.TemplateId.oid.Length > 0)
                sTemplateId = context.CertificateRequestData.TemplateId.oid;
            string ot = Utils.oid2der(sTemplateId, true) + ":02:01:01:02:01:00"; // ASN1:SEQUENCE:cert_template_wrapper_int, cert_template_wrapper_int = SEQ{Template_OID(06), Type(02), Major(01), Type(02), Minor(01), Minor Value(00)}
            // The SEQUENCE length is the byte count of ot, computed the same way as for the
            // policies.
            string certTemplate = $"DER:30:{string.Format("{0:X2}", (ot.Length + 1) / 3)}:{ot}";
            // The 1.2.643.100.111 value writes 3 when the token's Version is above 2 and 2
            // otherwise. It keeps backslash-escaped quotes inside the text.
            Dictionary<string, string> extensions = new Dictionary<string, string>
            {
                // KeyUsage
                { "keyUsage", string.Join(",", context.CertificateRequestData.BasicKeyUsage.usages) },
                
                // ExtendedKeyUsage
                { "extendedKeyUsage", string.Join(",", context.CertificateRequestData.ExtendedKeyUsage.usages) },

                // CertificatePolicies
                { "2.5.29.32", $"{sCritical}DER:30:{string.Format("{0:X2}", policy_len)}:{string.Join(":", policies)}" },

                // шаблон сертификата
                { "1.3.6.1.4.1.311.21.7", certTemplate },
                
                // Версия СКЗИ + микропрограммы 
                { "1.2.643.100.111", "ASN1:UTF8String:СКЗИ \\\"Рутокен ЭЦП " + (Token(context.Container.Serial).Version > 2 ? "3" : "2") + ".0\\\"" }
            };

            // заполняем запрос данными            
            return Token(context.Container.Serial).CreateCSR(context.CertificateRequestData.DistinguishedName, attributes, extensions);
        }

        public byte[] SignData(CryptoContext context, byte[] data)
        {
            // Signing needs a logged-in session, so the PIN goes to Session. The flag value 1 is
            // passed on unchanged.
            Session(context.Container.Serial, context.Password);

            // подписываем
            return Token(context.Container.Serial).Pkcs7Sign(context, data, 1u);
        }

        public void StoreCertificate(CryptoContext context, byte[] certificate)
        {
            Session(context.Container.Serial);

            // закидываем с сертификат
            Token(context.Container.Serial).StoreCertificate(context, certificate);
            // The certificate is first written to the token, then recorded on the physical-token
            // object under the container's user id.
            ptoken(context.Container.Serial).StoreCertificate(context.Container.UserId, certificate);
        }

        /// <summary>
        /// Encoded OID bytes set as CKA_GOSTR3410_PARAMS on both keys of a generated pair.
        /// </summary>
        private static readonly byte[] bGost3410Params = Utils.oid2bytes("1.2.643.2.2.35.1", true);

        /// <summary>
        /// Set as CKA_GOSTR3411_PARAMS on the private key only.
        /// </summary>
        private static readonly byte[] bGostR3411_256 = Utils.oid2bytes("1.2.643.7.1.1.2.2", true);

        public bool ImportExistingKey(KeyConfig config)
        {
            // Fails with the TOKEN_UNPLUGGED code when the serial is not in the map. Otherwise the
            // method returns true unless ImportLegacyKey throws.
            if (ptoken(config.KeySerial) == null)
                throw new GARDELIXException(LS(I.ERR_NO_TOKEN), S.ERROR_LITERAL.TOKEN_UNPLUGGED);

            ptoken(config.KeySerial).ImportLegacyKey(config);
            return true;
        }

        /// <summary>
        /// Checks only that the serial is in the map; no session is opened.
        /// </summary>
        public bool CheckCryptoContainerAvailable(CryptoContext context) => (ptoken(context.Container.Serial) != null);

        public List<KeyValuePair<int, byte[]>> SearchForLegacyCertificates(CryptoContext context, List<int> knownCerts)
        {
            Session(context.Container.Serial);
            // The search is bounded by Info.SlotCount, which is 10, and is given the already known
            // certificate numbers.
            return Token(context.Container.Serial).SearchForCertificates(Info.SlotCount, knownCerts);
        }

        public void SaveMetadata(CryptoContext context, byte[] data)
        {
            // The metadata calls need only a session, with no login.
            Session(context.Container.Serial);
            Token(context.Container.Serial).SaveMetadata(data);
        }

        public void DeleteMetadata(CryptoContext context)
        {
            Session(context.Container.Serial);
            Token(context.Container.Serial).DeleteMetadata();
        }

        public byte[] LoadMetadata(CryptoContext context)
        {
            Session(context.Container.Serial);
            return Token(context.Container.Serial).LoadMetadata();
        }

        public void TokenPluggedIn(PhysicalToken physicalToken)
        {
            // A repeated plug-in event for a serial already in the map is ignored, so the existing
            // token object and its session are kept.
            if (!tokens.ContainsKey(physicalToken.Serial))
            {
                var rt = new RutokenECP2PKCS11();
                // The token object's version is set from the serial before it is stored;
                // MakeCertificateRequest later reads that Version.
                rt.SetVersion(physicalToken.Serial);
                physicalToken.Token = rt;
                tokens.Add(physicalToken.Serial, physicalToken);
            }
        }

        public void TokenRemoved(PhysicalToken physicalToken)
        {
            // The session is closed and the object disposed before the entry is dropped. Remove
            // does nothing for an unknown serial.
            DoneWithToken(physicalToken.Serial);
            tokens.Remove(physicalToken.Serial);
        }

        public List<string> Enumerate()
        {
            // Uses a throwaway module object. The serial list comes from a fresh scan, and nothing
            // is added to tokens.
            var module = new RutokenECP2PKCS11();
            return module.Enumerate();
        }

        public void DeleteKey(CryptoContext context)
        {
            int Slot = context.Container.Slot;
            // A container with a certificate is "active" and one without is "new". For example,
            // Slot 2 without a certificate gives "slot[2][new]".
            string certStage = context.Container.Certificate == null ? "new" : "active";
            string keyid = $"slot[{Slot}][{certStage}]";
            Session(context.Container.Serial);
            // Key metadata is removed only when DeleteAll reports that something was deleted.
            if (Token(context.Container.Serial).DeleteAll(keyid))
                ptoken(context.Container.Serial).RemoveKeyMetadata(context.Container);
        }
    }
}
