/*
 * Drives whole sign-async batches against a Python portal stub. Portal starts the stub on a free
 * loopback port over its own temp folder, lays out the documents it will serve as files under
 * batches/, and reads back what the program posted under signed/ or cancelled/. PortalTests shares
 * one Portal per class through the xUnit fixture and one Message-PRO key made on first use. Each
 * test loads that key into a fresh session, starts a batch, answers the preview dialogs and checks
 * the posted signatures against the key's CA certificate.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using GARDELIX.Forms;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    /// <summary>
    /// The portal stand-in (stubs/portal.py) on a free loopback port, over a folder of its own.
    /// </summary>
    public sealed class Portal : IDisposable
    {
        public static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs"));
        public readonly string Root = Certs.TempDir();
        public readonly string Url;
        readonly Process process;

        public Portal()
        {
            // Binding to port 0 lets the OS pick a free port; the listener is stopped straight
            // away so the stub can bind the same number.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            Url = $"http://127.0.0.1:{port}";
            // The stub gets the port and Root as arguments, so each Portal serves and records only
            // within its own folder.
            process = Process.Start(new ProcessStartInfo("python3", $"{Stubs}/portal.py {port} {Root}") { UseShellExecute = false, RedirectStandardOutput = true });
            // Blocks until the stub writes its first line of output, so the constructor returns
            // only after the script is running.
            process.StandardOutput.ReadLine();
        }

        /// <summary>
        /// Lays out one document as Root/batches/{batch}/{index}.json and each attached file as
        /// batches/{batch}/{index}/{id}. The per-document folder is created even when no files are
        /// given, and the JSON is written exactly as the caller built it, for example with
        /// GARDELIX_CONTENT and GARDELIX_FILES.
        /// </summary>
        public void Document(string batch, int index, JObject document, params (string id, byte[] data)[] files)
        {
            Directory.CreateDirectory(Path.Combine(Root, "batches", batch, index.ToString()));
            File.WriteAllText(Path.Combine(Root, "batches", batch, index + ".json"), document.ToString());
            foreach (var file in files)
                File.WriteAllBytes(Path.Combine(Root, "batches", batch, index.ToString(), file.id), file.data);
        }

        /// <summary>
        /// What the portal received at the path (under signed/ or cancelled/), waiting for it.
        /// </summary>
        public JObject Received(string path)
        {
            string file = Path.Combine(Root, path);
            // Polls at most 300 times at 100 ms, about 30 s; if the file never appears, the read
            // below throws.
            for (int i = 0; i < 300 && !File.Exists(file); i++)
                Thread.Sleep(100);
            // The extra 100 ms after the file appears gives a write still in progress time to
            // finish before it is parsed.
            Thread.Sleep(100);
            return JObject.Parse(File.ReadAllText(file));
        }

        public void Dispose()
        {
            process.Kill();
        }
    }

    [Collection("program")]
    public class PortalTests : IClassFixture<Portal>
    {
        readonly Portal portal;
        /// <summary>
        /// Static, so the key is made once and reused by every test in the class; dir also holds
        /// ca.pem for checking signatures.
        /// </summary>
        static string dir, user;

        public PortalTests(Portal portal)
        {
            this.portal = portal;
        }

        /// <summary>
        /// A session with a loaded Message-PRO key; its CA's certificate is ca.pem in dir.
        /// </summary>
        string Loaded(string name)
        {
            if (user == null)
            {
                dir = Certs.TempDir();
                user = DiskKeyTests.MakeKey("MessagePro5", dir);
            }
            string session = name + Guid.NewGuid().ToString("N");
            Host.OpenedSession(session);
            Host.Call(session, "enumerate-keys");
            // The password typer is started before load-key and awaited after it, so the prompt
            // the load raises has been answered before the session is returned.
            var typed = Dialogs.Password("Xq7#Lm2$Vp9z");
            Host.Call(session, "load-key", new JObject { { "GARDELIX_USER_ID", user } });
            typed.Wait();
            return session;
        }

        /// <summary>
        /// Documents and attached files are both fetched from the stub's /get endpoint; put and
        /// cancel let the stub record results under signed/ and cancelled/.
        /// </summary>
        JObject Batch(string session, string batch, int count) => Host.Call(session, "sign-async", new JObject {
            { "GARDELIX_USER_ID", user }, { "GARDELIX_BATCH_ID", batch }, { "GARDELIX_DOCUMENT_COUNT", count },
            { "GARDELIX_GET_URL", portal.Url + "/get?" }, { "GARDELIX_FILE_URL", portal.Url + "/get?" },
            { "GARDELIX_PUT_URL", portal.Url + "/put?" }, { "GARDELIX_CANCEL_URL", portal.Url + "/cancel?" } });

        /// <summary>
        /// Wraps raw document bytes as base64 under GARDELIX_CONTENT, the shape Document writes to
        /// disk.
        /// </summary>
        static JObject Content(byte[] content) => new JObject { { "GARDELIX_CONTENT", Convert.ToBase64String(content) } };

        [Fact]
        public void BatchSignedAndPosted()
        {
            // a batch id with an ampersand, a file id that is not a number
            string session = Loaded("batch"), batch = "B&" + Guid.NewGuid().ToString("N");
            byte[] doc0 = Encoding.UTF8.GetBytes("Документ: 0\n"), doc1 = Encoding.UTF8.GetBytes("Документ: 1\n");
            byte[] file1 = Encoding.UTF8.GetBytes("file of 1"), file2 = new byte[] { 9, 8, 7 };
            portal.Document(batch, 0, Content(doc0));
            var second = Content(doc1);
            second["GARDELIX_FILES"] = new JArray { new JObject { { "FILE_ID", "11" }, { "FILE_NAME", "a.txt" } } };
            portal.Document(batch, 1, second, ("11", file1));
            // Document 2 has files but no GARDELIX_CONTENT, so below it is expected to get file
            // signatures and no document signature.
            portal.Document(batch, 2, new JObject { { "GARDELIX_FILES", new JArray { new JObject { { "FILE_ID", "f21" }, { "FILE_NAME", "b.bin" } } } } }, ("f21", file2));

            Assert.Null(Batch(session, batch, 3)["hasError"]);
            // One preview per document; each is confirmed with its Continue button, and Wait makes
            // the three clicks happen in turn.
            for (int i = 0; i < 3; i++)
                Dialogs.Answer<PreviewForm>(form => Dialogs.Field<System.Windows.Forms.Button>(form, "btnContinue").PerformClick()).Wait();

            string ca = Path.Combine(dir, "ca.pem");
            var posted0 = portal.Received($"signed/{batch}/0.json");
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)posted0["GARDELIX_SIGNATURE"]), doc0, ca));
            // Besides the signature, each posted document carries the loaded key's id, the MAC
            // list for the request's hostUri, and a four-letter T/F system summary.
            Assert.Equal(BrowserSession.keys[user].Container.KeyId, (string)posted0["GARDELIX_KEY_ID"]);
            Assert.Equal(Shared.GetMac("http://127.0.0.1/"), (string)posted0["GARDELIX_MAC_ADDRESS_LIST"]);
            Assert.Matches("^[TF]{4}$", (string)posted0["GARDELIX_SYSINFO"]);

            var posted1 = portal.Received($"signed/{batch}/1.json");
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)posted1["GARDELIX_SIGNATURE"]), doc1, ca));
            // File signatures arrive as a JSON string that maps each FILE_ID to a base64
            // signature, so the string is parsed a second time.
            var files1 = JObject.Parse((string)posted1["GARDELIX_FILE_SIGNATURES"]);
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)files1["11"]), file1, ca));

            var posted2 = portal.Received($"signed/{batch}/2.json");
            Assert.Null(posted2["GARDELIX_SIGNATURE"]);
            Assert.True(Certs.Verifies(Convert.FromBase64String((string)JObject.Parse((string)posted2["GARDELIX_FILE_SIGNATURES"])["f21"]), file2, ca));
        }

        [Fact]
        public void RefusedPreviewCancelsTheBatch()
        {
            string session = Loaded("refuse"), batch = "R" + Guid.NewGuid().ToString("N");
            portal.Document(batch, 0, Content(Encoding.UTF8.GetBytes("Документ: 0\n")));
            portal.Document(batch, 1, Content(Encoding.UTF8.GetBytes("Документ: 1\n")));
            Batch(session, batch, 2);
            // Cancelling the first preview ends the batch: the stub must record a cancel with code
            // 2, and no signed folder may exist for the batch, so document 1 was never signed
            // either.
            Dialogs.Cancel<PreviewForm>().Wait();
            Assert.Equal("2", (string)portal.Received($"cancelled/{batch}.json")["GARDELIX_ERROR_CODE"]);
            Assert.False(Directory.Exists(Path.Combine(portal.Root, "signed", batch)));
        }

        [Fact]
        public void PortalErrorCancelsTheBatch()
        {
            string session = Loaded("error"), batch = "E" + Guid.NewGuid().ToString("N");
            Batch(session, batch, 1);   // the portal holds no such document
            // An unknown document makes the program cancel with code 3 rather than post anything.
            Assert.Equal("3", (string)portal.Received($"cancelled/{batch}.json")["GARDELIX_ERROR_CODE"]);
        }
    }
}
