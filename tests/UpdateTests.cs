/*
 * Tests the update flow: downloading a package checked against its hash, reporting a pending
 * update at the next start, the update run that replaces the program's files, and the refusal of
 * lists with a bad signature. Download and start-update run in the test process through Host, with
 * the current directory switched to a temporary folder. Those methods read and write a relative
 * update folder there, and the directory is restored in finally blocks. The other tests run a copy
 * of the built program as a separate process, through a python stub or mono.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARDELIX.CryptoProviders.Common;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Tests in one xUnit collection do not run in parallel, which matters here because the current
    /// directory is process-wide state that these tests change.
    /// </summary>
    [Collection("program")]
    public class UpdateTests : IClassFixture<Portal>
    {
        /// <summary>
        /// One instance per test class through IClassFixture; it serves the files the download test
        /// fetches from its Root folder over Url.
        /// </summary>
        readonly Portal portal;

        public UpdateTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// The built program folder, resolved from the stubs folder up one level and into the Debug
        /// output.
        /// </summary>
        static readonly string Program = Path.GetFullPath(Path.Combine(Portal.Stubs, "../src/bin/Debug/net48"));

        /// <summary>
        /// A copy of the program's folder to run on its own.
        /// </summary>
        static string CopyOfProgram(string into)
        {
            // Only top-level files are copied, not subfolders, and log files are skipped. The
            // second call in UpdateRunCopiesAndCleanupRemoves targets folder/update after the
            // first copy is done, so the update folder never holds a copy of itself.
            Directory.CreateDirectory(into);
            foreach (var file in Directory.GetFiles(Program))
                if (!file.EndsWith(".log"))
                    File.Copy(file, Path.Combine(into, Path.GetFileName(file)));
            return into;
        }

        static bool Waited(Func<bool> condition, int seconds = 30)
        {
            // Polls every 100 ms, up to seconds*10 times (300 polls for the default 30 s). The
            // result is the condition checked once more after the loop, so a late success still
            // counts.
            for (int i = 0; i < seconds * 10 && !condition(); i++)
                Thread.Sleep(100);
            return condition();
        }

        static string Hash(byte[] data) => Utils.ByteArrayToString(new SHA256Managed().ComputeHash(data));

        static JObject Start(string folder, params string[] methods)
        {
            // Runs the browser stub with the program's exe; each method becomes one compact JSON
            // line such as {"methodName":"pre-open-session"} on its stdin.
            var start = new ProcessStartInfo("python3", $"{Portal.Stubs}/browser.py {folder}/gardelix-nmh.exe") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
            using (var browser = Process.Start(start))
            {
                foreach (var method in methods)
                    browser.StandardInput.WriteLine(new JObject { { "methodName", method } }.ToString(Newtonsoft.Json.Formatting.None));
                // Closing stdin ends the input; then every output line is read and only the last
                // reply is parsed and returned.
                browser.StandardInput.Close();
                string last = null, line;
                while ((line = browser.StandardOutput.ReadLine()) != null)
                    last = line;
                browser.WaitForExit();
                return JObject.Parse(last);
            }
        }

        [Fact]
        public void DownloadIsCheckedByItsHash()
        {
            string folder = Certs.TempDir(), cwd = Directory.GetCurrentDirectory();
            byte[] zip = Encoding.UTF8.GetBytes("PK not really a zip");
            Directory.CreateDirectory(Path.Combine(portal.Root, "files"));
            File.WriteAllBytes(Path.Combine(portal.Root, "files", "u1.zip"), zip);
            var session = Host.OpenedSession("download");
            Directory.SetCurrentDirectory(folder);
            try
            {
                // The hash is computed over the served bytes, so the download is accepted. The
                // manifest records the version and the package is saved as
                // update/version-<version>.zip.
                session.OpenSession(new JObject { { "update_to", "02000001" }, { "url", portal.Url + "/files/u1.zip" }, { "hash", Hash(zip) } });
                Assert.True(Waited(() => File.Exists("update/manifest.json")));
                Assert.Equal("02000001", (string)JObject.Parse(File.ReadAllText("update/manifest.json"))["version"]);
                Assert.Equal(zip, File.ReadAllBytes("update/version-02000001.zip"));

                // The hash of a single zero byte does not match the served file, so the whole
                // update folder is expected to disappear.
                session.OpenSession(new JObject { { "update_to", "02000002" }, { "url", portal.Url + "/files/u1.zip" }, { "hash", Hash(new byte[1]) } });
                Assert.True(Waited(() => !Directory.Exists("update")));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Fact]
        public void NextStartReportsTheUpdate()
        {
            string folder = CopyOfProgram(Path.Combine(Certs.TempDir(), "app"));
            Directory.CreateDirectory(Path.Combine(folder, "update"));
            // The manifest's hash is not checked for this report; only its version comes back as
            // have_update.
            File.WriteAllText(Path.Combine(folder, "update", "manifest.json"), "{\"version\": \"02000003\", \"hash\": \"00\"}");
            Assert.Equal("02000003", (string)Start(folder, "pre-open-session")["data"]["have_update"]);
        }

        [Fact]
        public void UpdateRunCopiesAndCleanupRemoves()
        {
            string folder = CopyOfProgram(Path.Combine(Certs.TempDir(), "app"));
            string update = CopyOfProgram(Path.Combine(folder, "update"));
            File.WriteAllText(Path.Combine(update, "marker.txt"), "new version");
            File.WriteAllText(Path.Combine(folder, "stale.txt"), "old file");
            // The id of a process that has already exited, so the update run has nothing left to
            // wait for.
            var gone = Process.Start("true");
            gone.WaitForExit();
            var run = Process.Start(new ProcessStartInfo("mono", $"update/gardelix-nmh.exe update {gone.Id}") { UseShellExecute = false, WorkingDirectory = folder });
            run.WaitForExit();
            // After the run, the update folder is gone, its files are in the program folder, and a
            // file the new version lacks is removed.
            Assert.True(Waited(() => !Directory.Exists(update)));
            Assert.Equal("new version", File.ReadAllText(Path.Combine(folder, "marker.txt")));
            Assert.False(File.Exists(Path.Combine(folder, "stale.txt")));
        }

        [Fact]
        public void StartUpdateChecksTheManifestHash()
        {
            string folder = Certs.TempDir(), cwd = Directory.GetCurrentDirectory(), zipPath = Path.Combine(folder, "update", "version-02000004.zip");
            Directory.CreateDirectory(Path.Combine(folder, "update"));
            using (var zip = new ZipFile())
            {
                // the update's files sit in a folder of the archive; the exe is no program, so its run ends at once
                zip.AddDirectoryByName("gardelix");
                zip.AddEntry("gardelix/marker.txt", "new");
                zip.AddEntry("gardelix/gardelix-nmh.exe", "not a program");
                zip.Save(zipPath);
            }
            File.WriteAllText(Path.Combine(folder, "update", "manifest.json"), "{\"version\": \"02000004\", \"hash\": \"" + Hash(new byte[1]) + "\"}");
            Host.OpenedSession("start-update");
            Directory.SetCurrentDirectory(folder);
            try
            {
                var reply = Host.Call("start-update", "start-update");
                Assert.True((bool)reply["hasError"]);
                Assert.False(File.Exists(Path.Combine(folder, "update", "marker.txt")));

                // With the archive's real hash, the files in the gardelix/ folder of the archive
                // are extracted into update/, the archive is deleted, and the reply status is
                // exit.
                File.WriteAllText(Path.Combine(folder, "update", "manifest.json"), "{\"version\": \"02000004\", \"hash\": \"" + Hash(File.ReadAllBytes(zipPath)) + "\"}");
                reply = Host.Call("start-update", "start-update");
                Assert.Equal("exit", (string)reply["data"]["status"]);
                Assert.Equal("new", File.ReadAllText(Path.Combine(folder, "update", "marker.txt")));
                Assert.False(File.Exists(zipPath));
            }
            finally
            {
                Directory.SetCurrentDirectory(cwd);
            }
        }

        [Theory]
        [InlineData("update-ca", "Ошибка обновления сертификатов УЦ")]
        [InlineData("update-crl", "Ошибка обновления списка отмены сертификатов УЦ")]
        public void UnsignedListsAreRefused(string method, string message)
        {
            var session = Host.OpenedSession("lists");
            // Russian is set so the expected messages in the InlineData apply.
            Host.Call("lists", "set-language", new JObject { { "interface-language", "ru" } });
            // Value names are sorted so the before and after comparison ignores order; the refused
            // list must not add any CA entry.
            var before = Utils.GetCARegistryKey().GetValueNames().OrderBy(n => n).ToArray();
            var signed = new JObject { { "token", session.sessionToken }, { "CAs", new JArray { new JObject { { "evil", "TUlJ" } } } },
                { "CRLs", new JArray() }, { "CRLs_zip", new JArray() } }.ToString();
            var reply = Host.Call("lists", method, new JObject { { "signedData", signed }, { "signature", SelfTestsPair.Signature } });
            Assert.Equal(message, (string)reply["data"]["message"]);
            Assert.Equal(before, Utils.GetCARegistryKey().GetValueNames().OrderBy(n => n).ToArray());
        }
    }
}
