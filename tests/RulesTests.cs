/*
 * Checks the rules under the key jobs without a token or portal: parsing certificate-request data
 * from XML and JSON, the password policy and its defaults, how DataToSign splits documents into
 * preview fields and unpacks an embedded file, and the provider aliases and names. It also checks
 * that containers persisted to the registry read back, disappear when removed and show up in
 * enumerate-keys. Most tests call the library types directly; the container test also goes through
 * the shared Host, and private members are reached by reflection.
 */
using System;
using System.Linq;
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// The rules the key jobs rest on: request data, password policy, the provider registry.
    /// </summary>
    [Collection("program")]
    public class RulesTests
    {
        [Fact]
        public void CsrDataFromXmlAndJson()
        {
            var xml = CsrData.FromString(DiskKeyTests.CsrXml);
            Assert.Equal("Иванов Иван", xml.DistinguishedName["2.5.4.3"]);
            Assert.Equal("ООО \"Тест\"", xml.Organization);
            // Basic key usages come back in the order the request lists them, with a critical flag
            // kept for each extension.
            Assert.Equal(new[] { BasicKeyUsages.digitalSignature, BasicKeyUsages.nonRepudiation }, xml.BasicKeyUsage.usages.ToArray());
            Assert.True(xml.BasicKeyUsage.critical);
            Assert.False(xml.ExtendedKeyUsage.critical);
            Assert.Equal(new[] { "1.3.6.1.5.5.7.3.2" }, xml.ExtendedKeyUsage.usages);
            Assert.Equal(new[] { "1.2.643.100.113.1" }, xml.CertificatePolicies.policies);
            Assert.Equal("1.2.643.7.1.1.3.2", xml.SignatureAlgorithmId);
            Assert.Equal("1.2.643.2.2.35.1", xml.KeyParametersId);
            // The source text is kept: for XML it starts at the <CsrData> element, and for JSON it
            // is the very string that was parsed.
            Assert.StartsWith("<CsrData>", xml.CsrDataString);

            var json = CsrData.FromString(DiskKeyTests.CsrJson);
            Assert.Equal("ООО Json", json.Organization);
            Assert.Equal(new[] { BasicKeyUsages.digitalSignature }, json.BasicKeyUsage.usages.ToArray());
            Assert.Equal("1.2.643.2.2.35.1", json.KeyParametersId);
            Assert.Equal(DiskKeyTests.CsrJson, json.CsrDataString);
        }


        [Fact]
        public void PasswordPolicyRules()
        {
            // The samples below each target one rule. "Ab1" has 3 of the required 8 characters,
            // "Baaa1xyzK" repeats a three times against a limit of 2, "Bqwer17xK" runs four
            // adjacent keys against a limit of 3, and "abcdxyzkl" uses one of the three required
            // groups.
            var policy = new PasswordPolicy(JObject.Parse("{\"password_min_length\": 8, \"password_max_recurring_symbols\": 2, " +
                "\"password_max_adjacent_keys\": 3, \"password_symbol_groups\": [\"a-z\", \"A-Z\", \"0-9\"], \"password_min_symbol_groups\": 3}"));
            Assert.False(policy.CheckPassword(Host.Buffer("Ab1")).minLengthOk);
            Assert.False(policy.CheckPassword(Host.Buffer("Baaa1xyzK")).maxRecurringOk);
            Assert.False(policy.CheckPassword(Host.Buffer("Bqwer17xK")).adjacentKeysOk);
            Assert.False(policy.CheckPassword(Host.Buffer("Bvcxz17yK")).adjacentKeysOk);   // bottom row backwards
            Assert.False(policy.CheckPassword(Host.Buffer("bZXCV17yk")).adjacentKeysOk);   // and in capitals
            Assert.False(policy.CheckPassword(Host.Buffer("abcdxyzkl")).symbolGroupsOk);
            // This password passes every rule and is the same one PortalTests types when loading
            // its key.
            Assert.True(policy.CheckPassword(Host.Buffer("Xq7#Lm2$Vp9z")).OK);

            // A null configuration falls back to defaults: the minimum length is 6, and "qwerty12"
            // passes, so the default policy does not reject that run of adjacent keys.
            var defaults = new PasswordPolicy(null);
            Assert.Equal(6, defaults.minLength);
            Assert.True(defaults.CheckPassword(Host.Buffer("qwerty12")).OK);
        }

        [Fact]
        public void DocumentFieldsAndEmbeddedFile()
        {
            // Each "key: value" line becomes a preview item. A following line that starts with a
            // space continues the previous value after a newline and loses that space, and a line
            // with no colon yields no item. The raw bytes stay unchanged in Data.
            var text = new DataToSign(Encoding.UTF8.GetBytes("Документ: 7\r\nСумма: 100\n руб.\nбез двоеточия\n"));
            Assert.Equal(new[] { "Документ", "Сумма" }, text.PreviewItems.Select(i => i.Key).ToArray());
            Assert.Equal(" 100\nруб.", text.PreviewItems[1].Value);
            Assert.Equal(Encoding.UTF8.GetBytes("Документ: 7\r\nСумма: 100\n руб.\nбез двоеточия\n"), text.Data);

            byte[] file = { 1, 2, 3, 4, 5 };
            // The private prefix is read by reflection so the test can build the exact header that
            // marks an embedded file, followed by a __FILE__ line in base64.
            var prefix = (byte[])typeof(DataToSign).GetField("bFilePrefix", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            var embedded = new DataToSign(prefix.Concat(Encoding.ASCII.GetBytes("\n__FILE__: " + Convert.ToBase64String(file))).ToArray());
            // For an embedded file, Data is the decoded file rather than the text, and a preview
            // item shows its length and its SHA-1 in upper-case hex without dashes.
            Assert.Equal(file, embedded.Data);
            Assert.Contains(embedded.PreviewItems, i => i.Value.Contains("5") && i.Value.Contains(BitConverter.ToString(new System.Security.Cryptography.SHA1Managed().ComputeHash(file)).Replace("-", "")));
        }

        [Fact]
        public void RegistryAliasesAndNames()
        {
            Assert.Equal(CryptoProviderType.RutokenECP2, CryptoRegistry.Aliases["RT_ECP2"]);
            Assert.Equal(CryptoProviderType.JaCarta2, CryptoRegistry.Aliases["JACARTA2"]);
            // ByName matches case-sensitively, so the lower-case spelling gives Unknown, and the
            // alias table has no bare "MessagePro" key.
            Assert.Equal(CryptoProviderType.MessagePro5, CryptoRegistry.ByName("Message-PRO"));
            Assert.Equal(CryptoProviderType.Unknown, CryptoRegistry.ByName("message-pro"));
            Assert.False(CryptoRegistry.Aliases.ContainsKey("MessagePro"));
        }

        [Fact]
        public void ContainersAreKeptInTheRegistry()
        {
            var container = new CryptoContainer(CryptoProviderType.MessagePro5, Utils.GenerateContainerId(), 0)
            {
                UserId = "reg-" + Guid.NewGuid().ToString("N"),
                UserName = "Кузнецов",
                Location = "E:",
                Request = new byte[] { 1, 2, 3 },
            };
            container.Persist();
            // Read back through EnumerateAll, the stored record keeps the user, location, type and
            // request id; KeyId stays null because none was set.
            var read = CryptoContainer.EnumerateAll().Single(c => c.Id == container.Id);
            Assert.Equal(container.UserId, read.UserId);
            Assert.Equal("Кузнецов", read.UserName);
            Assert.Equal("E:", read.Location);
            Assert.Equal(CryptoProviderType.MessagePro5, read.Type);
            Assert.Equal(container.RequestId, read.RequestId);
            Assert.Null(read.KeyId);

            new CryptoContainer(CryptoProviderType.RutokenECP2, "FAKE").Persist();   // slot -1: never written
            Assert.DoesNotContain(CryptoContainer.EnumerateAll(), c => c.Serial == "FAKE");

            CryptoRegistry.AddCryptoContainer(read);
            // Removing through the registry also removes the stored record, so the container no
            // longer enumerates.
            CryptoRegistry.RemoveCryptoContainer(read);
            Assert.DoesNotContain(CryptoContainer.EnumerateAll(), c => c.Id == container.Id);

            // a container with no user yet, and one imported with a key id but no certificate
            var bare = new CryptoContainer(CryptoProviderType.MessagePro5, Utils.GenerateContainerId(), 0);
            bare.Persist();
            string keyId = Guid.NewGuid().ToString("N").ToUpper();
            var imported = new CryptoContainer(CryptoProviderType.MessagePro5, Utils.GenerateContainerId(), 0);
            // PersistConfig stores a KeyConfig, which gives the container a KeyId without any
            // certificate.
            imported.PersistConfig(new KeyConfig { UserId = "imp-" + keyId, UserName = "Петров", KeyId = keyId, KeyCryptoProviderType = "MessagePro5" });
            var stored = CryptoContainer.EnumerateAll().Where(c => c.Id == bare.Id || c.Id == imported.Id).ToList();
            Assert.Equal(keyId, stored.Single(c => c.Id == imported.Id).KeyId);
            try
            {
                // The containers are added only for this block; finally removes them again so
                // later enumerations in the shared host do not see them.
                stored.ForEach(CryptoRegistry.AddCryptoContainer);
                string session = Host.Fresh("registry");
                var key = Host.Call(session, "enumerate-keys")["data"]["KEYS"].Single(k => (string)k["USER_ID"] == "imp-" + keyId);
                Assert.Equal(keyId, (string)key["keyId"]);
                // The imported key is listed with its key id and reported as NoCertificate.
                Assert.Equal("NoCertificate", (string)key["status"]);
            }
            finally
            {
                stored.ForEach(CryptoRegistry.RemoveCryptoContainer);
            }
        }

        [Fact]
        public void FileToSignLeavesNoTemporaryFile()
        {
            var data = new DataToSign(Encoding.UTF8.GetBytes("Документ: 1\n"));
            // AppendFile copies the stream into a temp file whose name ends in .pdf.
            // RemoveTempFiles must delete it, and no file may be left at the same path without
            // that extension.
            data.AppendFile("a.pdf", new System.IO.MemoryStream(new byte[] { 1, 2, 3 }));
            string temp = data.FilesToSign[0].TempFileName;
            Assert.True(System.IO.File.Exists(temp));
            data.RemoveTempFiles();
            Assert.False(System.IO.File.Exists(temp));
            Assert.False(System.IO.File.Exists(temp.Substring(0, temp.Length - ".pdf".Length)));
        }
    }
}
