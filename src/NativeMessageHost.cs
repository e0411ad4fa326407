/*
 * Runs the browser native-messaging host. Main either performs an update or cleanup command and
 * returns, or starts a hidden form's message loop on the UI thread plus a worker thread for
 * requests. The worker reads length-prefixed JSON from standard input, routes each message to a
 * BrowserSession chosen by its sessionId, and writes the reply back with the same framing. The
 * static instance exposes the TokenManager and a wait handle that process exit signals. The loop
 * ends on an unreadable message or an exit reply, and the process is then terminated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GARDELIX.Tokens;
using GARDELIX.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;

namespace GARDELIX
{
    /// <summary>
    /// An invisible window that owns the UI thread's message loop so InvokeOnUIThread can marshal
    /// work onto it. It hides itself whenever it is activated.
    /// </summary>
    class BackForm : Form
    {
        public BackForm()
        {
            Opacity = 0;
            ClientSize = new System.Drawing.Size(0, 0);
            ShowInTaskbar = false;
            Activated += BackForm_Activated;
        }
        public void BackForm_Activated(object sender, EventArgs e)
        {
            Hide();
        }
    }

    public class NativeMessagingHost
    {
        private static BackForm form;
        private EventWaitHandle hEvent = null;
        private static NativeMessagingHost instance = null;

        private  static void ExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            Exception e = (Exception)args.ExceptionObject;
            Shared.Log("Необработанное исключение : " + e.Message);
            Shared.Log(e);
            Shared.Log(String.Format("Программа завершается: {0}", args.IsTerminating));
            
        }

        [STAThread]
        public static void Main(string[] args)
        {
            Thread.CurrentThread.Name = "UI";
            // перехватывает ошибки во всех других потоках
            AppDomain currentDomain = AppDomain.CurrentDomain;
            currentDomain.UnhandledException += ExceptionHandler;
            // Sets and closes the handle given through setWaitHandle, so anything waiting on that
            // event is released at exit.
            currentDomain.ProcessExit += (s, e) =>
            {
                if (instance != null && instance.hEvent != null)
                {
                    instance.hEvent.Set();
                    instance.hEvent.Close();
                }
                Shared.Log("Процесс завершен");
            };

            try
            {
                Shared.Log($"Запускается плагин. Версия: {Shared.Version}. Аргументы: {{{String.Join(", ", args)}}}");

                // событие выполнения операций по автоматическому обновлению
                // и очистке
                if (args.Length == 2)
                {
                    // Exactly two arguments with a known command run that maintenance task instead
                    // of the host. A non-numeric second argument makes int.Parse throw, which the
                    // catch below logs. Any other two-argument pair falls through to a normal
                    // start.
                    string command = args[0];
                    string intval = args[1];

                    switch (command)
                    {
                        case S.PARAM.UPDATE:
                            UpdateManager.Update(int.Parse(intval));
                            // return здесь нужен, чтобы изолировать выполнение 
                            // последующего кода
                            return;

                        case S.PARAM.CLEANUP:
                            UpdateManager.CleanUp(int.Parse(intval));
                            // return здесь нужен, чтобы изолировать выполнение 
                            // последующего кода
                            return;
                    }
                }

                Shared.Log("Штатный запуск");
                EventWaitHandle waitHandle;
                // If a cleanup run has created this named event, startup blocks until that run
                // signals it.
                if (EventWaitHandle.TryOpenExisting(Shared.EVENT_CLEANUP, out waitHandle)) // существует
                {
                    Shared.Log("Ожидаю завершения процесса очистки");
                    waitHandle.WaitOne();
                    Shared.Log("Ожидание завершено, продолжаю штатный запуск");
                }

                // этот фрагмент кода направлен на то, 
                // чтобы при запуске программы из NativeMessagingHosts
                // форма появлялась в строке задач
                // пришлось показать и тут же скрыть форму,
                // чтобы заработал form.Invoke.
                // если этого не сделать, инвоук выполняется сразу же 
                // в текущем потоке.
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(true);
                form = new BackForm();
                form.Show();
                form.Hide();
                LocalizableForm.SetLanguage(Language.RU);
                // запускаем основную функцию
                new Thread(ThreadStart).Start();
                // Blocks the UI thread in the form's message loop until Application.Exit is
                // called, while the worker thread handles requests.
                Application.Run(form);
            }
            catch (Exception e)
            {
                Shared.Log(e);
            }
        }

        /// <summary>
        /// Runs the delegate synchronously on the UI thread and blocks the caller until it returns.
        /// Main must have created the form first.
        /// </summary>
        public static void InvokeOnUIThread(Delegate d)
        {
            form.Invoke(d);
        }

        // основная рабочая функция native host
        private static void ThreadStart()
        {
            (new NativeMessagingHost()).Run();
        }

        /// <summary>
        /// Runs on the worker thread started by Main, hence the thread name. Publishing instance
        /// here lets getTokenManager, setWaitHandle and the exit handler reach this object.
        /// Self-tests run before any message is read.
        /// </summary>
        public NativeMessagingHost()
        {
            Thread.CurrentThread.Name = "main";
            instance = this;


            tokenManager = new TokenManager(null);
            sessions = new Dictionary<string, BrowserSession>();

            new SelfTests().DoTests();
        }

        public static TokenManager getTokenManager()
        {
            if (instance != null)
            {
                return instance.tokenManager;
            }

            return null;
        }

        internal static void setWaitHandle(EventWaitHandle waitHandle)
        {
            if (instance != null)
            {
                instance.hEvent = waitHandle;
            }
        }

        /// <summary>
        /// Serves one request at a time until Read returns null or a reply asks to exit. Each
        /// request gets one reply, either from its session or as an error object.
        /// </summary>
        public void Run()
        {
            JObject input, output;

            while ((input = Read()) != null)
            {
                try
                {
                    string debugLoggingData = "";

                    JToken data;
                    // The logging copies are deep clones, so the masked fields stay intact in the
                    // input passed to ProcessMessage. A data value that is not an object makes the
                    // cast throw and produces an error reply.
                    if (input.TryGetValue("data", out data) 
                        && ((JObject)data).TryGetValue("GARDELIX_CONTENT", out _))
                    {
                        // сообщение, содержащее контент для проверки 
                        var sanitizedInput = (JObject)input.DeepClone();
                        sanitizedInput["data"]["GARDELIX_CONTENT"] = "<скрыто>";
                        debugLoggingData = JsonConvert.SerializeObject(sanitizedInput, Formatting.Indented);
                    }
                    else if (input.TryGetValue("methodName", out var method)
                        && (method.ToString() == "update-ca" || method.ToString() == "update-crl"))
                    {
                        var sanitizedInput = (JObject)input.DeepClone();
                        sanitizedInput["data"]["signedData"] = "<вырезано>";
                        debugLoggingData = JsonConvert.SerializeObject(sanitizedInput, Formatting.Indented);
                    }
                    else
                    {
                        debugLoggingData = JsonConvert.SerializeObject(input, Formatting.Indented);
                    }

                    Shared.Log("<<< запрос\n" + debugLoggingData);

                    // main part of message processing
                    output = ProcessMessage(input);

                    Shared.Log(">>> ответ\n" + output.ToString(Newtonsoft.Json.Formatting.Indented));

                    Write(output);


                    // когда браузер присылает такой масседж, 
                    // можно и в самом деле выходить
                    if (output != null && output.TryGetValue("data", out JToken outData))
                    {
                        // Only a reply whose data object has status exit ends the loop. It has
                        // already been written, so the browser still receives it.
                        if (outData is JObject && "exit".Equals(outData.Value<string>("status")))
                        {
                            break;
                        }
                    }
                }
                catch (Exception e)
                {
                    Shared.Log(e);
                    // A failed request does not stop the loop: the browser gets the exception text
                    // under error, and the next message is read.
                    Write(new JObject
                    {
                        new JProperty("error", e.ToString())
                    });
                }
            }

            Shared.Log("Завершен цикл обработки запросов. Программа завершается.");
            // Stops the token manager, asks the UI thread to leave its message loop, and then
            // exits with code 0 whether or not that request succeeded.
            tokenManager.Stop();

            // Завершение процесса
            try
            {
                NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() => Application.Exit()));
            }
            catch { };
            Environment.Exit(0);
        }

        public JObject ProcessMessage(JObject data)
        {
            // Both fields are required on every message. A missing one throws, and Run turns that
            // into an error reply.
            JToken sessionIdJToken = data["sessionId"];
            if (sessionIdJToken == null)
            {
                throw new Exception("sessionId == null");
            }

            JToken hostUriJToken = data["hostUri"];
            if (hostUriJToken == null)
            {
                throw new Exception("hostUri == null");
            }

            var sessionId = sessionIdJToken.Value<string>();
            var hostUri = hostUriJToken.Value<string>();
            
            // A session is created the first time its sessionId is seen and kept for the life of
            // the host. hostUri is recorded only then, so a later message with the same sessionId
            // but another hostUri reaches the first session unchanged.
            if (!sessions.TryGetValue(sessionId, out BrowserSession session))
            {
                session = new BrowserSession(sessionId);
                session.hostUri = hostUri;
                sessions.Add(sessionId, session);
            }

            return session.processMessage(data);
        }

        private Dictionary<string, BrowserSession> sessions;
        private TokenManager tokenManager;


        /// <summary>
        /// Reads one frame: a 4-byte length in machine byte order, then that many bytes of UTF-8
        /// JSON. Null tells Run to stop, and is returned for a negative length or a body that fails
        /// to decode or parse.
        /// </summary>
        public static JObject Read()
        {
            Stream inp = Console.OpenStandardInput();

            byte[] bufferLength = new byte[4];
            inp.Read(bufferLength, 0, 4);
            int messageLength = BitConverter.ToInt32(bufferLength, 0);

            if (messageLength < 0)
            {
                Shared.Log("При чтении запроса из браузера получена недопустимая длина сообщения: " + messageLength);
                return null;
            }

            // читаем порциями, чтобы память выделялась по мере реального поступления данных
            byte[] buffer;
            using (var reader = new BinaryReader(inp))
            using (var received = new MemoryStream())
            {
                // Reading in 80 KiB pieces means a large claimed length allocates memory only as
                // data arrives. If the stream ends early, the loop stops and the partial bytes go
                // to the parser.
                byte[] chunk = new byte[81920];
                int remaining = messageLength;
                while (remaining > 0)
                {
                    int count = reader.Read(chunk, 0, Math.Min(chunk.Length, remaining));
                    if (count <= 0)
                    {
                        break;
                    }
                    received.Write(chunk, 0, count);
                    remaining -= count;
                }
                buffer = received.ToArray();
            }

            try
            {
                string message = UTF8Encoding.UTF8.GetString(buffer);

                JObject result = JsonConvert.DeserializeObject<JObject>(message);

                return result;
            }
            catch (Exception ex)
            {
                Shared.Log("При чтении запроса из браузера возникла ошибка");
                Shared.Log(ex);
                return null;
            }
        }

        /// <summary>
        /// Frames a reply the way Read expects: compact UTF-8 JSON preceded by its byte length,
        /// least-significant byte first. For example, length 300 (0x012C) goes out as 2C 01 00 00.
        /// Flush sends the frame without waiting for more output.
        /// </summary>
        public static void Write(JObject data)
        {
            byte[] buffer = Encoding.UTF8.GetBytes(data.ToString(Formatting.None));

            Stream outp = Console.OpenStandardOutput();

            outp.WriteByte((byte)((buffer.Length >> 0) & 0xFF));
            outp.WriteByte((byte)((buffer.Length >> 8) & 0xFF));
            outp.WriteByte((byte)((buffer.Length >> 16) & 0xFF));
            outp.WriteByte((byte)((buffer.Length >> 24) & 0xFF));

            outp.Write(buffer, 0, buffer.Length);
            outp.Flush();
        }
    }
}
