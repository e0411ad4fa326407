using System;
using System.IO;
using System.Linq;
using System.Text;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Keys on a disk: CryptoPro CSP 4.0 and Message-PRO through their library stand-ins.
    /// </summary>
    [Collection("program")]
    public class DiskKeyTests
    {
        const string Password = "Xq7#Lm2$Vp9z", NewPassword = "Zt4%Rk8&Wb3y";

        /// <summary>
        /// Base64 of UTF-8 XML; the &amp;quot; entities come back as plain quotes, so KeyLifeOnDisk
        /// expects the organization ООО "Тест".
        /// </summary>
        public static string CsrXml => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "<CsrData><Subject><OID><Key>2.5.4.3</Key><Value>Иванов Иван</Value></OID>" +
            "<OID><Key>2.5.4.10</Key><Value>ООО &quot;Тест&quot;</Value></OID></Subject>" +
            "<BasicKeyUsage critical=\"true\"><Flag>digitalSignature</Flag><Flag>nonRepudiation</Flag></BasicKeyUsage>" +
            "<ExtendedKeyUsage critical=\"false\"><OID><Key>1.3.6.1.5.5.7.3.2</Key></OID></ExtendedKeyUsage>" +
            "<CertificatePolicies critical=\"false\"><OID><Key>1.2.643.100.113.1</Key></OID></CertificatePolicies>" +
            "<BasicConstraints critical=\"true\" ca=\"false\"/>" +
            "<SignAlgorithm><OID><Key>1.2.643.7.1.1.3.2</Key></OID></SignAlgorithm>" +
            "<KeyAlgorithm><OID><Key>1.2.643.2.2.35.1</Key></OID></KeyAlgorithm></CsrData>"));

        /// <summary>
        /// The same request fields in JSON form, with Subject keyed by OID; sent unencoded, unlike
        /// CsrXml.
        /// </summary>
        public const string CsrJson = "{\"Subject\": {\"2.5.4.3\": \"Петров Пётр\", \"2.5.4.10\": \"ООО Json\"}, " +
            "\"BasicKeyUsage\": {\"Flag\": [\"digitalSignature\"], \"critical\": true}, " +
            "\"ExtendedKeyUsage\": {\"Keys\": [\"1.3.6.1.5.5.7.3.2\"], \"critical\": false}, " +
            "\"CertificatePolicies\": {\"Keys\": [\"1.2.643.100.113.1\"], \"critical\": false}, " +
            "\"BasicConstraints\": {\"critical\": true, \"ca\": false}, " +
            "\"SignAlgorithm\": \"1.2.643.7.1.1.3.2\", \"KeyAlgorithm\": \"1.2.643.2.2.35.1\"}";

        /// <summary>
        /// create-csr with the device and new-password dialogs answered; the request as PEM.
        /// </summary>
        internal static string CreateCsr(string session, string user, string provider, string csrData, string password)
        {
            // The dialog answers are set up before Host.Call so they are already waiting when the
            // dialogs open; the waits after the call surface any error from answering them.
            var device = Dialogs.Select<SelectDeviceForm>("lbMedia", "/");
            var typed = Dialogs.Password(password);
            var reply = Host.Call(session, "create-csr", new JObject {
                { "GARDELIX_USER_ID", user }, { "GARDELIX_USER_NAME", "Иванов Иван" },
                { "GARDELIX_CSR_DATA", csrData }, { "cryptoProvider", provider } });
            device.Wait();
            typed.Wait();
            // A reply without hasError is a success; the whole reply is the failure message.
            Assert.True(reply["hasError"] == null, reply.ToString());
            return (string)reply["data"]["requestPem"];
        }

        /// <summary>
        /// A certificate for the request, issued by a test CA; returns its PEM and leaves ca.pem in dir.
        /// </summary>
        internal static string Issue(string dir, string requestPem)
        {
            // SelfSigned leaves cert.pem and key.pem; they are renamed first because Certs.Issue
            // writes the user certificate to cert.pem.
            Certs.SelfSigned(dir, "/CN=Test CA");
            // File.Move throws when ca.pem already exists, so Issue works once per dir.
            File.Move(Path.Combine(dir, "cert.pem"), Path.Combine(dir, "ca.pem"));
            File.Move(Path.Combine(dir, "key.pem"), Path.Combine(dir, "cakey.pem"));
            File.WriteAllText(Path.Combine(dir, "user.req"), requestPem);
            Certs.Issue(dir, "user.req", "-cert ca.pem -keyfile cakey.pem");
            return File.ReadAllText(Path.Combine(dir, "cert.pem"));
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void ProviderIsListed(string provider)
        {
            Host.OpenedSession("disk-providers");
            var providers = Host.Call("disk-providers", "get-providers")["data"]["GARDELIX_CRYPTO_PROVIDERS"];
            var entry = providers.First(p => (string)p["PROVIDER_NAME"] == provider);
            Assert.False((bool)entry["IS_HARDWARE"]);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void KeyLifeOnDisk(string provider)
        {
            // A fresh user id per run keeps keys from earlier runs out of the lookups below.
            string session = "disk-" + provider, user = "u-" + Guid.NewGuid().ToString("N"), dir = Certs.TempDir();
            Host.OpenedSession(session);
            string pem = CreateCsr(session, user, provider, CsrXml, Password);
            File.WriteAllText(Path.Combine(dir, "req.pem"), pem);
            Certs.Run("req -in req.pem -verify -noout", dir);
            // The nameopt flags print the subject as UTF-8 with "CN = value", the form the
            // assertion matches.
            Assert.Contains("CN = Иванов Иван", Certs.Run("req -in req.pem -noout -subject -nameopt utf8,sep_comma_plus_space,space_eq", dir));

            string certificate = Issue(dir, pem);
            // as the portal does later, in a session that lists the keys first
            Host.Call(session, "enumerate-keys");
            var typed = Dialogs.Password(Password);
            var finalized = Host.Call(session, "finalize-key", new JObject { { "GARDELIX_USER_ID", user }, { "certificate", certificate } });
            Assert.True(finalized["hasError"] == null, finalized.ToString());
            typed.Wait();
            // First throws when the finalized key is not listed at all.
            var key = Host.Call(session, "enumerate-keys")["data"]["KEYS"].First(k => (string)k["USER_ID"] == user);
            Assert.Equal("OK", (string)key["status"]);
            Assert.Equal("ООО \"Тест\"", (string)key["ORGANIZATION"]);
        }
    
        /// <summary>
        /// A finalized key of the provider for a new user; ca.pem, the issuer, stays in dir.
        /// </summary>
        internal static string MakeKey(string provider, string dir, string csrData = null)
        {
            string session = "make-" + Guid.NewGuid().ToString("N"), user = "u-" + Guid.NewGuid().ToString("N");
            Host.OpenedSession(session);
            string certificate = Issue(dir, CreateCsr(session, user, provider, csrData ?? CsrXml, Password));
            Host.Call(session, "enumerate-keys");
            var typed = Dialogs.Password(Password);
            Host.Call(session, "finalize-key", new JObject { { "GARDELIX_USER_ID", user }, { "certificate", certificate } });
            typed.Wait();
            return user;
        }



        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void RequestFromJsonData(string provider)
        {
            string session = Host.Fresh("json"), dir = Certs.TempDir();
            File.WriteAllText(Path.Combine(dir, "req.pem"), CreateCsr(session, "u-" + Guid.NewGuid().ToString("N"), provider, CsrJson, Password));
            Certs.Run("req -in req.pem -verify -noout", dir);
            string subject = Certs.Run("req -in req.pem -noout -subject -nameopt utf8,sep_comma_plus_space,space_eq", dir);
            Assert.Contains("CN = Петров Пётр", subject);
            Assert.Contains("O = ООО Json", subject);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void LoadAsksAgainAfterWrongPassword(string provider)
        {
            string user = MakeKey(provider, Certs.TempDir()), session = Host.Fresh("load");
            var wrong = Dialogs.Password("Wrong#Pass1");
            // The right password is armed only after the wrong one was typed, so the first dialog
            // gets the wrong one and the second the right one.
            var right = wrong.ContinueWith(_ => Dialogs.Password(Password).Wait());
            var loaded = Host.Call(session, "load-key", user, null);
            right.Wait();
            Assert.Equal("Иванов Иван", (string)loaded["DN"].First(x => (string)x["OID"] == "2.5.4.3")["VALUE"]);
            Assert.NotNull(loaded["KEY_ID"]);
            Assert.Equal(user, (string)Host.Call(session, "get-loaded-key", user, null)["USER_ID"]);
            Host.Call(session, "unload-key", user, null);
            // After unload-key no key is loaded in the session.
            Assert.Null(Host.Call(session, "get-loaded-key")["data"]["USER_ID"]);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void PreloadAskLoadInThreeSteps(string provider)
        {
            string user = MakeKey(provider, Certs.TempDir()), session = Host.Fresh("preload");
            // The CONTEXT_ID from preload-key ties ask-password and load-key-with-password to the
            // same key.
            string context = (string)Host.Call(session, "preload-key", user, null)["CONTEXT_ID"];
            var typed = Dialogs.Password(Password);
            Assert.NotNull(Host.Call(session, "ask-password", user, new JObject { { "CONTEXT_ID", context } })["HASH_RESULT"]);
            typed.Wait();
            var loaded = Host.Call(session, "load-key-with-password", user, new JObject { { "CONTEXT_ID", context }, { "WEAK_PASSWORD", false } });
            Assert.NotNull(loaded["KEY_ID"]);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void SignContentAndFiles(string provider)
        {
            string dir = Certs.TempDir(), user = MakeKey(provider, dir), session = "sign-" + Guid.NewGuid().ToString("N");
            var browser = Host.OpenedSession(session);
            Host.Call(session, "enumerate-keys");
            var typed = Dialogs.Password(Password);
            Host.Call(session, "load-key", user, null);
            typed.Wait();
            byte[] content = Encoding.UTF8.GetBytes("Платёжное поручение: 1\nСумма: 100\n");
            // The second file goes as two base64 chunks of 2 bytes each; its signature must cover
            // all four bytes joined.
            byte[] first = Encoding.UTF8.GetBytes("first file"), second = new byte[] { 0, 1, 2, 255 };
            var signed = Host.Call(session, "sign", user, new JObject {
                { "GARDELIX_CONTENT", Convert.ToBase64String(content) }, { "GARDELIX_CONTEXT", "c1" },
                { "GARDELIX_SHOW_SIGN_DIALOG", false },
                { "GARDELIX_FILES", new JArray {
                    new JObject { { "FILE_NAME", "a.txt" }, { "FILE_DATA", new JArray { Convert.ToBase64String(first) } } },
                    new JObject { { "FILE_NAME", "b.bin" }, { "FILE_DATA", new JArray { Convert.ToBase64String(second, 0, 2), Convert.ToBase64String(second, 2, 2) } } } } } });
            string ca = Path.Combine(dir, "ca.pem");
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)signed["GARDELIX_SIGNATURE"]), content, ca));
            var files = signed["GARDELIX_FILE_SIGNATURES"];
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)files[0]["FILE_SIGNATURE"]), first, ca));
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)files[1]["FILE_SIGNATURE"]), second, ca));
            // A signature checked against the other file's bytes must fail, or the checks above
            // would prove nothing.
            Assert.False(Certs.Verifies(Convert.FromBase64String((string)files[1]["FILE_SIGNATURE"]), first, ca));

            // once the cache has lost the password the key check asks for it, and keeps it again
            browser.cache.Evict(user);
            var asked = Dialogs.Password(Password);
            Host.Call(session, "sign", user, new JObject { { "GARDELIX_CONTENT", Convert.ToBase64String(content) },
                { "GARDELIX_CONTEXT", "c3" }, { "GARDELIX_SHOW_SIGN_DIALOG", false } });
            asked.Wait();
            Assert.NotNull(browser.cache.GetPassword(user));
        }

        [Fact]
        public void RefusedWeakPasswordWarningStopsTheKey()
        {
            // the portal's policy asks only for a length, so the form takes a trivial password
            string session = "weak-" + Guid.NewGuid().ToString("N"), user = "u-" + Guid.NewGuid().ToString("N");
            Host.OpenedSession(session, new JObject { { "passwordPolicy", new JObject { { "password_min_length", 6 } } } });
            var device = Dialogs.Select<SelectDeviceForm>("lbMedia", "/");
            var typed = Dialogs.Password("12345678");
            var warned = Dialogs.Answer<WeakPasswordForm>(form => form.DialogResult = System.Windows.Forms.DialogResult.Cancel);   // the close box
            var reply = Host.Call(session, "create-csr", new JObject {
                { "GARDELIX_USER_ID", user }, { "GARDELIX_USER_NAME", "Иванов Иван" },
                { "GARDELIX_CSR_DATA", CsrXml }, { "cryptoProvider", "MessagePro5" } });
            warned.Wait();
            Assert.True((bool)reply["hasError"], reply.ToString());
            // Cancelling the warning must leave no weak-password context behind for this user.
            Assert.DoesNotContain(BrowserSession.weakPasswords.Values, context => context.UserId == user);
        }

        [Fact]
        public void RefusedPreviewSignsNothing()
        {
            string user = MakeKey("MessagePro5", Certs.TempDir()), session = Host.Fresh("preview");
            var typed = Dialogs.Password(Password);
            Host.Call(session, "load-key", user, null);
            typed.Wait();
            var refused = Dialogs.Cancel<PreviewForm>();
            // The user id goes in the request body here rather than as an argument.
            var reply = Host.Call(session, "sign", new JObject { { "GARDELIX_USER_ID", user },
                { "GARDELIX_CONTENT", Convert.ToBase64String(Encoding.UTF8.GetBytes("Документ: 2\n")) }, { "GARDELIX_CONTEXT", "c2" },
                { "GARDELIX_SHOW_SIGN_DIALOG", true } });
            refused.Wait();
            // A refused preview is an error and returns no signature.
            Assert.True((bool)reply["hasError"]);
            Assert.Null(reply["data"]["GARDELIX_SIGNATURE"]);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void ChangedPasswordAloneOpensTheKey(string provider)
        {
            string user = MakeKey(provider, Certs.TempDir()), session = Host.Fresh("change");
            var old = Dialogs.Password(Password);
            // change-password-init asks for the current password; the new one comes through
            // ask-password with the same CONTEXT_ID.
            string context = (string)Host.Call(session, "change-password-init", user, null)["CONTEXT_ID"];
            old.Wait();
            var typed = Dialogs.Password(NewPassword);
            Host.Call(session, "ask-password", user, new JObject { { "CONTEXT_ID", context } });
            typed.Wait();
            Host.Call(session, "change-password-finish", user, new JObject { { "CONTEXT_ID", context }, { "WEAK_PASSWORD", false } });

            // The key object is checked directly, so the result does not depend on the password
            // cache.
            var key = BrowserSession.keys[user];
            using (var oldPassword = Host.Buffer(Password))
                Assert.False(key.CheckPassword(oldPassword));
            using (var newPassword = Host.Buffer(NewPassword))
                Assert.True(key.CheckPassword(newPassword));
        }


        [Theory]
        [InlineData("CryptoPro_40", false)]
        [InlineData("MessagePro5", false)]
        [InlineData("MessagePro5", true)]
        public void DeletedKeyLeavesTheList(string provider, bool containerOnly)
        {
            string user = MakeKey(provider, Certs.TempDir()), session = Host.Fresh("delete");
            // Deleting only the container asks no password, so no answer is set up.
            var typed = containerOnly ? null : Dialogs.Password(Password);
            Host.Call(session, "delete-key", user, new JObject { { "GARDELIX_CONTAINER_ONLY", containerOnly } });
            typed?.Wait();
            Assert.DoesNotContain(Host.Call(session, "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == user);
        }

        [Theory]
        [InlineData("CryptoPro_40")]
        [InlineData("MessagePro5")]
        public void LegacyKeyTakesNewIds(string provider)
        {
            // Random.Next excludes the upper bound, so the legacy id is L10000 to L99998.
            string user = MakeKey(provider, Certs.TempDir()), session = Host.Fresh("import"), legacy = "L" + new Random().Next(10000, 99999);
            var typed = Dialogs.Password(Password);
            Host.Call(session, "import-legacy-key", user, new JObject { { "GARDELIX_LEGACY_USER_ID", legacy }, { "GARDELIX_LEGACY_USER_NAME", "Сидоров" } });
            typed.Wait();
            var key = Host.Call(session, "enumerate-keys")["data"]["KEYS"].First(k => (string)k["USER_ID"] == legacy);
            Assert.Equal("Сидоров", (string)key["USER_NAME"]);
        }

        [Fact]
        public void ProviderDialogForUserWithoutKey()
        {
            string session = Host.Fresh("select");
            // The list shows the display name, while the reply carries the provider id
            // MessagePro5.
            var chosen = Dialogs.Select<SelectCryptoProviderForm>("lbProviders", "Message-PRO");
            var reply = Host.Call(session, "select-provider", "nobody-" + Guid.NewGuid().ToString("N"),
                new JObject { { "GARDELIX_CRYPTO_PROVIDERS", new JArray { "CryptoPro_40", "MessagePro5" } } });
            chosen.Wait();
            Assert.Equal("MessagePro5", (string)reply["cryptoProvider"]);
        }
    
        /// <summary>
        /// A key on a flash drive (here a folder) that is not attached: the insert-media dialog
        /// waits for it and closes by itself once it is back.
        /// </summary>
        [Fact]
        public void InsertMediaWaitsForTheDrive()
        {
            string user = MakeKey("CryptoPro_40", Certs.TempDir()), drive = Certs.TempDir();
            // Single throws unless exactly one container belongs to the new user.
            var container = Data.CryptoRegistry.CryptoContainers.Single(c => c.UserId == user);
            Directory.CreateDirectory(Path.Combine(drive, "gardelix", "containers"));
            // The container folder is moved onto the temporary drive and its location persisted,
            // then the drive is renamed away so the key's media is absent.
            Directory.Move(Path.Combine(Shared.GetAppPath(), "gardelix", "containers", container.Serial), Path.Combine(drive, "gardelix", "containers", container.Serial));
            container.Location = drive;
            container.Persist();
            Directory.Move(drive, drive + ".away");

            string session = Host.Fresh("insert");
            bool shown = false;
            var asked = Dialogs.Answer<InsertMediaForm>(form => shown = form.Visible);
            // The drive comes back only once the insert-media dialog has been seen; the password
            // dialog that follows is answered after that.
            var typed = asked.ContinueWith(_ => { Directory.Move(drive + ".away", drive); Dialogs.Password(Password).Wait(); });
            var loaded = Host.Call(session, "load-key", user, null);
            typed.Wait();
            Assert.True(shown);
            Assert.NotNull(loaded["KEY_ID"]);
        }
    }
}
