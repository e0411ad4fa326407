/*
 * Drives key work on hardware tokens end to end through the program's token manager. A token is a
 * directory under Host.TokenDir named by its serial, holding pin, model and optional firmware
 * files. Plug writes such a directory and waits for the manager to report it. Unplug renames it
 * with a leading dot, and PlugAgain renames it back, so the token's objects survive a replug.
 * MakeKey chains create-csr, certificate issue and finalize-key. Meanwhile Dialogs answers the PIN
 * and device dialogs on other tasks while the blocking Host.Call waits. Every test unplugs its
 * tokens in finally, because CreateCsr decides on the device dialog by counting plugged tokens.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using GARDELIX.Forms;
using GARDELIX.Tokens;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Keys on tokens: Rutoken ECP 2 and JaCarta-2 through the PKCS#11 module stand-ins.
    /// </summary>
    [Collection("program")]
    public class TokenTests
    {
        /// <summary>
        /// Pin is written into each plugged token's pin file and typed into PIN dialogs; NewPin is
        /// the value PinChangedOnTheToken switches to.
        /// </summary>
        public const string Pin = "Pq4#Tk8z", NewPin = "Wm6%Jr3x";

        /// <summary>
        /// Any provider code other than RT_ECP2 gets the second model name.
        /// </summary>
        public static string Model(string provider) => provider == "RT_ECP2" ? "Rutoken ECP" : "JaCarta";

        /// <summary>
        /// Plugs a new token in and waits until the program has it.
        /// </summary>
        internal static string Plug(string provider, string firmware = null, string serial = null)
        {
            // With no serial given, a random one of eight uppercase hex digits is used, from
            // 10000000 to 7FFFFFFE, because the upper bound of Next is exclusive.
            serial = serial ?? new Random().Next(0x10000000, 0x7FFFFFFF).ToString("X8");
            string dir = Path.Combine(Host.TokenDir, serial);
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "pin"), Pin);
            if (firmware != null)
                File.WriteAllText(Path.Combine(dir, "firmware"), firmware);
            File.WriteAllText(Path.Combine(dir, "model"), Model(provider));
            // Waits until the host exists and the manager reports this serial; after the default
            // 30 seconds the test fails here.
            Assert.True(Wait(() => Host.Instance != null && NativeMessagingHost.getTokenManager().GetPhysicalToken(serial) != null));
            return serial;
        }

        internal static void Unplug(string serial)
        {
            // After the rename the manager must stop reporting the serial, while the directory's
            // content is kept for PlugAgain.
            Directory.Move(Path.Combine(Host.TokenDir, serial), Path.Combine(Host.TokenDir, "." + serial));
            Assert.True(Wait(() => NativeMessagingHost.getTokenManager().GetPhysicalToken(serial) == null));
        }

        internal static void PlugAgain(string serial)
        {
            // the device list is polled apart from the token list: let it see the token gone first
            Thread.Sleep(2000);
            Directory.Move(Path.Combine(Host.TokenDir, "." + serial), Path.Combine(Host.TokenDir, serial));
            Assert.True(Wait(() => NativeMessagingHost.getTokenManager().GetPhysicalToken(serial) != null));
        }

        internal static bool Wait(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms, up to seconds × 10 times (300 for the default 30), then checks
            // once more so the result reflects the final state.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        /// <summary>
        /// A key made on the token through create-csr (the PIN dialog answered); the request PEM.
        /// </summary>
        internal static string CreateCsr(string session, string user, string provider, string serial)
        {
            // The device selection dialog is expected only when more than one token is plugged;
            // with a single token no answer is armed.
            var device = NativeMessagingHost.getTokenManager().PluggedTokens.Count > 1
                ? Dialogs.Select<SelectDeviceForm>("lbMedia", "") : null;
            // The PIN answer is armed before the call, because create-csr blocks until the dialog
            // is answered.
            var typed = Dialogs.Password(Pin);
            var reply = Host.Call(session, "create-csr", new JObject {
                { "GARDELIX_USER_ID", user }, { "GARDELIX_USER_NAME", "Иванов Иван" },
                { "GARDELIX_CSR_DATA", DiskKeyTests.CsrXml }, { "cryptoProvider", provider } });
            // Waiting on the typing task rethrows any failure it had.
            typed.Wait();
            // Passing the reply as the message shows the server's error when the check fails.
            Assert.True(reply["hasError"] == null, reply.ToString());
            return (string)reply["data"]["requestPem"];
        }

        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void KeyMadeOnTheToken(string provider)
        {
            // New GUIDs keep session and user ids apart between the two provider runs.
            string serial = Plug(provider), session = "token-" + Guid.NewGuid().ToString("N"), user = "t-" + Guid.NewGuid().ToString("N"), dir = Certs.TempDir();
            try
            {
                Host.OpenedSession(session);
                // get-providers lists the provider under a name different from its cryptoProvider
                // code, and that entry must be flagged as hardware.
                var entry = Host.Call(session, "get-providers")["data"]["GARDELIX_CRYPTO_PROVIDERS"]
                    .First(p => (string)p["PROVIDER_NAME"] == (provider == "RT_ECP2" ? "RutokenECP2" : "JaCarta2"));
                Assert.True((bool)entry["IS_HARDWARE"]);

                string pem = CreateCsr(session, user, provider, serial);
                File.WriteAllText(Path.Combine(dir, "req.pem"), pem);
                // The written request must pass the req command's self-signature check.
                Certs.Run("req -in req.pem -verify -noout", dir);
                // The token's key list now holds the user id.
                Assert.Contains(user, NativeMessagingHost.getTokenManager().GetPhysicalToken(serial).Keys);
            }
            finally
            {
                // Unplugging in finally keeps a failed run from leaving an extra token that would
                // change CreateCsr's device count.
                Unplug(serial);
            }
        }
    
        /// <summary>
        /// A finalized key on a newly plugged token; ca.pem, the issuer, stays in dir.
        /// </summary>
        internal static (string serial, string user) MakeKey(string provider, string dir)
        {
            string serial = Plug(provider), session = "tmake-" + Guid.NewGuid().ToString("N"), user = "t-" + Guid.NewGuid().ToString("N");
            Host.OpenedSession(session);
            // Issue signs the request with the CA kept in dir and returns the certificate that
            // finalize-key installs.
            string certificate = DiskKeyTests.Issue(dir, CreateCsr(session, user, provider, serial));
            Host.Call(session, "enumerate-keys");
            // finalize-key asks for the PIN again, so a second answer is armed.
            var typed = Dialogs.Password(Pin);
            var reply = Host.Call(session, "finalize-key", new JObject { { "GARDELIX_USER_ID", user }, { "certificate", certificate } });
            typed.Wait();
            Assert.True(reply["hasError"] == null, reply.ToString());
            return (serial, user);
        }



        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void CertificateStaysOnTheToken(string provider)
        {
            var (serial, user) = MakeKey(provider, Certs.TempDir());
            try
            {
                // the token seen anew, as by the next start of the program
                Unplug(serial);
                PlugAgain(serial);
                string session = Host.Fresh("restart");
                // First throws if the user's key did not come back after the replug.
                var key = Host.Call(session, "enumerate-keys")["data"]["KEYS"].First(k => (string)k["USER_ID"] == user);
                Assert.Equal("OK", (string)key["status"]);
                Assert.Equal("ООО \"Тест\"", (string)key["ORGANIZATION"]);
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void LoadAndSignOnTheToken(string provider)
        {
            string dir = Certs.TempDir();
            var (serial, user) = MakeKey(provider, dir);
            try
            {
                string session = Host.Fresh("tload");
                // The first PIN typed is wrong, and the right one is armed only after that, so
                // load-key must ask again after a failed login instead of failing the call.
                var wrong = Dialogs.Password("Bad#Pin77");
                var right = wrong.ContinueWith(_ => Dialogs.Password(Pin).Wait());
                // This Host.Call form takes the user id and returns the data object itself, as the
                // KEY_ID read shows.
                var loaded = Host.Call(session, "load-key", user, null);
                right.Wait();
                Assert.NotNull(loaded["KEY_ID"]);

                // Both the inline content and one attached file are signed; each signature must
                // verify over its own bytes with the issuing CA.
                byte[] content = Encoding.UTF8.GetBytes("Документ: 3\n"), file = { 7, 7, 7 };
                var signed = Host.Call(session, "sign", user, new JObject {
                    { "GARDELIX_CONTENT", Convert.ToBase64String(content) }, { "GARDELIX_CONTEXT", "t" }, { "GARDELIX_SHOW_SIGN_DIALOG", false },
                    { "GARDELIX_FILES", new JArray { new JObject { { "FILE_NAME", "f.bin" }, { "FILE_DATA", new JArray { Convert.ToBase64String(file) } } } } } });
                string ca = Path.Combine(dir, "ca.pem");
                Assert.True(Certs.Verifies(Convert.FromBase64String((string)signed["GARDELIX_SIGNATURE"]), content, ca));
                Assert.True(Certs.Verifies(Convert.FromBase64String((string)signed["GARDELIX_FILE_SIGNATURES"][0]["FILE_SIGNATURE"]), file, ca));

                // pulling the token out drops its keys and unloads the loaded one
                Unplug(serial);
                // The loaded key is dropped after the token leaves, not at once, so the check
                // polls until USER_ID is null.
                Assert.True(Wait(() => Host.Call(session, "get-loaded-key")["data"]["USER_ID"] == null));
                // Plugged back so the Unplug in finally has a directory to move.
                PlugAgain(serial);
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void PinChangedOnTheToken(string provider)
        {
            var (serial, user) = MakeKey(provider, Certs.TempDir());
            try
            {
                string session = Host.Fresh("tpin");
                var old = Dialogs.Password(Pin);
                // change-password-init asks for the current PIN and returns a CONTEXT_ID that ties
                // ask-password and change-password-finish together.
                string context = (string)Host.Call(session, "change-password-init", user, null)["CONTEXT_ID"];
                old.Wait();
                var typed = Dialogs.Password(NewPin);
                // ask-password collects the new PIN under that context, and change-password-finish
                // then applies it.
                Host.Call(session, "ask-password", user, new JObject { { "CONTEXT_ID", context } });
                typed.Wait();
                Host.Call(session, "change-password-finish", user, new JObject { { "CONTEXT_ID", context }, { "WEAK_PASSWORD", false } });
                // The change is confirmed on the token itself: its pin file now holds NewPin.
                Assert.Equal(NewPin, File.ReadAllText(Path.Combine(Host.TokenDir, serial, "pin")));
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void DeletedKeyLeavesTheToken(string provider)
        {
            var (serial, user) = MakeKey(provider, Certs.TempDir());
            try
            {
                string session = Host.Fresh("tdelete");
                // Counts the token's object files before deletion.
                int before = Directory.GetFiles(Path.Combine(Host.TokenDir, serial, "objects")).Length;
                var typed = Dialogs.Password(Pin);
                // GARDELIX_CONTAINER_ONLY false asks to delete the key on the token, not only the
                // program's container.
                Host.Call(session, "delete-key", user, new JObject { { "GARDELIX_CONTAINER_ONLY", false } });
                typed.Wait();
                // Deleting the whole key removes exactly three objects from the token, and the key
                // leaves the list.
                Assert.Equal(before - 3, Directory.GetFiles(Path.Combine(Host.TokenDir, serial, "objects")).Length);
                Assert.DoesNotContain(Host.Call(session, "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == user);
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Theory]
        [InlineData("RT_ECP2")]
        [InlineData("JACARTA2")]
        public void TokenKeyTakesNewIds(string provider)
        {
            var (serial, user) = MakeKey(provider, Certs.TempDir());
            try
            {
                // The legacy id is L followed by a random five-digit number from 10000 to 99999.
                string session = Host.Fresh("timport"), legacy = "L" + new Random().Next(10000, 99999);
                var typed = Dialogs.Password(Pin);
                Host.Call(session, "import-legacy-key", user, new JObject { { "GARDELIX_LEGACY_USER_ID", legacy }, { "GARDELIX_LEGACY_USER_NAME", "Сидоров" } });
                typed.Wait();
                // After the import the key is listed under the legacy id.
                Assert.Contains(Host.Call(session, "enumerate-keys")["data"]["KEYS"], k => (string)k["USER_ID"] == legacy);
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Fact]
        public void InsertMediaClosesWhenTheTokenComes()
        {
            var (serial, user) = MakeKey("RT_ECP2", Certs.TempDir());
            try
            {
                string session = Host.Fresh("tinsert");
                Unplug(serial);
                // The insert-media dialog is answered by doing nothing. Only after it appears is
                // the token plugged back and the PIN typed, so the dialog must close by itself
                // when the token arrives.
                var asked = Dialogs.Answer<InsertMediaForm>(form => { });
                var typed = asked.ContinueWith(_ => { PlugAgain(serial); Dialogs.Password(Pin).Wait(); });
                var loaded = Host.Call(session, "load-key", user, null);
                typed.Wait();
                Assert.NotNull(loaded["KEY_ID"]);
            }
            finally
            {
                Unplug(serial);
            }
        }

        [Fact]
        public void RutokenTwoIsRefusedWhenDenied()
        {
            // The first token reports firmware 22.0 and the second has no firmware file; with two
            // plugged, create-csr shows the device dialog.
            string serial = Plug("RT_ECP2", "22.0"), other = Plug("RT_ECP2"), dir = Certs.TempDir();
            try
            {
                string session = "deny-" + Guid.NewGuid().ToString("N");
                // The session opens with denyRTECP2 set.
                Host.OpenedSession(session, new JObject { { "denyRTECP2", true } });
                string shown = null;
                // Selects the list entry that contains the given serial, then presses continue.
                Action<SelectDeviceForm, string> choose = (form, token) =>
                {
                    var box = Dialogs.Field<System.Windows.Forms.ListBox>(form, "lbMedia");
                    box.SelectedItem = box.Items.Cast<string>().First(s => s.Contains(token));
                    Dialogs.Field<System.Windows.Forms.Button>(form, "btnContinue").PerformClick();
                };
                // The dialog answers run on a task because create-csr blocks until a device is
                // chosen. The first choice is the refused token; after 500 ms the second answer
                // reads the refusal and picks the other token.
                var answered = System.Threading.Tasks.Task.Run(() =>
                {
                    Dialogs.Answer<SelectDeviceForm>(form => choose(form, serial)).Wait();
                    Thread.Sleep(500);
                    // the refused choice leaves the dialog open, its refusal shown
                    Dialogs.Answer<SelectDeviceForm>(form =>
                    {
                        var error = Dialogs.Field<System.Windows.Forms.Label>(form, "lblError");
                        shown = error.Visible ? error.Text : null;
                        choose(form, other);
                    }).Wait();
                });
                var typed = Dialogs.Password(Pin);
                var reply = Host.Call(session, "create-csr", new JObject {
                    { "GARDELIX_USER_ID", "d-" + Guid.NewGuid().ToString("N") }, { "GARDELIX_USER_NAME", "Иванов Иван" },
                    { "GARDELIX_CSR_DATA", DiskKeyTests.CsrXml }, { "cryptoProvider", "RT_ECP2" } });
                answered.Wait();
                // The refusal shows only in the dialog's error label, and create-csr still
                // succeeds with the other token.
                Assert.Equal("Версия Рутокена не поддерживается. Подключите Рутокен версии 3.0 или выше", shown);
                Assert.True(reply["hasError"] == null, reply.ToString());
                typed.Wait();
                File.WriteAllText(Path.Combine(dir, "req.pem"), (string)reply["data"]["requestPem"]);
                Certs.Run("req -in req.pem -verify -noout", dir);
            }
            finally
            {
                Unplug(serial);
                Unplug(other);
                // Shared configuration is reset to an empty object for the tests that follow.
                Shared.SetConfiguration(new JObject());
            }
        }
    
        /// <summary>
        /// Records insert and remove events as strings in arrival order. The concurrent queue lets
        /// the test thread read while events are added.
        /// </summary>
        class Listener : ITokenEvent
        {
            public readonly System.Collections.Concurrent.ConcurrentQueue<string> Events = new System.Collections.Concurrent.ConcurrentQueue<string>();
            public void TokenInserted(PhysicalToken token) => Events.Enqueue("in " + token.Serial);
            public void TokenRemoved(PhysicalToken token) => Events.Enqueue("out " + token.Serial);
        }

        [Fact]
        public void ManagerTellsOfTokensComingAndGoing()
        {
            var listener = new Listener();
            var manager = Host.Instance == null ? null : NativeMessagingHost.getTokenManager();
            manager.AddTokenEventListener(listener);
            // sessions that open and go meanwhile join and leave the listeners
            bool done = false;
            // This thread adds and removes throwaway listeners until done, so the listener list
            // changes while the manager raises events. done is read and written through Volatile
            // so the loop sees the stop.
            var sessions = new Thread(() => { while (!Volatile.Read(ref done)) { var other = new Listener(); manager.AddTokenEventListener(other); manager.RemoveTokenEventListener(other); } });
            sessions.Start();
            try
            {
                string serial = Plug("JACARTA2");
                // The plugged token is also classified by provider type.
                Assert.Contains(manager.PluggedTokens, t => t.Serial == serial && t.Class == CryptoProviders.Common.CryptoProviderType.JaCarta2);
                Unplug(serial);
                Assert.True(Wait(() => listener.Events.Contains("out " + serial)));
                // Exactly one in and one out event for this serial, in that order, despite the
                // changing listener list.
                Assert.Equal(new[] { "in " + serial, "out " + serial }, listener.Events.Where(e => e.EndsWith(serial)).ToArray());
            }
            finally
            {
                Volatile.Write(ref done, true);
                // Joins the churning thread before removing the test's own listener.
                sessions.Join();
                manager.RemoveTokenEventListener(listener);
            }
        }

        [Fact]
        public void TokenSessionsAndProvidersWithoutTheToken()
        {
            Host.Fresh("tokenless");   // a session tells the providers of tokens that go
            // The serial starts with AB and then six hex digits, so it has letters whose case
            // differs in the lowercase open below.
            string serial = Plug("JACARTA2", serial: "AB" + new Random().Next(0x100000, 0xFFFFFF).ToString("X6"));
            var token = new CryptoProviders.PKCS11Tokens.Jacarta2PKCS11();
            try
            {
                // Opening by the lowercased serial still finds the token.
                token.OpenSession(serial.ToLower());
                Assert.True(token.HasSession);
                Assert.True(token.Login(Host.Buffer(Pin)));
                // a new session is not taken as logged in: the next Login asks the token
                token.OpenSession(serial);
                Assert.False(token.LoggedIn);
                // An unknown serial leaves no open session.
                token.OpenSession("00000000");
                Assert.False(token.HasSession);
            }
            finally
            {
                token.CloseSession();
                Unplug(serial);
            }

            // the token is gone: the providers say so instead of failing on it
            var jacarta = Data.CryptoRegistry.GetInstance(CryptoProviders.Common.CryptoProviderType.JaCarta2);
            // A container on slot 0 of the serial that has just been removed.
            var context = new CryptoProviders.Common.CryptoContext(new CryptoProviders.CryptoContainer(CryptoProviders.Common.CryptoProviderType.JaCarta2, serial, 0));
            // With the token gone, the availability check reports false, and DeleteKey throws the
            // program's own exception for both providers.
            Assert.False(jacarta.CheckCryptoContainerAvailable(context));
            Assert.Throws<GARDELIXException>(() => jacarta.DeleteKey(context));
            var rutoken = Data.CryptoRegistry.GetInstance(CryptoProviders.Common.CryptoProviderType.RutokenECP2);
            Assert.Throws<GARDELIXException>(() => rutoken.DeleteKey(new CryptoProviders.Common.CryptoContext(new CryptoProviders.CryptoContainer(CryptoProviders.Common.CryptoProviderType.RutokenECP2, serial, 0))));
            new CryptoProviders.Jacarta2().Done();
        }

        [Fact]
        public void MetadataOnTheTokenAndContainerMerge()
        {
            var (serial, user) = MakeKey("RT_ECP2", Certs.TempDir());
            try
            {
                var token = NativeMessagingHost.getTokenManager().GetPhysicalToken(serial);
                // The token's metadata is a JSON object keyed by user id; for this key s is 0 and
                // u is the user name given to create-csr.
                var metadata = JObject.Parse(Encoding.UTF8.GetString(token.Metadata));
                Assert.Equal(0, (int)metadata[user]["s"]);
                Assert.Equal("Иванов Иван", (string)metadata[user]["u"]);
                var kmd = token.GetKeyMetadata(user);
                var container = CryptoProviders.CryptoContainer.EnumerateAll().Single(c => c.Serial == serial && c.UserId == user);
                // The key metadata read from the token matches the registry container's key id and
                // Base64 certificate.
                Assert.Equal(container.KeyId, kmd.KeyId);
                Assert.Equal(Convert.ToBase64String(container.Certificate), kmd.Certificate);

                // a second container for the same slot is a duplicate: the first one takes the
                // token's data, the duplicate goes
                var duplicate = new CryptoProviders.CryptoContainer(CryptoProviders.Common.CryptoProviderType.RutokenECP2, serial, 0) { UserId = "dup-" + user, UserName = "Дубль" };
                duplicate.Persist();
                Data.CryptoRegistry.AddCryptoContainer(duplicate);
                Data.CryptoRegistry.OfferContainer(token, user, kmd);
                // Only one container is left on slot 0, and it belongs to the original user.
                var left = CryptoProviders.CryptoContainer.EnumerateAll().Where(c => c.Serial == serial && c.Slot == 0).ToList();
                Assert.Single(left);
                Assert.Equal(user, left[0].UserId);

                // an import onto an id the token already holds replaces it; an id it lacks is refused
                string second = "second-" + user;
                // A second key on slot 1 gives the token an id, second, that it already holds.
                token.NewKey(new CryptoProviders.CryptoContainer(CryptoProviders.Common.CryptoProviderType.RutokenECP2, serial, 1) { UserId = second, UserName = "Второй" }, new byte[] { 1 });
                token.ImportLegacyKey(new KeyConfig { UserId = user, LegacyUserId = second, UserName = "Сидоров" });
                // Importing the first user onto second leaves second as the only key, now carrying
                // the first user's key id.
                Assert.Equal(new[] { second }, token.Keys.ToArray());
                Assert.Equal(kmd.KeyId, token.GetKeyMetadata(second).KeyId);
                // An import onto an id the token lacks throws.
                Assert.Throws<GARDELIXException>(() => token.ImportLegacyKey(new KeyConfig { UserId = "nobody", LegacyUserId = "L1" }));
                token.DeleteMetadata();
                // After DeleteMetadata the key list is empty.
                Assert.Empty(token.Keys);

                // metadata that reads as no object: the token comes back, its certificate found anew
                token.Metadata = Encoding.UTF8.GetBytes("null");
                Unplug(serial);
                PlugAgain(serial);
                // After the replug, the certificate found on slot 0 is listed under an id built
                // from isFront-, the serial and the slot.
                Assert.Equal(new[] { $"isFront-{serial}-0" }, NativeMessagingHost.getTokenManager().GetPhysicalToken(serial).Keys.ToArray());
            }
            finally
            {
                Unplug(serial);
            }
        }
    }
}
