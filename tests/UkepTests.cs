/*
 * Covers keys the program takes from the current user's certificate store instead of files or
 * tokens. UkepStore is an xUnit class fixture: it adds one current and one expired self-signed RSA
 * certificate with private keys before the tests, and removes both afterwards. UkepTests receives
 * that fixture through its constructor. Store keys are listed with the uppercase thumbprint as
 * USER_ID and a status that follows the certificate dates. They load and sign with no PIN dialog
 * armed.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Two certificates with private keys in CurrentUser\My, one valid and one expired.
    /// </summary>
    public class UkepStore : IDisposable
    {
        /// <summary>
        /// Valid is the certificate the tests load and sign with; ValidPem is the path of its
        /// certificate PEM, used to verify signatures.
        /// </summary>
        public X509Certificate2 Valid, Expired;
        public string ValidPem;

        public UkepStore()
        {
            // from and to are offsets from now: Valid is current, and Expired began and ended in
            // the past.
            Valid = Add("/CN=Петров Пётр/O=ООО Тест/SN=Петров/GN=Пётр", -1, 365, out ValidPem);
            Expired = Add("/CN=Old Key/O=Old Org", -400, -10, out _);
        }

        static X509Certificate2 Add(string subject, int from, int to, out string pem)
        {
            string dir = Certs.TempDir();
            Certs.SelfSigned(dir, subject, from, to, rsa: true);
            // Packs key and certificate into key.pfx with password 1 and SHA-1/3DES protection.
            // The file is then loaded with PersistKeySet so the private key outlives this object.
            Certs.Run("pkcs12 -export -inkey key.pem -in cert.pem -passout pass:1 -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1 -out key.pfx", dir);
            var cert = new X509Certificate2(Path.Combine(dir, "key.pfx"), "1", X509KeyStorageFlags.PersistKeySet | X509KeyStorageFlags.Exportable);
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            // Mono keeps the private keys of its store apart, put there by its certmgr
            var import = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("certmgr",
                "-importKey -c -p 1 My " + Path.Combine(dir, "key.pfx")) { UseShellExecute = false, RedirectStandardOutput = true });
            import.StandardOutput.ReadToEnd();
            import.WaitForExit();
            pem = Path.Combine(dir, "cert.pem");
            // Mono's store shows no private key for about one RSA key in ten: such a key is made anew
            if (CryptoProviders.UKEP.UKEP.StoreCertificates().Any(c => c.Thumbprint == cert.Thumbprint))
                return cert;
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.Remove(cert);
            }
            // A new key pair is made and tried again; the recursion ends once the store shows the
            // certificate.
            return Add(subject, from, to, out pem);
        }

        public void Dispose()
        {
            using (var store = new X509Store(StoreName.My, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                // Removes both fixture certificates from CurrentUser\My.
                store.Remove(Valid);
                store.Remove(Expired);
            }
        }
    }

    [Collection("program")]
    public class UkepTests : IClassFixture<UkepStore>
    {
        readonly UkepStore store;

        public UkepTests(UkepStore store)
        {
            this.store = store;
        }

        /// <summary>
        /// Finds the listed key whose USER_ID is the uppercase thumbprint; First throws if it is
        /// absent.
        /// </summary>
        static JObject Key(JToken keys, X509Certificate2 cert) =>
            (JObject)keys.First(k => (string)k["USER_ID"] == cert.Thumbprint.ToUpper());

        [Fact]
        public void StoreKeysAreListed()
        {
            Host.OpenedSession("ukep-list");
            var keys = Host.Call("ukep-list", "enumerate-keys")["data"]["KEYS"];
            // The failure message gives the key count, the store thumbprints and the registered
            // providers, to show why the key is missing.
            Assert.True(keys.Any(k => (string)k["USER_ID"] == store.Valid.Thumbprint.ToUpper()), keys.Count() + " keys; store: " +
                string.Join(",", CryptoProviders.UKEP.UKEP.StoreCertificates().Select(c => c.Thumbprint)) + " providers " + string.Join(",", Data.CryptoRegistry.CryptoProviders.Keys));
            Assert.True((bool)Key(keys, store.Valid)["ukep"]);
            Assert.Equal("OK", (string)Key(keys, store.Valid)["status"]);
            // USER_NAME is the CN, followed by the SN and GN in parentheses.
            Assert.Equal("Петров Пётр (Петров Пётр)", (string)Key(keys, store.Valid)["USER_NAME"]);
            Assert.Equal("Expired", (string)Key(keys, store.Expired)["status"]);
        }

        [Fact]
        public void StatusFollowsCertificateDates()
        {
            string dir = Certs.TempDir();
            var future = new X509Certificate2(Certs.SelfSigned(dir, "/CN=Future", 10, 20));
            // A certificate that starts in the future gives NotYetValid and a disabled key.
            var key = new KeyInstance(future, true);
            Assert.Equal("NotYetValid", key.Status);
            Assert.False(key.Enabled);
        }

        [Fact]
        public void NoUkepFileTurnsThemOff()
        {
            Host.OpenedSession("ukep-off");
            // An empty no-ukep.txt in the program's folder hides store keys; it is deleted in
            // finally so other tests list them again.
            string marker = Path.Combine(Shared.GetAppPath(), "no-ukep.txt");
            File.WriteAllText(marker, "");
            try
            {
                var keys = Host.Call("ukep-off", "enumerate-keys")["data"]["KEYS"];
                Assert.DoesNotContain(keys, k => (string)k["USER_ID"] == store.Valid.Thumbprint.ToUpper());
            }
            finally
            {
                File.Delete(marker);
            }
        }

        [Fact]
        public void CertificateFields()
        {
            Host.OpenedSession("ukep-fields");
            Host.Call("ukep-fields", "enumerate-keys");
            var certs = Host.Call("ukep-fields", "get-certificate-fields")["data"]["certificates"];
            // The fixture certificate is matched by its Base64 raw bytes.
            var valid = certs.First(c => (string)c["CERTIFICATE"] == Convert.ToBase64String(store.Valid.RawData));
            Assert.Equal("ООО Тест", (string)valid["ORGANIZATION"]);
            Assert.Equal("Петров Пётр", (string)valid["DN"].First(x => (string)x["OID"] == "2.5.4.3")["VALUE"]);
            Assert.NotNull(valid["notAfter"]);
            Assert.NotNull(valid["KEY_ID"]);
            Assert.True(((JObject)valid).ContainsKey("Issuer"));
        }

        [Fact]
        public void LoadAndSignWithoutPassword()
        {
            Host.OpenedSession("ukep-sign");
            string user = store.Valid.Thumbprint.ToUpper();
            Host.Call("ukep-sign", "enumerate-keys");
            // load-key takes only the user id, and no PIN answer is armed, so a store key must
            // load without asking.
            var loaded = Host.Call("ukep-sign", "load-key", new JObject { { "GARDELIX_USER_ID", user } });
            Assert.Null(loaded["hasError"]);
            Assert.NotNull(loaded["data"]["KEY_ID"]);
            Assert.Equal(user, (string)Host.Call("ukep-sign", "get-loaded-key")["data"]["USER_ID"]);

            byte[] content = Encoding.UTF8.GetBytes("Документ: 1\nСумма: 100\n");
            var signed = Host.Call("ukep-sign", "sign", new JObject {
                { "GARDELIX_USER_ID", user },
                { "GARDELIX_CONTENT", Convert.ToBase64String(content) },
                { "GARDELIX_CONTEXT", "ctx" },
                { "GARDELIX_SHOW_SIGN_DIALOG", false } });
            Assert.Null(signed["hasError"]);
            // The signature must verify over the content with the fixture's certificate PEM.
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)signed["data"]["GARDELIX_SIGNATURE"]), content, store.ValidPem));
        }

        [Fact]
        public void PasswordOfStoreKeyCannotChange()
        {
            Host.OpenedSession("ukep-password");
            Host.Call("ukep-password", "enumerate-keys");
            // change-password-init on a store key is refused with the localized message.
            var reply = Host.Call("ukep-password", "change-password-init", new JObject { { "GARDELIX_USER_ID", store.Valid.Thumbprint.ToUpper() } });
            Assert.True((bool)reply["hasError"]);
            Assert.Equal("Не могу поменять пароль на этом ключе", (string)reply["data"]["message"]);
        }
    }
}
