/*
 * Provides static helpers shared across the host: localized messages, JSON configuration getters,
 * the program version, adapter MAC discovery, a file logger, ECDSA signature checks against
 * built-in keys, and a system-parameter flag string. All state is static, and the static
 * constructor fills Version, UpdateVersion and publicKeys before any member runs. The GetConfig
 * getters return only their defaults until SetConfiguration supplies an object. GetMac scans the
 * adapters on its first call and reuses that result, and most members report through Log to one
 * file beside the assembly.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using global::GARDELIX.gardelix_sysinfo;
using EllipticCurve;
using System.Diagnostics;

namespace GARDELIX
{
    class Shared
    {
        internal enum I     // Общие строки сообщений, мульти-язычные
        {
            ERR_USER_TIMEOUT,      // Тайм-аут ожидания действий пользователя
            ERR_USER_REFUSED_TO_SELECT,     // Пользователь отказался от выбора
            ERR_USER_REFUSED_TO_SIGN,       // Пользователь отказался от подписания документа
            ERR_USER_REFUSED_PASSWORD,      // Пользователь отказался от ввода пароля
        }

        internal enum Ids //Возвращаемые коды ошибок
        {
            ID_USER_TIMEOUT,         //Тайм-аут ожидания ответа пользователя
            ID_USER_REFUSED_TO_SIGN, //Пользователь отказался от подписания
            ID_EXCEPTION             //Внутренняя ошибка
        }

        public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>> {
            { Language.RU, new Dictionary<I, string> {
                { I.ERR_USER_TIMEOUT,          "Тайм-аут ожидания действий пользователя" },
                { I.ERR_USER_REFUSED_TO_SELECT,     "Пользователь отказался от выбора" },
                { I.ERR_USER_REFUSED_TO_SIGN,  "Пользователь отказался от подписания документа" },
                { I.ERR_USER_REFUSED_PASSWORD, "Пользователь отказался от ввода пароля" }
            }},
            { Language.EN, new Dictionary<I, string> {
                { I.ERR_USER_TIMEOUT,          "Timeout waiting for user action" },
                { I.ERR_USER_REFUSED_TO_SELECT, "The user has declined the choice" },
                { I.ERR_USER_REFUSED_TO_SIGN,  "The user refused to sign the document" },
                { I.ERR_USER_REFUSED_PASSWORD, "The user refused to enter the password" }
            }}
        };

        public const string RegKeyPath = @"Software\GARDELIX";
        public const string RegWeakPwdFormDisabledUntil = "WeakPwdFormDisabledUntil";

        /// <summary>
        /// Uses the language currently set on LocalizableForm with no fallback, so that language
        /// must be a key of strings.
        /// </summary>
        public static string LS(I id)
        {
            return strings[LocalizableForm.language][id];

        }
        /// <summary>
        /// Name of the system-wide event that UpdateManager.CleanUp creates and sets; other
        /// processes can open the same event by this name.
        /// </summary>
        public const string EVENT_CLEANUP = "gardelix-plugin cleanup event";

        public const string STR_METADATA_IMPORT_REQUIRED = "Неизвестный ключ";

        /// <summary>
        /// Set once in the static constructor, with two digits per version component.
        /// </summary>
        public static readonly string Version;

        /// <summary>
        /// Version recorded in a downloaded update manifest, or the running Version when reading
        /// the manifest throws.
        /// </summary>
        public static string UpdateVersion;
        /// <summary>
        /// Filled once from strKeys in the static constructor; CheckSignature accepts a signature
        /// that any one of these keys verifies.
        /// </summary>
        public static readonly List<byte[]> publicKeys = new List<byte[]>();

        private static readonly string[] strKeys =
        {
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEl+X+qLqApEr8GdUHV90SzWEho3gaaR1gTsgblL2PhnxLTymUb7nYEGV0p/tpMl5X6WmXgm40XSXNvC0NGqzrcQ==",
            "MFYwEAYHKoZIzj0CAQYFK4EEAAoDQgAEIAwjZM8Gvwh74LUvcZoV4spnsIUWLDCoazqMcDqDPEj3+oG4ZMw3C1bE9YTLrs+C7EQhloujmlZc+NZovutJ0g=="
        };

        public const string DLL_JACARTA2 = "jcPKCS11-2.dll";
        public const string DLL_RUTOKEN2 = "rtPKCS11ECP.dll";

        public const int GARDELIX_PASSWORD_CACHE_TIMEOUT = 300000; //5 мин

        public static readonly string strDefaultCertificateTemplate = "1.2.643.2.2.46.0.8";


        //stores static configuration for DLL
        private static JObject config = new JObject();

        /// <summary>
        /// Replaces the whole object, and the getters read whatever object is current at the time
        /// of each call.
        /// </summary>
        public static void SetConfiguration(JObject config)
        {
            Shared.config = config;
        }

        /// <summary>
        /// Returns the stored value, or defaultValue when the key is missing or reading it throws;
        /// a null config also throws inside the try and yields the default.
        /// </summary>
        public static string GetConfigString(string param, string defaultValue = null)
        {
            try
            {
                if (config.ContainsKey(param))
                    return config.Value<string>(param);
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Same pattern as GetConfigString: a key holding "abc" cannot convert to int, the
        /// exception is swallowed and defaultValue is returned.
        /// </summary>
        public static int GetConfigInt(string param, int defaultValue = 0)
        {
            try
            {
                if (config.ContainsKey(param))
                    return config.Value<int>(param);
            }
            catch { }
            return defaultValue;
        }

        /// <summary>
        /// Missing keys and values that cannot convert to bool both return defaultValue.
        /// </summary>
        public static bool GetConfigBool(string param, bool defaultValue = false)
        {
            try
            {
                if (config.ContainsKey(param))
                    return config.Value<bool>(param);
            }
            catch { }
            return defaultValue;
        }

        static Shared()
        {
            Version v = typeof(Shared).Assembly.GetName().Version;
            Version = string.Format("{0:D2}{1:D2}{2:D2}{3:D2}", v.Major, v.Minor, v.Build, v.Revision);
            try
            {
                // With no update directory GetUploadedVersion returns null and UpdateVersion stays
                // null; only a thrown error, such as a missing or unreadable manifest, falls back
                // to Version.
                UpdateVersion = UpdateManager.GetUploadedVersion();
            }
            catch
            {
                UpdateVersion = Version;
            }
            
            // Decoding happens once here, so CheckSignature works on bytes; an entry that is not
            // valid Base64 makes the type initializer fail.
            foreach (string strKey in strKeys)
            {
                publicKeys.Add(Convert.FromBase64String(strKey));
            }
        }

        /// <summary>
        /// allMACList also serves GetMac as its "already scanned" flag, physicalAddresses maps each
        /// non-loopback unicast IP to its adapter's MAC, and cachedAddress is the MAC that GetMac
        /// returns by default.
        /// </summary>
        public static string cachedAddress = null;
        public static string allMACList = null;
        public static Dictionary<string, String> physicalAddresses = null;
        /// <summary>
        /// Rebuilds physicalAddresses and allMACList from every adapter on each call, replacing the
        /// previous dictionary.
        /// </summary>
        public static void scanNetworkInterfaces()
        {
            physicalAddresses = new Dictionary<string, string>();
            List<string> MACs = new List<string>();
            NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();

            StringBuilder sb = new StringBuilder();

            foreach (NetworkInterface adapter in nics)
            {
                UnicastIPAddressInformationCollection addresses = adapter.GetIPProperties().UnicastAddresses;
                // The raw bytes become colon-separated hex, so 0A 1B 2C 3D 4E 5F gives
                // "0A:1B:2C:3D:4E:5F"; an adapter without a physical address gives "", and its IPs
                // are still mapped to "".
                string MAC = BitConverter.ToString(adapter.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":");

                foreach (UnicastIPAddressInformation address in addresses)
                {
                    string IP = address.Address.ToString();
                    // Loopback addresses are left out, so the "::1" fallback of
                    // GetActiveInterfaceAddress never finds an adapter.
                    if (!IP.Equals("127.0.0.1") && !IP.Equals("::1") && !MAC.Contains(IP))
                        physicalAddresses.Add(IP, MAC);
                }
                // An adapter with several IPs, or two adapters sharing a MAC, adds that MAC once,
                // and empty MACs are not listed.
                if (MAC.Length > 0 && !MACs.Contains(MAC))
                    MACs.Add(MAC);
            }

            foreach (string MAC in MACs)
            {
                // Joins the MACs with a comma and no space, for example
                // "0A:1B:2C:3D:4E:5F,1A:2B:3C:4D:5E:6F".
                if (sb.Length > 0)
                    sb.Append(",");
                sb.Append(MAC);
            }
            allMACList = sb.ToString();

            // A single MAC is cached at once, but GetMac overwrites cachedAddress right after the
            // scan.
            if (MACs.Count == 1)
            {
                cachedAddress = MACs[0];
                Log("cachedAddress is " + cachedAddress);
            }
            Log("allMACList: " + allMACList);
        }

        private static string GetActiveInterfaceAddress(string hostUri)
        {
            string targetUri = hostUri;
            if (targetUri == null || hostUri.StartsWith("file://") || hostUri.StartsWith("http://localhost"))
            {   // If URI of document (file:/// or http://localhost) then use a public service
                targetUri = "https://www.yandex.ru";
            }
            try
            {
                // Only the first resolved address is tried.
                var ip = Dns.GetHostAddresses(new Uri(targetUri).Host)[0];
                var port = (new Uri(targetUri)).Port;
                using var client = new TcpClient();
                client.Client.Connect(ip, port);
                while (!client.Connected)
                    Thread.Sleep(100);
                var endpoint = client.Client.LocalEndPoint as System.Net.IPEndPoint;
                IPAddress activeAddress = endpoint.Address;
                // Only the local address was needed, so the connection is closed at once.
                client.Client.Disconnect(false);
                client.Close();
                return activeAddress.ToString();
            }
            catch (Exception e)
            {
                Log(e);
                return "::1";
            }
        }

        /// <summary>
        /// Returns the MAC of the adapter that carries traffic to hostUri, or the comma-joined list
        /// of all MACs when no adapter matches. The first call scans and fixes cachedAddress from
        /// its own hostUri. Later calls with cached true return that value whatever hostUri they
        /// pass; cached false probes again each time and leaves the cache unchanged.
        /// </summary>
        public static string GetMac(string hostUri, bool cached = true)
        {
            if (allMACList == null)
            {
                scanNetworkInterfaces();
                string IP = GetActiveInterfaceAddress(hostUri);
                if (physicalAddresses.TryGetValue(IP, out var mac))
                    cachedAddress = mac;
                else
                    cachedAddress = allMACList;
            }
            if (cached)
                return cachedAddress;

            string activeIP = GetActiveInterfaceAddress(hostUri);
            if (physicalAddresses.TryGetValue(activeIP, out var activeMac))
                return activeMac;
            else
                return allMACList;
        }

        /// <summary>
        /// Formats the collection as "(a, b, c)" from each address's text; a null address adds an
        /// empty item.
        /// </summary>
        static string addresses(UnicastIPAddressInformationCollection x)
        {
            string str = "";

            foreach (UnicastIPAddressInformation info in x)
            {
                str = (str.Length == 0 ? "(" : str + ", ") + info.Address?.ToString();
            }
            return str + ")";
        }

        /// <summary>
        /// Serializes writes from threads in this process so that lines do not interleave.
        /// </summary>
        static readonly object loggerLock = new object();

        /// <summary>
        /// Append mode creates the file if it is absent and adds to its end; FileShare.ReadWrite
        /// lets other handles, including those of other processes, keep the file open for reading
        /// and writing at the same time.
        /// </summary>
        private static Stream CreateFile(String path)
        {
            return new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
        }

        /// <summary>
        /// Appends one line to the log file beside the program; a failure to write is ignored.
        /// </summary>
        public static void Log(string prefix, string what)
        {
            try
            {
                // The file is opened and closed for every line, so nothing stays open between
                // calls; each line holds local time to the millisecond, the prefix in brackets,
                // then the text.
                lock (loggerLock)
                {
                    using (var writer = new StreamWriter(CreateFile(Path.Combine(GetAppPath(), "gardelix-nmh.log")), Encoding.UTF8))
                    {
                        writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{prefix}] {what}");
                    }
                }
            }
            catch { }
        }

        public static void Log(string what)
        {
            // An unnamed thread gets a prefix such as "systemThread-7", built from its managed id.
            string thName = String.IsNullOrEmpty(Thread.CurrentThread.Name) ? "systemThread-" + Thread.CurrentThread.ManagedThreadId
                : Thread.CurrentThread.Name;
            Log(thName, what);
        }

        /// <summary>
        /// Walks the InnerException chain and logs type, message and stack trace for each level,
        /// with a "caused by:" line between levels; a null exception logs nothing.
        /// </summary>
        public static void Log(string prefix, Exception e)
        {
            while (e != null)
            {
                Log(prefix, "EXCEPTION " + e.GetType().FullName + ": " + e.Message);
                Log(prefix, e.StackTrace);
                e = e.InnerException;
                if (e != null)
                    Log(prefix, "caused by:");
            }
        }

        public static void Log(Exception e)
        {
            string thName = String.IsNullOrEmpty(Thread.CurrentThread.Name) ? "systemThread-" + Thread.CurrentThread.ManagedThreadId
                : Thread.CurrentThread.Name;
            Log(thName, e);
        }


        /// <summary>
        /// Wraps the items in braces with ", " between them: ["a","b"] gives "{a, b}", an empty
        /// list gives "{}", and null returns null.
        /// </summary>
        public static string List2Str(List<string> strings)
        {
            if (strings == null)
                return null;
            StringBuilder sb = new StringBuilder();
            foreach (string s in strings)
            {
                if (sb.Length > 0)
                    sb.Append(", ");
                sb.Append(s);
            }
            return sb.Insert(0, "{").Append("}").ToString();
        }
       
        /// <summary>
        /// Parses the DER key and signature, then verifies against the data turned back into an
        /// ASCII string, because this Ecdsa.verify takes a string; a DER parse error propagates to
        /// the caller.
        /// </summary>
        private static bool ECDSAVerify(byte[] key, byte[] signature, byte[] data)
        {
            PublicKey pubKey = PublicKey.fromDer(key);
            Signature sign = Signature.fromDer(signature);
            return EllipticCurve.Ecdsa.verify(Encoding.ASCII.GetString(data), sign, pubKey);
        }

        /// <summary>
        /// Returns true as soon as one built-in key verifies the signature over strData, and false
        /// when none does; a signature that is not valid Base64 throws FormatException to the
        /// caller.
        /// </summary>
        public static bool CheckSignature(string strSignature, string strData)
        {
            byte[] signature = Convert.FromBase64String(strSignature);
            byte[] data = Encoding.ASCII.GetBytes(strData);
            foreach (var key in publicKeys)
            {
                if (ECDSAVerify(key, signature, data))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Directory of the assembly holding this code; the log file lives here, and it need not be
        /// the current working directory that UpdateManager uses.
        /// </summary>
        public static string GetAppPath()
        {
            string path = Assembly.GetExecutingAssembly().Location;
            return Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Turns the low four bits of the flags into four letters, highest bit first, with the
        /// lowest bit inverted. For flags 0b1010: bit 8 is set (T), bit 4 is clear (F), bit 2 is
        /// set (T), and bit 1 is clear but inverted (T), giving "TFTT". If reading the flags
        /// throws, the fixed "TTTF" is returned.
        /// </summary>
        public static string GetSysInfo()
        {
            try
            {
                long flags = SystemParametersMonitor.GetSystemParameters();
                string result = "";
                for (int f = 8; f >= 1; f >>= 1)
                    result += ((((flags & f) > 0) ^ (f == 1)) ? 'T' : 'F');
                return result;
            }
            catch
            {
                return "TTTF";
            }
        }
    }
}
