using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace GARDELIX.Tests
{
    /// <summary>
    /// The program as Main joins it: a UI thread owning the hidden BackForm, and one
    /// NativeMessagingHost (token manager, sessions) made on its own "main" thread.
    /// </summary>
    static class Host
    {
        static NativeMessagingHost host;
        static readonly object locker = new object();

        public static NativeMessagingHost Instance
        {
            get
            {
                lock (locker)
                {
                    if (host == null)
                        Start();
                    return host;
                }
            }
        }

        /// <summary>
        /// The folder whose sub-folders are the plugged token stand-ins.
        /// </summary>
        public static readonly string TokenDir = Certs.TempDir();

        static void Start()
        {
            Environment.SetEnvironmentVariable("GARDELIX_TOKEN_DIR", TokenDir);
            var ready = new ManualResetEvent(false);
            var ui = new Thread(() =>
            {
                var form = new BackForm();
                form.Show();
                form.Hide();
                typeof(NativeMessagingHost).GetField("form", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, form);
                LocalizableForm.SetLanguage(Language.RU);
                ready.Set();
                Application.Run(form);
            }) { IsBackground = true, Name = "UI" };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            ready.WaitOne();
            var main = new Thread(() => host = new NativeMessagingHost());
            main.Start();
            main.Join();
            // the token monitor's first look at the devices, which takes a second, is over
            Thread.Sleep(1500);
        }

        /// <summary>
        /// One request through the host, as Run hands it on.
        /// </summary>
        public static JObject Call(string sessionId, string method, JObject data = null)
        {
            return Instance.ProcessMessage(new JObject
            {
                { "sessionId", sessionId },
                { "requestId", "1" },
                { "methodName", method },
                { "hostUri", "http://127.0.0.1/" },
                { "data", data ?? new JObject() },
            });
        }

        /// <summary>
        /// A session opened behind the open-session signature check: pre-open-session through the
        /// host, then the session's own OpenSession(config).
        /// </summary>
        public static BrowserSession OpenedSession(string sessionId, JObject config = null)
        {
            Call(sessionId, "pre-open-session", new JObject { { "interface-language", "ru" } });
            var sessions = (Dictionary<string, BrowserSession>)typeof(NativeMessagingHost)
                .GetField("sessions", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Instance);
            var session = sessions[sessionId];
            session.OpenSession(config ?? new JObject());
            return session;
        }
    
        /// <summary>
        /// A call for the user that must succeed; its data.
        /// </summary>
        public static JObject Call(string sessionId, string method, string user, JObject data)
        {
            data = data ?? new JObject();
            data["GARDELIX_USER_ID"] = user;
            var reply = Call(sessionId, method, data);
            Xunit.Assert.True(reply["hasError"] == null, reply.ToString());
            return (JObject)reply["data"];
        }

        /// <summary>
        /// A new opened session that has listed the keys.
        /// </summary>
        public static string Fresh(string name)
        {
            string session = name + "-" + Guid.NewGuid().ToString("N");
            OpenedSession(session);
            Call(session, "enumerate-keys");
            return session;
        }

        public static Passwords.MaskedBuffer Buffer(string text)
        {
            var buffer = new Passwords.MaskedBuffer();
            foreach (char c in text)
                buffer.Append((byte)c);
            return buffer;
        }
    }
}
