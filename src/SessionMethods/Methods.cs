/*
 * Implements the named requests a browser session can call, each as a BrowserSessionMethod
 * subclass tagged with a SessionMethod attribute that carries its request name. MethodProcessor
 * finds every tagged type by reflection once and keeps one instance per name. For each request it
 * copies its own session and message into the matching handler and runs that handler's
 * doProcessMessage. Handlers read request fields through getString, getInt and getBool, work on
 * session keys, 1C files and signing, and return a JToken. Failures are raised as
 * GARDELIXException with a localized message.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Windows.Forms;

namespace GARDELIX.SessionMethods
{
    using S = SessionMethods_loc;
    [SessionMethod("write-1c-file")]
    class Write1CFile: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // DATA must be Base64; Convert.FromBase64String throws a FormatException on malformed
            // input before anything is written.
            string DATA = getString("DATA");

            Integrate1C.Write1CFile(UserId, Convert.FromBase64String(DATA));

            return new JObject();
        }
    }

    [SessionMethod("read-1c-file")]
    class Read1CFile: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject obj = new JObject ();
            obj.Add("DATA", Integrate1C.Read1CFile(UserId));
            return obj;
        }
    }

    [SessionMethod("set-1c-path")]
    class Set1CPath: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string path = Integrate1C.Set1CPath(UserId);
            JObject obj = new JObject ();

            // A null path is reported as the user declining, as an error rather than as an empty
            // result.
            if (path != null)
                obj.Add ("PATH", path);
            else
                throw new GARDELIXException (S.LS (S.I.ERR_USER_REFUSED_1C));
            
            return obj;
        }
    }

    /// <summary>
    /// With GARDELIX_USER_ID present, the currently enumerated key for UserId is re-registered under
    /// the new identifiers; without it, a key folder is imported from disk.
    /// </summary>
    [SessionMethod("import-legacy-key")]
    class ImportKey: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // With throwIfAbsent set the id is required, so the else branch below runs only if
            // getString can still return null.
            string user_id = getString("GARDELIX_USER_ID", throwIfAbsent: true);

            if (user_id != null) {
                string legacy_user_id = getString("GARDELIX_LEGACY_USER_ID");
                string user_name = getString("GARDELIX_LEGACY_USER_NAME");
                KeyInstance key;
                // The key is looked up under the session's UserId, not the new user_id, and
                // keysLock is held only for the lookup.
                lock (BrowserSession.keysLock)
                    BrowserSession.keys.TryGetValue (UserId, out key);

                if (key == null) {
                    throw new GARDELIXException (S.LS (S.I.ERR_KEY_NOT_FOUND), GARDELIX.S.ERROR_LITERAL.KEY_NOT_FOUND);
                }

                var config = new KeyConfig ();
                config.UserId = user_id;
                config.LegacyUserId = legacy_user_id;
                config.UserName = user_name;
                config.KeySerial = key.Container.Serial;

                bool password_ok = false;
                // Prompts until CheckPassword accepts, with a 30-minute deadline per prompt, and
                // evicts a rejected password from the session cache before the next attempt. There
                // is no attempt limit, so the loop ends only on success or on an exception.
                while (!password_ok) {                    
                    var password = session.GetPassword (user_id, key.IsHardware, DateTime.Now.AddMinutes (30));
                    password_ok = key.CheckPassword (password, false);
                    if (!password_ok)
                        session.cache.Evict (user_id);
                }

                key.CryptoProvider.ImportExistingKey (config);
                var container = key.Container;
                // Example: a legacy id of 4 characters is stored as the container's UserId, while
                // one of 7 or more characters is replaced by the session's UserId.
                container.UserId = (legacy_user_id.Length > 6) ? UserId : legacy_user_id;
                container.UserName = user_name;
                container.Persist ();
            } else {
                ImportOldKey ();
            }
            return new JObject ();
        }

        private KeyInstance ImportOldKey()
        {
            string appdata = Environment.GetFolderPath (System.Environment.SpecialFolder.ApplicationData);
            string[] keypath_additions = {"", "ralvovio", "galrivan", "bellalor", "welrozo", "eldavan"};
            string keypath = null;
            // Every candidate folder is checked and the last one that exists wins; the empty entry
            // stands for the gardelix\keys folder directly under appdata. If none exists, keypath
            // stays null for the folder dialog.
            foreach (var k in keypath_additions) {
                if (Directory.Exists (Path.Combine (appdata, k, "gardelix", "keys"))) {
                    keypath = Path.Combine (appdata, k, "gardelix", "keys");
                }
            }

            var dir = UI.BrowseForFolder (keypath, S.LS (S.I.STR_IMPORT_KEY), S.LS (S.I.STR_SELECT_DIRECTORY));

            if (dir == null)
                throw new GARDELIXException (S.LS (S.I.ERR_USER_REFUSED), GARDELIX.S.ERROR_LITERAL.CANCELED_BY_USER);

            if (!File.Exists (Path.Combine (dir, "key.cfg"))) {
                throw new GARDELIXException (S.LS (S.I.ERR_NO_KEY_IN_DIR));
            }

            var cfg = new KeyConfig (Path.Combine (dir, "key.cfg"));
            if (cfg.KeyId == null) {
                throw new GARDELIXException (S.LS (S.I.ERR_CONFIG_NO_ID));
            }

            var provider = CryptoProviderType.Unknown;
            // The provider name from key.cfg is matched against CryptoProviderType ignoring case,
            // and an unknown name stops the import.
            if (!Enum.TryParse (cfg.KeyCryptoProviderType, true, out provider)) {
                throw new GARDELIXException (String.Format (S.LS (S.I.ERR_UNSUPP_CRYPTOPROVIDER), cfg.KeyCryptoProviderType));
            }

            // Keys are enumerated before the lookup, so a key already known under cfg.UserId is
            // rejected with ERR_ALREADY_AVAILABLE.
            session.EnumerateKeys ();
            KeyInstance key;
            lock (BrowserSession.keysLock)
                BrowserSession.keys.TryGetValue (cfg.UserId, out key);

            if (key == null) {
                var crypto_provider = CryptoRegistry.GetInstance (provider);
                try {
                    crypto_provider.ImportExistingKey (cfg);
                } catch (Exception e) {
                    // A provider failure becomes a GARDELIXException carrying only its message;
                    // any other exception is rethrown unchanged with its stack trace.
                    if (e is CryptoProviders.CryptoProviderException)
                        throw new GARDELIXException (e.Message);
                    else
                        throw;
                }
                // After the import the keys are enumerated again and the new key is fetched. If it
                // is still not listed, the method returns null.
                session.EnumerateKeys ();
                lock (BrowserSession.keysLock)
                    BrowserSession.keys.TryGetValue (cfg.UserId, out key);
                return key;
            } else {
                throw new GARDELIXException (S.LS (S.I.ERR_ALREADY_AVAILABLE));
            }
        }
    }

    [SessionMethod("get-providers")]
    class GetCryptoProviders: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var arr = new JArray ();
            // One entry per registered provider, giving its enum name and whether it is
            // hardware-based.
            foreach (var p in CryptoRegistry.CryptoProviders) {
                arr.Add (new JObject {
                    { "PROVIDER_NAME", Enum.GetName (typeof (CryptoProviderType), p.Key) },
                    { "IS_HARDWARE", p.Value.Hardware }
                });
            }
            var obj = new JObject (){
                { "GARDELIX_CRYPTO_PROVIDERS", arr }
            };
            return obj;
        }
    }

    [SessionMethod("get-loaded-key")]
    class GetLoadedKey: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            JObject o = new JObject ();
            // Without an active key the response is an empty object.
            if (session.activeKey != null) {
                o.Add ("USER_ID", session.activeKey.Container.UserId);
            }
            return o;
        }
    }

    [SessionMethod("sign")]
    class Sign: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            string GARDELIX_CONTENT = getString ("GARDELIX_CONTENT", throwIfAbsent: true);
            string GARDELIX_CONTEXT = getString ("GARDELIX_CONTEXT", throwIfAbsent: true);
            bool show_sign_dialog = true;
            // The sign dialog is shown unless the request explicitly sets
            // GARDELIX_SHOW_SIGN_DIALOG to false.
            if (message.ContainsKey ("GARDELIX_SHOW_SIGN_DIALOG")) {
                show_sign_dialog = message ["GARDELIX_SHOW_SIGN_DIALOG"].Value<bool> ();
            }
            var data = new DataToSign (GARDELIX_CONTENT, null, 1) { Deadline = DateTime.Now.AddSeconds (50), ShowSignDialog = show_sign_dialog };
            // The active key is checked before any files are read, using the same 50-second
            // deadline that is stored on the data.
            session.CheckActiveKey (data.Deadline);

            if (message.ContainsKey ("GARDELIX_FILES")) {
                var files = message ["GARDELIX_FILES"];
                foreach (JToken file in files) {
                    MemoryStream ms = new MemoryStream ();
                    BinaryWriter bw = new BinaryWriter (ms);
                    // FILE_DATA is an array of Base64 chunks. BinaryWriter.Write(byte[]) writes
                    // raw bytes with no length prefix, so the chunks are joined in order into one
                    // stream.
                    foreach (JToken data_part in file["FILE_DATA"]) {
                        bw.Write (Convert.FromBase64String (data_part.Value<string> ()));
                    }
                    data.AppendFile (file ["FILE_NAME"].Value<string> (), ms);
                }
            }
            string response = GARDELIX.Forms.UI.ShowPreview(data);
            
            // A null result lets signing go ahead; any other string is raised as the error message
            // and nothing is signed.
            if (response != null) {
                throw new GARDELIXException (response);
            }

            session.activeKey.Sign (data);

            var result = new JObject (){
                { "GARDELIX_CONTEXT", GARDELIX_CONTEXT },
                { "GARDELIX_KEY_ID", data.KeyId },
                { "GARDELIX_MAC_ADDRESS_LIST", Shared.GetMac(hostUri, cached: true) },
                { "GARDELIX_RANDOM", Utils.GenerateRandomString(8, "0123456789ABCDEF") },
                { "GARDELIX_SHOW_SIGN_DIALOG", data.ShowSignDialog }
            };

            // The content signature and the file signature list are each added only when present,
            // so an empty file list leaves out GARDELIX_FILE_SIGNATURES.
            if (data.HasContent) {
                result.Add ("GARDELIX_SIGNATURE", Convert.ToBase64String (data.Signature));
            }

            if (data.HasFiles) {
                JArray jarr = new JArray ();
                foreach (var file in data.FilesToSign) {
                    jarr.Add (
                        new JObject (){
                            { "FILE_ID", file.SHA1 },
                            { "FILE_NAME", file.FileName },
                            { "FILE_SIGNATURE", Convert.ToBase64String (file.Signature) }
                        }
                    );
                }
                if (jarr.Count > 0)
                    result.Add ("GARDELIX_FILE_SIGNATURES", jarr);
            }

            return result;
        }
    }

    [SessionMethod("sign-async")]
    class SignAsync: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // The 110-second deadline covers both the key check and the queued batch. Only
            // GARDELIX_FILE_URL is required. The batch is queued on asyncSignJob and an empty
            // object is returned at once, without waiting for signing.
            DateTime deadline = DateTime.Now.AddSeconds (110);
            session.CheckActiveKey (deadline);

            // Identifiers and urls
            string GARDELIX_BATCH_ID = getString ("GARDELIX_BATCH_ID", throwIfAbsent: false);
            int    GARDELIX_DOCUMENT_COUNT = getInt ("GARDELIX_DOCUMENT_COUNT", throwIfAbsent: false);
            string GARDELIX_GET_URL = getString ("GARDELIX_GET_URL", throwIfAbsent: false);
            string GARDELIX_PUT_URL = getString ("GARDELIX_PUT_URL", throwIfAbsent: false);
            string GARDELIX_FILE_URL = getString ("GARDELIX_FILE_URL", throwIfAbsent: true);
            string GARDELIX_CANCEL_URL = getString ("GARDELIX_CANCEL_URL", throwIfAbsent: false);

            session.asyncSignJob.AddDocumentsBatch (
                new DocumentsBatch {
                    Id = GARDELIX_BATCH_ID,
                    Key = session.activeKey,
                    DocumentsCount = GARDELIX_DOCUMENT_COUNT,
                    GardelixGetUrl = GARDELIX_GET_URL,
                    GardelixPostUrl = GARDELIX_PUT_URL,
                    GardelixFileUrl = GARDELIX_FILE_URL,
                    GardelixCancelUrl = GARDELIX_CANCEL_URL,
                    MacAddress = Shared.GetMac (hostUri, cached: true),
                    Deadline = deadline,
                    GardelixSysInfo = Shared.GetSysInfo ()
                }
            );
            return new JObject ();
        }
    }

    [SessionMethod("get-info")]
    class GetInfo: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            var o = new JObject { 
                { "GARDELIX_KEY_COUNT", BrowserSession.keys.Count },
                { "GARDELIX_SESSION_ID", session.id },
                { "version", Shared.Version }
            };
            return o;
        }
    }

    class MethodProcessor: BrowserSessionMethod
    {
        Dictionary<string, BrowserSessionMethod> methods;

        /// <summary>
        /// Each type in the running assembly that carries SessionMethod is created once through its
        /// parameterless constructor. Two types with the same name make Dictionary.Add throw.
        /// MethodProcessor has no attribute, so it is not registered itself.
        /// </summary>
        public MethodProcessor()
        {
            methods = new Dictionary<string, BrowserSessionMethod>();
            //заполняем список методов
            foreach (var type in Assembly.GetExecutingAssembly().GetTypes()) {
                SessionMethod method_attr = type.GetCustomAttribute (typeof(SessionMethod)) as SessionMethod;
                if (method_attr != null) {
                    var method = Activator.CreateInstance (type) as BrowserSessionMethod;
                    methods.Add (method_attr.MethodName, method);
                }
            }
        }

        /// <summary>
        /// Handler instances are shared between calls, so their session and message are overwritten
        /// on each dispatch. An unknown methodName raises ERR_UNSUPP_METHOD.
        /// </summary>
        public override JToken doProcessMessage()
        {
            BrowserSessionMethod method;
            if (methods.TryGetValue (methodName, out method)) {
                method.session = this.session;
                method.message = this.message;
                return method.doProcessMessage ();
            }

            throw new GARDELIXException (S.LS (S.I.ERR_UNSUPP_METHOD));
        }
    }

    [SessionMethod("exit")]
    class Exit: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            return new JObject { { "status", "exit" } };
        }
    }

    [SessionMethod("get-1c-path")]
    class Get1CPath: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // Unlike set-1c-path, a missing path here yields an empty object rather than an error.
            string path = Integrate1C.Get1CPath(UserId);
            JObject obj = new JObject ();

            if (path != null) {
                obj.Add ("PATH", path);
            }
            
            return obj;
        }
    }

    [SessionMethod("unload-key")]
    class UnloadKey: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            session.UnloadKey ();
            return new JObject ();
        }
    }

    [SessionMethod("load-key")]
    class LoadKey: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // The password prompt runs first with a 50-second deadline. The context is removed in
            // finally, so it is released whether loading succeeds or throws.
            string password_context_id = session.NewPasswordContext (UserId, false);
            var password_context = session.GetPasswordContext (password_context_id);
            session.PreLoadKeyAskPassword (password_context, DateTime.Now.AddSeconds (50));
            try {
                session.LoadKeyWithPassword (password_context, false);
            } finally {
                session.RemovePasswordContext (password_context);
            }

            var parser = new CertificateParser (session.activeKey.Certificate);
            // parser.DN is inserted verbatim between the brackets, so it must already be a
            // comma-separated list of JSON values; Json.NET accepts the unquoted DN property name.
            var result = JsonConvert.DeserializeObject<JObject> ("{DN:[" + parser.DN + "]}");
            result.Add ("KEY_ID", session.activeKey.Container.KeyId);

            return result;
        }
    }

    [SessionMethod("get-mac-address")]
    class GetMacAddress: BrowserSessionMethod
    {
        public override JToken doProcessMessage()
        {
            // The "dynamic" flag inverts cached; when the flag is absent or false, the cached
            // address is requested.
            var o = new JObject { { "GARDELIX_MAC_ADDRESS", Shared.GetMac (hostUri, !getBool("dynamic")) } };
            return o;
        }
    }

    /// <summary>
    /// The name given here is the request name that MethodProcessor uses as its dictionary key.
    /// </summary>
    class SessionMethod: Attribute
    {
        private readonly string methodName;

        public SessionMethod(string methodName)
        {
            this.methodName = methodName;
        }

        public string MethodName
        {
            get {
                return methodName;
            }
        }
    }
}
