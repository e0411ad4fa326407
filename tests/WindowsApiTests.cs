/*
 * Tests host methods against the local machine. They cover the per-user exchange folder with its
 * read and write files, the MAC address list, dialog text following the interface language, the
 * password field's handling of typed characters, certificate subject parsing and key configuration
 * files. The folder dialog is replaced by a script put first on PATH. Forms are created, changed
 * and closed only through NativeMessagingHost.InvokeOnUIThread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Shares the collection because AnswerFolderDialog changes the process-wide PATH.
    /// </summary>
    [Collection("program")]
    public class WindowsApiTests
    {
        /// <summary>
        /// The folder dialog's program (zenity) replaced by a script that answers with a folder,
        /// or cancels when folder is null.
        /// </summary>
        static void AnswerFolderDialog(string folder)
        {
            // A fresh folder each call. Putting it at the front of PATH makes its script the one
            // found, even when an earlier call left another on PATH.
            string bin = Certs.TempDir();
            string script = Path.Combine(bin, "zenity");
            // Exit status 1 stands for a cancelled dialog; otherwise the script prints the folder
            // as the chosen one.
            File.WriteAllText(script, folder == null ? "#!/bin/sh\nexit 1\n" : $"#!/bin/sh\necho '{folder}'\n");
            System.Diagnostics.Process.Start("chmod", "+x " + script).WaitForExit();
            Environment.SetEnvironmentVariable("PATH", bin + ":" + Environment.GetEnvironmentVariable("PATH"));
        }

        [Fact]
        public void ExchangeFolderWith1C()
        {
            Host.OpenedSession("1c");
            // A new user id has no stored folder, so get-1c-path starts out null.
            string user = "user-1c-" + Guid.NewGuid().ToString("N");
            var id = new JObject { { "GARDELIX_USER_ID", user } };
            Assert.Null(Host.Call("1c", "get-1c-path", id)["data"]["PATH"]);

            string folder = Certs.TempDir();
            AnswerFolderDialog(folder);
            Assert.Equal(folder, (string)Host.Call("1c", "set-1c-path", id)["data"]["PATH"]);
            Assert.Equal(folder, (string)Host.Call("1c", "get-1c-path", id)["data"]["PATH"]);

            // With no incoming file the DATA is an empty string. Once the file exists, its bytes
            // come back as base64.
            Assert.Equal("", (string)Host.Call("1c", "read-1c-file", id)["data"]["DATA"]);
            File.WriteAllText(Path.Combine(folder, "1c_to_kl.txt"), "from 1C");
            Assert.Equal("from 1C", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)Host.Call("1c", "read-1c-file", id)["data"]["DATA"])));

            var write = new JObject { { "GARDELIX_USER_ID", user }, { "DATA", Convert.ToBase64String(new byte[] { 1, 2, 3 }) } };
            // A successful write has no hasError field at all, and the DATA is decoded into the
            // outgoing file.
            Assert.Null(Host.Call("1c", "write-1c-file", write)["hasError"]);
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(Path.Combine(folder, "kl_to_1c.txt")));

            AnswerFolderDialog(null);
            // A cancelled dialog gives an error and keeps the folder set earlier.
            var refused = Host.Call("1c", "set-1c-path", id);
            Assert.True((bool)refused["hasError"]);
            Assert.Equal(folder, (string)Host.Call("1c", "get-1c-path", id)["data"]["PATH"]);
        }

        [Fact]
        public void ReadingWithoutExchangeFolderFails()
        {
            Host.OpenedSession("1c-unset");
            // A fresh user id has no folder, so the write has nowhere to go and fails.
            var reply = Host.Call("1c-unset", "write-1c-file", new JObject { { "GARDELIX_USER_ID", "nobody-" + Guid.NewGuid() }, { "DATA", "AQI=" } });
            Assert.True((bool)reply["hasError"]);
        }

        [Fact]
        public void MacAddressOfThisMachine()
        {
            Host.OpenedSession("mac");
            // Each address is formatted as colon-separated hex pairs. Interfaces with no address
            // give an empty string and are dropped.
            var macs = NetworkInterface.GetAllNetworkInterfaces()
                .Select(n => BitConverter.ToString(n.GetPhysicalAddress().GetAddressBytes()).Replace("-", ":"))
                .Where(m => m.Length > 0).ToList();
            foreach (bool dynamic in new[] { false, true })
            {
                string mac = (string)Host.Call("mac", "get-mac-address", new JObject { { "dynamic", dynamic } })["data"]["GARDELIX_MAC_ADDRESS"];
                // For both values of dynamic, each comma-separated address in the reply must
                // belong to this machine.
                Assert.All(mac.Split(','), m => Assert.Contains(m, macs));
            }
        }

        [Fact]
        public void DialogsFollowTheLanguage()
        {
            Host.OpenedSession("dialogs");
            Host.Call("dialogs", "set-language", new JObject { { "interface-language", "en" } });
            PasswordForm form = null;
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
            {
                form = new PasswordForm(null, null, false, false, DateTime.Now.AddMinutes(1));
                form.Show();
            }));
            try
            {
                Assert.Equal("Digital signature key", form.Text);
                // The form is already open, so the title changes on the open form when the
                // language switches.
                Host.Call("dialogs", "set-language", new JObject { { "interface-language", "ru" } });
                Assert.Equal("Ключ электронной подписи", form.Text);
            }
            finally
            {
                NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() => form.Close()));
            }
        }

        [Fact]
        public void PasswordFieldShowsWhatItHolds()
        {
            Assert.NotNull(Host.Instance);
            PasswordForm form = null;
            NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
            {
                form = new PasswordForm(null, null, false, false, DateTime.Now.AddMinutes(1));
                form.Show();
            }));
            try
            {
                var edit = Dialogs.Field<PasswordEdit>(form, "passwordEdit");
                NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
                {
                    // WndProc is protected, so reflection calls it. After "ab" plus a NUL, the
                    // password keeps two characters and the text shows two masks, which means the
                    // NUL is not stored.
                    Dialogs.Type(edit, "ab");
                    // a NUL typed from the keyboard (Ctrl+2): key data in lParam
                    typeof(Control).GetMethod("WndProc", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(edit, new object[] { Message.Create(edit.Handle, 0x0102, IntPtr.Zero, (IntPtr)1) });
                }));
                Assert.Equal(2, edit.Password.Length());
                Assert.Equal("**", edit.Text);
            }
            finally
            {
                NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() => form.Close()));
            }
        }

        [Fact]
        public void CertificateFieldsIncludingCyrillic()
        {
            string dir = Certs.TempDir();
            // The C# literal holds four backslashes; argument parsing leaves two and openssl
            // leaves one, matching the single backslash expected in the value. FIO joins the
            // surname and the given names with a space.
            byte[] der = Certs.SelfSigned(dir, "/CN=ООО Ромашка/O=ООО «Ромашка»/SN=Иванов/GN=Иван Иванович" +
                "/1.2.643.3.131.1.1=007701234567/1.2.643.100.1=1027700132195/1.2.643.100.3=12345678901/L=Москва" +
                "/OU=Отдел 1/OU=Отдел 2\\\\\\\\Б");   // the shell-like argument parsing and openssl each halve it
            var parser = new CertificateParser(der);
            Assert.Equal("ООО Ромашка", parser.CommonName);
            Assert.Equal("ООО «Ромашка»", parser.Organization);
            Assert.Equal("Иванов Иван Иванович", parser.FIO);
            Assert.Equal("007701234567", parser.Inn);
            Assert.Equal("1027700132195", parser.OGRNValue);
            Assert.Equal("12345678901", parser.Snils);
            // Only a locality is given, and the expected address is that locality followed by one
            // space.
            Assert.Equal("Москва ", parser.Address);

            // parser.DN is a comma-separated list of JSON objects with OID, OIDCODE and VALUE, so
            // it is wrapped in an array to be parsed.
            var dn = JsonConvert.DeserializeObject<JObject>("{DN:[" + parser.DN + "]}")["DN"];
            var org = dn.First(x => (string)x["OID"] == "2.5.4.10");
            Assert.Equal("organizationName", (string)org["OIDCODE"]);
            Assert.Equal("ООО «Ромашка»", (string)org["VALUE"]);
            Assert.Equal("localityName", (string)dn.First(x => (string)x["OID"] == "2.5.4.7")["OIDCODE"]);
            // a repeated attribute keeps its own OID; a backslash stays in the value
            Assert.Equal(new[] { "Отдел 1", "Отдел 2\\Б" }, dn.Where(x => (string)x["OID"] == "2.5.4.11").Select(x => (string)x["VALUE"]).ToArray());
        }

        [Fact]
        public void KeyConfigFromIniFile()
        {
            string dir = Certs.TempDir();
            string file = Path.Combine(dir, "key.cfg");
            // The info section gives the user. Both request and key have an id, and slot is only
            // in request, so KeySlot also comes from there.
            File.WriteAllText(file, "[info]\nuser_id=U1\nuser_name=Иванов\n[request]\nid=R1\ntype=MessagePro5\nslot=2\n[key]\nid=K1\nlocation=disk:\n");
            var config = new KeyConfig(file);
            Assert.Equal("U1", config.UserId);
            Assert.Equal("Иванов", config.UserName);
            Assert.Equal("K1", config.KeyId);              // the key section wins over request
            Assert.Equal("MessagePro5", config.KeyCryptoProviderType);  // missing in key, taken from request
            Assert.Equal("2", config.KeySlot);
            Assert.Equal("disk:", config.KeyLocation);
            // A key without a serial gives an empty string, not null.
            Assert.Equal("", config.KeySerial);
        }
    }
}
