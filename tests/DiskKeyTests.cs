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

        public static string CsrXml => Convert.ToBase64String(Encoding.UTF8.GetBytes(
            "<CsrData><Subject><OID><Key>2.5.4.3</Key><Value>Иванов Иван</Value></OID>" +
            "<OID><Key>2.5.4.10</Key><Value>ООО &quot;Тест&quot;</Value></OID></Subject>" +
            "<BasicKeyUsage critical=\"true\"><Flag>digitalSignature</Flag><Flag>nonRepudiation</Flag></BasicKeyUsage>" +
            "<ExtendedKeyUsage critical=\"false\"><OID><Key>1.3.6.1.5.5.7.3.2</Key></OID></ExtendedKeyUsage>" +
            "<CertificatePolicies critical=\"false\"><OID><Key>1.2.643.100.113.1</Key></OID></CertificatePolicies>" +
            "<BasicConstraints critical=\"true\" ca=\"false\"/>" +
            "<SignAlgorithm><OID><Key>1.2.643.7.1.1.3.2</Key></OID></SignAlgorithm>" +
            "<KeyAlgorithm><OID><Key>1.2.643.2.2.35.1</Key></OID></KeyAlgorithm></CsrData>"));

        public const string CsrJson = "{\"Subject\": {\"2.5.4.3\": \"Петров Пётр\", \"2.5.4.10\": \"ООО Json\"}, " +
            "\"BasicKeyUsage\": {\"Flag\": [\"digitalSignature\"], \"critical\": true}, " +
            "\"ExtendedKeyUsage\": {\"Keys\": [\"1.3.6.1.5.5.7.3.2\"], \"critical\": false}, " +
            "\"CertificatePolicies\": {\"Keys\": [\"1.2.643.100.113.1\"], \"critical\": false}, " +
            "\"BasicConstraints\": {\"critical\": true, \"ca\": false}, " +
            "\"SignAlgorithm\": \"1.2.643.7.1.1.3.2\", \"KeyAlgorithm\": \"1.2.643.2.2.35.1\"}";

        /// <summary>
        /// create-csr with the device and new-password dialogs answered; the request as PEM.
        /// </summary>
        public static string CreateCsr(string session, string user, string provider, string csrData, string password)
        {
            var device = Dialogs.Select<SelectDeviceForm>("lbMedia", "/");
            var typed = Dialogs.Password(password);
            var reply = Host.Call(session, "create-csr", new JObject {
                { "GARDELIX_USER_ID", user }, { "GARDELIX_USER_NAME", "Иванов Иван" },
                { "GARDELIX_CSR_DATA", csrData }, { "cryptoProvider", provider } });
            device.Wait();
            typed.Wait();
            Assert.True(reply["hasError"] == null, reply.ToString());
            return (string)reply["data"]["requestPem"];
        }

        /// <summary>
        /// A certificate for the request, issued by a test CA; returns its PEM and leaves ca.pem in dir.
        /// </summary>
        public static string Issue(string dir, string requestPem)
        {
            Certs.SelfSigned(dir, "/CN=Test CA");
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
            string session = "disk-" + provider, user = "u-" + Guid.NewGuid().ToString("N"), dir = Certs.TempDir();
            Host.OpenedSession(session);
            string pem = CreateCsr(session, user, provider, CsrXml, Password);
            File.WriteAllText(Path.Combine(dir, "req.pem"), pem);
            Certs.Run("req -in req.pem -verify -noout", dir);
            Assert.Contains("CN = Иванов Иван", Certs.Run("req -in req.pem -noout -subject -nameopt utf8,sep_comma_plus_space,space_eq", dir));

            string certificate = Issue(dir, pem);
            // as the portal does later, in a session that lists the keys first
            Host.Call(session, "enumerate-keys");
            var typed = Dialogs.Password(Password);
            var finalized = Host.Call(session, "finalize-key", new JObject { { "GARDELIX_USER_ID", user }, { "certificate", certificate } });
            Assert.True(finalized["hasError"] == null, finalized.ToString());
            typed.Wait();
            var key = Host.Call(session, "enumerate-keys")["data"]["KEYS"].First(k => (string)k["USER_ID"] == user);
            Assert.Equal("OK", (string)key["status"]);
            Assert.Equal("ООО \"Тест\"", (string)key["ORGANIZATION"]);
        }
    }
}
