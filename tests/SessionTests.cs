/*
 * Exercises the program's session gate and reply envelope, in this process through Host.Call and
 * once as a separate process. A session id answers other methods only after pre-open-session and
 * open-session; before that, or after close-session, calls come back with hasError and the
 * SESSION_NOT_OPENED code. Each test uses its own session id. The collection attribute keeps these
 * tests from running in parallel with the other classes in the same xUnit collection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace GARDELIX.Tests
{
    [Collection("program")]
    public class SessionTests
    {
        [Fact]
        public void PreOpenSessionGivesTokenAndVersion()
        {
            // pre-open-session needs no opened session. On success the reply has no hasError key
            // at all, so success is checked with Assert.Null and not with a false flag.
            var reply = Host.Call("pre-open", "pre-open-session", new JObject { { "interface-language", "en" } });
            Assert.Null(reply["hasError"]);
            Assert.False(string.IsNullOrEmpty((string)reply["data"]["token"]));
            Assert.Equal(Shared.Version, (string)reply["data"]["version"]);
            Assert.True(((JObject)reply["data"]).ContainsKey("have_update"));
            // The interface language also lands in the static LocalizableForm.language, which is
            // shared by the whole process.
            Assert.Equal(Language.EN, LocalizableForm.language);
        }

        [Fact]
        public void MethodsBeforeOpenSessionAreRefused()
        {
            // No pre-open or open was ever done for this id.
            var reply = Host.Call("not-opened", "get-info");
            Assert.True((bool)reply["hasError"]);
            Assert.Equal("SESSION_NOT_OPENED", (string)reply["data"]["code"]);
        }

        [Fact]
        public void OpenSessionWithBadSignatureIsRefused()
        {
            var token = (string)Host.Call("bad-signature", "pre-open-session", new JObject { { "interface-language", "en" } })["data"]["token"];
            // The portal signature was made over other signed data, so pairing it with this
            // token's data must fail verification.
            var signedData = new JObject { { "token", token } }.ToString();
            var signature = SelfTestsPair.Signature;
            var reply = Host.Call("bad-signature", "open-session", new JObject { { "signedData", signedData }, { "signature", signature } });
            Assert.True((bool)reply["hasError"]);
            Assert.Equal("Session parameters error", (string)reply["data"]["message"]);
            // A refused open-session leaves the id closed.
            Assert.True((bool)Host.Call("bad-signature", "get-info")["hasError"]);
        }

        [Fact]
        public void SignatureOfThePortalVerifies()
        {
            Assert.True(Shared.CheckSignature(SelfTestsPair.Signature, SelfTestsPair.SignedData));
            // Changing one fragment of the signed text must make the same signature fail, so the
            // check covers the data and not only the signature's form.
            Assert.False(Shared.CheckSignature(SelfTestsPair.Signature, SelfTestsPair.SignedData.Replace("950e", "950f")));
        }

        [Fact]
        public void GetInfoBehindTheGate()
        {
            Host.OpenedSession("info");
            // With the gate passed, get-info echoes the session id and reports the version and a
            // key count.
            var data = Host.Call("info", "get-info")["data"];
            Assert.Equal("info", (string)data["GARDELIX_SESSION_ID"]);
            Assert.Equal(Shared.Version, (string)data["version"]);
            Assert.NotNull(data["GARDELIX_KEY_COUNT"]);
        }

        [Fact]
        public void SetLanguageSwitchesMessages()
        {
            Host.OpenedSession("language");
            Host.Call("language", "set-language", new JObject { { "interface-language", "en" } });
            // The unsupported-method message follows the language set last.
            Assert.Equal("Unsupported method", (string)Host.Call("language", "no-such-method")["data"]["message"]);
            Host.Call("language", "set-language", new JObject { { "interface-language", "ru" } });
            Assert.Equal("Неподдерживаемый метод", (string)Host.Call("language", "no-such-method")["data"]["message"]);
        }

        [Fact]
        public void CloseSessionClosesTheGate()
        {
            Host.OpenedSession("close");
            // close-session itself succeeds, and the same id is then refused like one never
            // opened.
            Assert.Null(Host.Call("close", "close-session")["hasError"]);
            Assert.Equal("SESSION_NOT_OPENED", (string)Host.Call("close", "get-info")["data"]["code"]);
        }

        [Fact]
        public void ExitEndsTheRequestLoop()
        {
            Host.OpenedSession("exit");
            var reply = Host.Call("exit", "exit");
            // exit answers with a status instead of an error.
            Assert.Equal("exit", (string)reply["data"]["status"]);
        }

        [Fact]
        public void ErrorsComeBackInTheEnvelope()
        {
            Host.OpenedSession("envelope");
            // set-language without interface-language fails. The envelope still returns sessionId
            // and methodName, and the message names the missing field.
            var reply = Host.Call("envelope", "set-language");
            Assert.Equal("envelope", (string)reply["sessionId"]);
            Assert.Equal("set-language", (string)reply["methodName"]);
            Assert.True((bool)reply["hasError"]);
            Assert.Contains("interface-language", (string)reply["data"]["message"]);
        }

        /// <summary>
        /// The program started as the browser starts it: framed requests in, framed replies out,
        /// and it ends when its input ends.
        /// </summary>
        [Fact]
        public void ProgramAnswersFramedRequests()
        {
            // Runs the built assembly under mono with the assembly's folder as its working
            // directory, talking only through redirected standard input and output.
            var exe = typeof(Shared).Assembly.Location;
            var start = new ProcessStartInfo("mono", "\"" + exe + "\"")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                WorkingDirectory = Path.GetDirectoryName(exe),
            };
            using (var process = Process.Start(start))
            {
                var input = process.StandardInput.BaseStream;
                var output = process.StandardOutput.BaseStream;
                foreach (var method in new[] { "pre-open-session", "get-info" })
                {
                    var body = Encoding.UTF8.GetBytes(new JObject { { "sessionId", "s" }, { "requestId", "7" },
                        { "methodName", method }, { "hostUri", "http://127.0.0.1/" }, { "data", new JObject() } }.ToString());
                    // Each frame is a 4-byte length in BitConverter's machine byte order, followed
                    // by the UTF-8 JSON. For example, a 120-byte body has the prefix 78 00 00 00
                    // on a little-endian machine.
                    input.Write(BitConverter.GetBytes(body.Length), 0, 4);
                    input.Write(body, 0, body.Length);
                    input.Flush();
                    // Reads the 4-byte reply length first, then exactly that many bytes, because
                    // one Read may return fewer.
                    var reply = ReadExactly(output, BitConverter.ToInt32(ReadExactly(output, 4), 0));
                    var json = JObject.Parse(Encoding.UTF8.GetString(reply));
                    Assert.Equal("7", (string)json["requestId"]);
                    // No session is opened in this process, so pre-open-session succeeds and
                    // get-info is refused; hasError appears only on the refusal.
                    Assert.Equal(method == "get-info", json["hasError"] != null);
                }
                // Closing stdin ends the program's input, and it must then exit within 30 seconds.
                input.Close();
                Assert.True(process.WaitForExit(30000));
            }
        }

        /// <summary>
        /// Calls Read until count bytes have arrived. A zero return means the stream ended early,
        /// and it fails the test instead of looping forever.
        /// </summary>
        static byte[] ReadExactly(Stream stream, int count)
        {
            var buffer = new byte[count];
            for (int read = 0, n; read < count; read += n)
                Assert.True((n = stream.Read(buffer, read, count - read)) > 0);
            return buffer;
        }
    }

    /// <summary>
    /// The signed pair of SelfTests.cs, which verifies with the first built-in key.
    /// </summary>
    static class SelfTestsPair
    {
        /// <summary>
        /// Reads the non-public static json field of SelfTests by reflection and parses it once;
        /// data.signedData and data.signature form the pair.
        /// </summary>
        static readonly JObject request = JObject.Parse((string)typeof(SelfTests)
            .GetField("json", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null));
        public static string SignedData => (string)request["data"]["signedData"];
        public static string Signature => (string)request["data"]["signature"];
    }
}
