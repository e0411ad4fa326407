/*
 * Exercises the plugin's request handlers, dialogs, token and container code by hand, one scenario
 * per method. Most scenarios build a request envelope (methodName, sessionId, hostUri and an
 * optional data object) and pass it to BrowserSession.processMessage. The JObject that comes back
 * is either written out through NativeMessagingHost.Write or logged with Shared.Log. Many
 * scenarios end with Environment.Exit(0), so only one of those can run per process, and several
 * first wait for Enter with Console.ReadLine so the output can be read. Dialog scenarios marshal
 * onto the UI thread through NativeMessagingHost.InvokeOnUIThread. The class also implements
 * ITokenEvent, so a TokenManager can report tokens being plugged in and pulled out.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GARDELIX.CryptoProviders;
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using System.Security.Cryptography;
using System.IO;
using GARDELIX.Data;
using GARDELIX.Passwords;
using System.Collections.Generic;
using GARDELIX.Tokens;

namespace GARDELIX
{
    /// <summary>
    /// Implementing ITokenEvent is what lets GetJacartaSerial pass this instance to the
    /// TokenManager constructor, which then calls TokenInserted and TokenRemoved on it.
    /// </summary>
    class SelfTests : Tokens.ITokenEvent
    {

        /// <summary>
        /// Parsed once per instance from the same policy text as TEST_POLICY. getObject falls back
        /// to this object whenever its caller passes no other JObject.
        /// </summary>
        JObject message = JsonConvert.DeserializeObject<JObject>(@"
        {
            ""password_min_length"": 6, 
            ""password_max_recurring_symbols"": 2, 
            ""password_max_adjacent_keys"": 2, 
            ""password_symbol_groups"": [""a-z"", ""A-Z"", ""0-9""], 
            ""password_min_symbol_groups"": 2, 
        }
        ");

        /// <summary>
        /// Base64 text. testLoadKeyAndSign decodes it to bytes for GARDELIX_CONTENT, while
        /// PreviewTest hands the encoded string itself to DataToSign.
        /// </summary>
        const string strDataToSign = "0KLQuNC/INC00L7QutGD0LzQtdC90YLQsDog0J/QsNC60LXRgiDQv9C70LDRgtC10LbQvdGL0YUg0L/QvtGA0YPRh9C10L3QuNC5DQrQlNCw0YLQsDogMTguMDcuMjAxNw0K0JrQvtC70LjRh9C10YHRgtCy0L4g0L/Qu9Cw0YLQtdC20L3Ri9GFINC/0L7RgNGD0YfQtdC90LjQuTogMw0K0J7QsdGJ0LDRjyDRgdGD0LzQvNCwOiA2MDAwLjAwIFJVQg0K0JTQvtC60YPQvNC10L3Rgjog0J/Qu9Cw0YLQtdC20L3QvtC1INC/0L7RgNGD0YfQtdC90LjQtQ0K0J3QvtC80LXRgDogNDINCtCU0LDRgtCwOiAxMy4wNy4yMDE3DQrQodGD0LzQvNCwOiAxMDAwLjAwIFJVQg0K0J3QsNC30L3QsNGH0LXQvdC40LUg0L/Qu9Cw0YLQtdC20LA6INGC0LXRgdGCICDQkdC10Lcg0J3QlNChDQrQodGH0LXRgiDQv9C7YdGC0LXQu9GM0YnQuNC60LA6IDQwNzAyODEwODAwMDA5MzI3ODEyDQrQodGH0LXRgiDQv9C+0LvRg9GH0LDRgtC10LvRjzogNDA3MDI4MTA4MTM2MDAwMDA5ODENCtCd0LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRg9GH0LDRgtC10LvRjzog0J7QntCeINCo0LjQvdC+0LzQvtC90YLQsNC2DQrQmNCd0J0g0L/QvtC70YPRh9Cw0YLQtdC70Y86IDc5NDIwMzI1MDcNCtCa0J/QnyDQv9C+0LvRg9GH0LDRgtC10LvRjzogNzk0MjAzMjUwDQrQkdCY0Jog0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMDQ2NTc3NzU2DQrQmtC+0YAu0YHRh9C10YIg0LHQsNC90LrQsCDQv9C+0LvRg9GH0LDRgtC10LvRjzogMzAxMDE4MTA4MDAwMDAwMDA3NTYNCtCd0LXQstC10YDQvtGP0YLQvdC+INC00LvQuNC90L3QvtC1INC90LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C+0LvRjywg0LrQvtGC0L7RgNC+0LUg0L7QsdGP0LfQsNGC0LXQu9GM0L3QviDQtNC+0LvQttC90L4g0LHRi9GC0Ywg0L/QvtC60LDQt9Cw0L3QviDQutC70LjQtdC90YLRgyDQv9C+0LvQvdC+0YHRgtGM0Y4sINCx0LXQtyDQutCw0LrQuNGFLdCx0Ysg0YLQviDQvdC4INCx0YvQu9C+INC+0LHRgNC10LfQsNC90LjQuTog0J3RgyDQsCDRgtGD0YIg0LHQtdC30YPQvNC90L4g0LTQu9C40L3QvdC+0LUg0L/QvtC70LUsINC60L7RgtC+0YDQvtC1INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INC/0YDQvtC00L7Qu9C20LDQtdGC0YHRjyDQuCDQv9GA0L7QtNC+0LvQttCw0LXRgtGB0Y8g0Lgg0L/RgNC+0LTQvtC70LbQsNC10YLRgdGPINC4INCy0L7RgiDRgtGD0YIg0LrQvtC90LXRhg0K0J3QsNC40LzQtdC90L7QstCw0L3QuNC1INCx0LDQvdC60LAg0L/QvtC70YPRh9Cw0YLQtdC70Y86INCf0JDQniAi0KHQmtCRLdCR0JDQndCaIiDQldCa0JDQotCV0KDQmNCd0JHQo9Cg0JMNCtCd0LDQuNC80LXQvdC+0LLQsNC90LjQtSDQv9C70LDRgtC10LvRjNGJ0LjQutCwOiDQntGA0LPQsNC90LjQt9Cw0YbQuNGPIDU5MTgyMDMgNTkxODIwMw0K0JjQndCdINC/0LvQsNGC0LXQu9GM0YnQuNC60LA6IDc0MzQwMzE0ODQNCtCa0J/QnyDQv9C70LDRgtC10LvRjNGJ0LjQutCwOiA3NDM0MDMxNDgNCtCR0JjQmiDQsdCw0L3QutCwINC/0LvQsNGC0LXQu9GM0YnQuNC60LA6IDA0NjU3Nzc1Ng0K0JrQvtGALtGB0YfQtdGCINCx0LDQvdC60LAg0L/Qu9Cw0YLQtdC70YzRidC40LrQsDogMzAxMDE4MTA4MDAwMDAwMDA3NTYNCtCd0LDQuNC80LXQvdC+0LLQsNC90LjQtSDQsdCw0L3QutCwINC/0LvQsNGC0LXQu9GM0YnQuNC60LA6INCf0JDQniAi0KHQmtCRLdCR0JDQndCaIiDQldCa0JDQotCV0KDQmNCd0JHQo9Cg0JMNCtCe0YfQtdGA0LXQtNC90L7RgdGC0Ywg0L/Qu9Cw0YLQtdC20LA6IDUNCtCS0LjQtCDQv9C70LDRgtC10LbQsDogDQrQn9C+0LrQsNC30LDRgtC10LvRjCDRgdGC0LDRgtGD0YHQsDogDQrQoNC10LPQuNGB0YLRgNCw0YbQuNC+0L3QvdGL0Lkg0L3QvtC80LXRgDogNTNGRUExOTctMUREOC00Mzc0LTgxMzAtNjc5QzJDQTlBRjdDDQo=";

        /// <summary>
        /// Policy JSON with the keys PasswordPolicy reads. TestPasswordPolicy and
        /// TestAskTwoPasswords each parse it into a fresh JObject, so changing a value here changes
        /// both tests.
        /// </summary>
        public const string TEST_POLICY = @"
        {
            ""password_min_length"": 6, 
            ""password_max_recurring_symbols"": 2, 
            ""password_max_adjacent_keys"": 2, 
            ""password_symbol_groups"": [""a-z"", ""A-Z"", ""0-9""], 
            ""password_min_symbol_groups"": 2, 
        }
        ";

        /// <summary>
        /// Sample of a complete open-session envelope, including type, requestId and hostUri fields
        /// that the helper methods below leave out. Its data.signedData is JSON carried as an
        /// escaped string next to its signature, and its passwordPolicy holds more keys than
        /// TEST_POLICY, such as login rules, history depth and random-password settings.
        /// </summary>
        const string json = @"
{
  ""type"": ""soldenix-gardelix-request"",
  ""sessionId"": ""c0963105-83f0-464d-82c6-31f3dbb5c0f8"",
  ""requestId"": ""221e1530-9fa9-4e50-b6ff-61a5e1f52243"",
  ""methodName"": ""open-session"",
  ""data"": {
    ""signedData"": ""{\""token\"": \""950e05a9-30c4-4e12-987a-4a56c6cda029\"", \""config\"": \""ewogICAgImRlbnlSVEVDUDIiOiBmYWxzZSwKICAgICJkaXNhYmxlUHJldmlld0Zvcm0iOiBmYWxzZQp9Cg==\""}"",
    ""signature"": ""MEYCIQDFFb8mMQaFMpUWtqTG9UwlvT2cRkzcXO2zPJ/46gB7tAIhAIuJdWTg3QSPC7P8QEBZxr9vuWcc6Ian2cRCOoAD2q1H\n"",
    ""passwordPolicy"": {
      ""login_alphabet_regex"": ""^[a-zA-Z0-9_]*$"",
      ""random_login_alphabet"": ""ACDEFGHKLMNPRTWXYZacdehkmprswxyz23479"",
      ""password_min_symbol_groups"": 3,
      ""password_max_length"": 64,
      ""password_expiration_seconds"": 600,
      ""login_max_length"": 32,
      ""password_history_check_depth"": 2,
      ""random_password_alphabet"": ""ACDEFGHKLMNPRTWXYZacdehkmprswxyz23479"",
      ""password_min_length"": 9,
      ""login_password_match_allowed"": false,
      ""password_max_adjacent_keys"": 3,
      ""login_min_length"": 6,
      ""password_symbol_groups"": [
        ""a-z"",
        ""A-Z"",
        ""0-9"",
        ""_!@#$%^*&()-+=/.:?;.,""
      ],
      ""random_password_length"": 8,
      ""password_max_recurring_symbols"": 3
    }
  },
  ""hostUri"": ""https://portal.example/login""
}
        ";

        /// <summary>
        /// Sends set-1c-path for one user id and returns the response without logging it;
        /// testSet1CPath writes that response to the host output.
        /// </summary>
        JObject Set1CPath(BrowserSession session, string UserId)
        {
            // Every helper here fills sessionId and hostUri with the fixed literals "sid" and
            // "uri". Only methodName and the data object differ from call to call.
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "set-1c-path"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            data.Add(new JProperty("GARDELIX_USER_ID", UserId));
            req.Add(new JProperty("data", data));
            // The response is available as soon as processMessage returns, so callers can write or
            // inspect it straight away.
            JObject resp = session.processMessage(req);
            return resp;
        }

        /// <summary>
        /// Same envelope as Set1CPath but with load-key; the response is also logged as compact
        /// JSON before being returned.
        /// </summary>
        JObject LoadKey(BrowserSession session, string UserId)
        {
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "load-key"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            data.Add(new JProperty("GARDELIX_USER_ID", UserId));
            req.Add(new JProperty("data", data));
            JObject resp = session.processMessage(req);
            Shared.Log("Result is " + JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// Unlike the other helpers, this request carries no data property at all, only the three
        /// envelope fields.
        /// </summary>
        JObject EnumerateKeys(BrowserSession session)
        {
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "enumerate-keys"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));

            JObject resp = session.processMessage(req);
            Shared.Log("Result is " + JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// DataToSign and FileData may each be null. A null argument leaves out its key entirely
        /// (GARDELIX_CONTENT or GARDELIX_FILES) rather than sending an empty value.
        /// </summary>
        JObject Sign(BrowserSession session, string UserId, byte[] DataToSign, byte[] FileData)
        {
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "sign"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            // When file bytes are given, a single file entry with FILE_INDEX 0 is built. FILE_SIZE
            // holds the raw byte count, not the Base64 length: for 3 bytes, FILE_SIZE is 3 while
            // FILE_DATA holds a 4-character string. FILE_DATA is an array with one Base64 element.
            if (FileData != null)
            {
                JArray fardata = new JArray();
                fardata.Add(Convert.ToBase64String(FileData));
                JObject file = new JObject();
                file.Add(new JProperty("FILE_INDEX", 0));
                // The file name and id are fixed literals whatever bytes are supplied.
                file.Add(new JProperty("FILE_NAME", "filename.xlsx"));
                file.Add(new JProperty("FILE_ID", "fileid"));
                file.Add(new JProperty("FILE_SIZE", FileData.Length));
                file.Add(new JProperty("FILE_DATA", fardata));
                JArray files = new JArray();
                files.Add(file);
                data.Add(new JProperty("GARDELIX_FILES", files));
            }
            // GARDELIX_FILES is added before GARDELIX_USER_ID, which comes before
            // GARDELIX_CONTENT, so the serialized data object lists them in that order.
            data.Add(new JProperty("GARDELIX_USER_ID", UserId));
            if (DataToSign != null)
            {
                data.Add(new JProperty("GARDELIX_CONTENT", Convert.ToBase64String(DataToSign)));
            }
            req.Add(new JProperty("data", data));
            // The whole request is logged, Base64 payloads included, so the log grows with the
            // size of the content and the file.
            Shared.Log("req is " + JsonConvert.SerializeObject(req));
            JObject resp = session.processMessage(req);
            Shared.Log("Result is " + JsonConvert.SerializeObject(resp));
            return resp;
        }

        /// <summary>
        /// Asks for a certificate request for the RT_ECP2 provider using a fixed user id, a fixed
        /// display name and a Base64 CSR description. The caller supplies the session, and unlike
        /// testCreateNewKey this method returns normally instead of exiting.
        /// </summary>
        void testCreateCSR(BrowserSession session)
        {
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "create-csr"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            data.Add(new JProperty("GARDELIX_USER_ID", "163394"));
            data.Add(new JProperty("GARDELIX_USER_NAME", "Петрова Мария Сергеевна"));
            data.Add(new JProperty("cryptoProvider", "RT_ECP2"));
            data.Add(new JProperty("GARDELIX_CSR_DATA", "PD94bWwgdmVyc2lvbj0iMS4wIiBlbmNvZGluZz0iVVRGLTgiPz48cmVzcG9uc2UgaWQ9IjRiNDhjNmRmLTFmNDEtNGQ2Zi04YjM5LTkxZGQwODk4ZmE4ZSIgcmVxdWVzdC1pZD0iOUY0NTc2MDctQTJGRi00OTg5LUIyNTctRUVBOTFBMDVFQTgyIiB0eXBlPSJDcnlwdG8yLkdldENTUkRhdGEiPgogIDxTdWJqZWN0PgogICAgPE9JRCBvcmRlcj0iMSI+CiAgICAgIDxLZXk+Mi41LjQuNjwvS2V5PgogICAgICA8VmFsdWU+UlU8L1ZhbHVlPgogICAgPC9PSUQ+CiAgICA8T0lEIG9yZGVyPSI2Ij4KICAgICAgPEtleT4yLjUuNC4zPC9LZXk+CiAgICAgIDxWYWx1ZT7QnNC40LvQvtCy0LjQtNC+0LLQsCDQkNC90LDRgdGC0LDRgdC40Y8g0JLQu9Cw0LTQuNC80LjRgNC+0LLQvdCwPC9WYWx1ZT4KICAgIDwvT0lEPgogICAgPE9JRCBvcmRlcj0iOCI+CiAgICAgIDxLZXk+Mi41LjQuMTI8L0tleT4KICAgICAgPFZhbHVlPtCT0LXQvdC10YDQsNC70YzQvdGL0Lkg0LTQuNGA0LXQutGC0L7RgDwvVmFsdWU+CiAgICA8L09JRD4KICA8L1N1YmplY3Q+CiAgPEV4dGVuc2lvbnM+CiAgICA8QmFzaWNLZXlVc2FnZSBjcml0aWNhbD0iZmFsc2UiPgogICAgICA8RmxhZz5kaWdpdGFsU2lnbmF0dXJlPC9GbGFnPgogICAgICA8RmxhZz5ub25SZXB1ZGlhdGlvbjwvRmxhZz4KICAgICAgPEZsYWc+a2V5RW5jaXBoZXJtZW50PC9GbGFnPgogICAgICA8RmxhZz5kYXRhRW5jaXBoZXJtZW50PC9GbGFnPgogICAgPC9CYXNpY0tleVVzYWdlPgogICAgPEV4dGVuZGVkS2V5VXNhZ2UgY3JpdGljYWw9InRydWUiPgogICAgICA8T0lEPgogICAgICAgIDxLZXk+MS4zLjYuMS41LjUuNy4zLjQ8L0tleT4KICAgICAgICA8VmFsdWUvPgogICAgICA8L09JRD4KICAgICAgPE9JRD4KICAgICAgICA8S2V5PjEuMy42LjEuNS41LjcuMy4yPC9LZXk+CiAgICAgICAgPFZhbHVlLz4KICAgICAgPC9PSUQ+CiAgICAgIDxPSUQ+CiAgICAgICAgPEtleT4xLjIuNjQzLjIuMi4zNC4zNC4xLjY2LjY2NzE8L0tleT4KICAgICAgICA8VmFsdWUvPgogICAgICA8L09JRD4KICAgIDwvRXh0ZW5kZWRLZXlVc2FnZT4KICAgIDxDZXJ0aWZpY2F0ZVBvbGljaWVzIGNyaXRpY2FsPSJmYWxzZSI+CiAgICAgIDxPSUQ+CiAgICAgICAgPEtleT4xLjIuNjQzLjEwMC4xMTMuMTwvS2V5PgogICAgICAgIDxWYWx1ZS8+CiAgICAgIDwvT0lEPgogICAgICA8T0lEPgogICAgICAgIDxLZXk+MS4yLjY0My4xMDAuMTEzLjI8L0tleT4KICAgICAgICA8VmFsdWUvPgogICAgICA8L09JRD4KICAgIDwvQ2VydGlmaWNhdGVQb2xpY2llcz4KICAgIDxCYXNpY0NvbnN0cmFpbnRzIGNyaXRpY2FsPSJmYWxzZSIgY2E9ImZhbHNlIi8+CiAgPC9FeHRlbnNpb25zPgogIDxLZXlBbGdvcml0aG0+CiAgICA8T0lEPgogICAgICA8S2V5PjEuMi42NDMuNy4xLjIuMS4yLjE8L0tleT4KICAgICAgPFZhbHVlLz4KICAgIDwvT0lEPgogIDwvS2V5QWxnb3JpdGhtPgogIDxTaWduQWxnb3JpdGhtPgogICAgPE9JRD4KICAgICAgPEtleT4xLjIuNjQzLjcuMS4xLjMuMzwvS2V5PgogICAgICA8VmFsdWUvPgogICAgPC9PSUQ+CiAgPC9TaWduQWxnb3JpdGhtPgogIDxTdWJqZWN0U2lnblRvb2w+CiAgICA8U2lnblRvb2w+0KHQmtCX0JggItCg0YPRgtC+0LrQtdC9INCt0KbQnyAyLjAiPC9TaWduVG9vbD4KICAgIDxTaWduVG9vbENlcnQ+0KHQtdGA0YLQuNGE0LjQutCw0YIg0KTQodCRINCg0L7RgdGB0LjQuCDQodCkLzEyNC0yNzcxINC+0YIgMjUuMTIuMjAxNSDQsy48L1NpZ25Ub29sQ2VydD4KICA8L1N1YmplY3RTaWduVG9vbD4KPC9yZXNwb25zZT4K"));
            req.Add(new JProperty("data", data));

            JObject resp = session.processMessage(req);
            // Formatting.None keeps the whole response on a single log line.
            Shared.Log(resp.ToString(Formatting.None));
        }

        /// <summary>
        /// Each standalone test opens its own BrowserSession labelled "koko", so no state carries
        /// over from earlier calls.
        /// </summary>
        void testSet1CPath()
        {
            BrowserSession session = new BrowserSession("koko");
            // Write is called with the response before ReadLine, so the output is visible while
            // the process waits for Enter and then exits.
            NativeMessagingHost.Write(Set1CPath(session, "452087"));
            Console.ReadLine();
            Environment.Exit(0);
        }

        /// <summary>
        /// Runs load-key and then sign on the same session. The load-key response is written before
        /// the sign request is even built.
        /// </summary>
        void testLoadKeyAndSign()
        {
            BrowserSession session = new BrowserSession("koko");
            NativeMessagingHost.Write(LoadKey(session, "110549"));
            // Both DataToSign and FileData are non-null here, so the request carries
            // GARDELIX_CONTENT and a one-entry GARDELIX_FILES list. The inline Base64 string is
            // decoded to bytes first, and Sign encodes it again.
            NativeMessagingHost.Write(Sign(session, "452087", Convert.FromBase64String(strDataToSign), Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAABAAAAAQCAYAAAAf8/9hAAAACXBIWXMAAC4jAAAuIwF4pT92AAABpklEQVR4nJVSTShEURT+7ntvEM2I2Ewp5W81zTRq/C0k8ruQIisLG9kpJsXmNbY0syGs2MokWwsL1tMYPwtJCSUkDYOMefOOM4MyZp7h1nn33nO+7ztf512FiJBtCW+wBGTqg6B2vjVyqhQ6xshtW1QMSR6PhPxeJyRhA0x1TK7gbAuX5CRAQiyxZRQQkiSg7lnwshkkVQ1wauXDyf4IM5f5GIYWWzcUIF2nJAj2H5X4bqI1oM/QpPPB2IHHn4OCyjYIuRUCLhDyWHYYJFcx/wgn8fkvbIqAmNt3MKAF5upuvtVyquijwKHpFijyAHR9iJacsRQBMeiXYS+3IqZdkFrv45Qv6cJcs8HnHo5TjmcQBchtD31vmhSgtf44b5cpc1D734T3YI3le7jrNBSpAW6HDxM60gSMlyjjzzZ3PkMkuvU53P8IUAdPfhwaXZHqesyEMH5I3sMu7rzKD+icppx3RjiD37ijwFxcjafwAqnN2m8eMzsoKGxC5H45GzmjgJgNWaFFj5n8mo2cJiBGgyZU8qin6m7+Qk53kHsrkbvz+q/kxHoHvo2RyJ99iEcAAAAASUVORK5CYII=")));
            Console.ReadLine();
            Environment.Exit(0);
        }

        void testRequest()
        {

        }

        /// <summary>
        /// Uses the same create-csr method as testCreateCSR but targets the MessagePro4 provider
        /// with a different user id, name and CSR description. It logs the result and terminates
        /// the process.
        /// </summary>
        void testCreateNewKey(BrowserSession session)
        {
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "create-csr"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            data.Add(new JProperty("GARDELIX_USER_ID", "123999"));
            data.Add(new JProperty("GARDELIX_USER_NAME", "Тестовая организация / Смирнова Елена Павловна"));
            data.Add(new JProperty("cryptoProvider", "MessagePro4"));
            data.Add(new JProperty("GARDELIX_CSR_DATA", "PD94bWwgdmVyc2lvbj0iMS4wIiBlbmNvZGluZz0iVVRGLTgiPz48cmVzcG9uc2UgaWQ9ImI4YmQ2MmZhLWEzMGItNDI1NS1iNGQ0LTBiYTlmZDdmM2ExYiIgcmVxdWVzdC1pZD0iNEJBNTcxNUEtQ0VGOS00RDFDLTgzMDYtNDM3QzNFMzc2OURGIiB0eXBlPSJDcnlwdG8yLkdldENTUkRhdGEiPgogIDxTdWJqZWN0PgogICAgPE9JRCBvcmRlcj0iMSI+CiAgICAgIDxLZXk+Mi41LjQuMTI8L0tleT4KICAgICAgPFZhbHVlPjEyMzk5OTwvVmFsdWU+CiAgICA8L09JRD4KICAgIDxPSUQgb3JkZXI9IjIiPgogICAgICA8S2V5PjIuNS40LjM8L0tleT4KICAgICAgPFZhbHVlPtCQ0LLRgtC+0YDQtdC80L7QvdGCINCX0JDQniDQnNCQ0J4gLyDQmtC40YHQtdC70LXQstCwINCQ0LvQuNGB0LAg0J3QuNC60L7Qu9Cw0LXQstC90LA8L1ZhbHVlPgogICAgPC9PSUQ+CiAgPC9TdWJqZWN0PgogIDxFeHRlbnNpb25zPgogICAgPEJhc2ljS2V5VXNhZ2UgY3JpdGljYWw9InRydWUiPgogICAgICA8RmxhZz5kaWdpdGFsU2lnbmF0dXJlPC9GbGFnPgogICAgICA8RmxhZz5rZXlFbmNpcGhlcm1lbnQ8L0ZsYWc+CiAgICAgIDxGbGFnPm5vblJlcHVkaWF0aW9uPC9GbGFnPgogICAgICA8RmxhZz5kYXRhRW5jaXBoZXJtZW50PC9GbGFnPgogICAgPC9CYXNpY0tleVVzYWdlPgogICAgPEV4dGVuZGVkS2V5VXNhZ2UgY3JpdGljYWw9InRydWUiPgogICAgICA8T0lEPgogICAgICAgIDxLZXk+MS4zLjYuMS41LjUuNy4zLjQ8L0tleT4KICAgICAgICA8VmFsdWUvPgogICAgICA8L09JRD4KICAgIDwvRXh0ZW5kZWRLZXlVc2FnZT4KICAgIDxDZXJ0aWZpY2F0ZVBvbGljaWVzIGNyaXRpY2FsPSJ0cnVlIj4KICAgICAgPE9JRD4KICAgICAgICA8S2V5PjEuMi42NDMuMTAwLjExMy4xPC9LZXk+CiAgICAgICAgPFZhbHVlLz4KICAgICAgPC9PSUQ+CiAgICA8L0NlcnRpZmljYXRlUG9saWNpZXM+CiAgICA8QmFzaWNDb25zdHJhaW50cyBjcml0aWNhbD0idHJ1ZSIgY2E9ImZhbHNlIi8+CiAgICA8Q2VydGlmaWNhdGVUZW1wbGF0ZSBvaWQ9IiIvPgogIDwvRXh0ZW5zaW9ucz4KICA8S2V5QWxnb3JpdGhtPgogICAgPE9JRD4KICAgICAgPEtleT4xLjIuNjQzLjcuMS4yLjEuMi4xPC9LZXk+CiAgICAgIDxWYWx1ZS8+CiAgICA8L09JRD4KICA8L0tleUFsZ29yaXRobT4KICA8U2lnbkFsZ29yaXRobT4KICAgIDxPSUQ+CiAgICAgIDxLZXk+MS4yLjY0My43LjEuMS4zLjI8L0tleT4KICAgICAgPFZhbHVlLz4KICAgIDwvT0lEPgogIDwvU2lnbkFsZ29yaXRobT4KICA8U3ViamVjdFNpZ25Ub29sPgogICAgPFNpZ25Ub29sPtCh0JrQl9CYICLQmtGA0LjQv9GC0L4t0JrQntCcIDMuMyI8L1NpZ25Ub29sPgogICAgPFNpZ25Ub29sQ2VydD4g0JfQsNC60LvRjtGH0LXQvdC40LUg4oSWIDE0OS8zLzIvMi0xMjY5INC+0YIgMjEuMDcuMjAxNDwvU2lnblRvb2xDZXJ0PgogIDwvU3ViamVjdFNpZ25Ub29sPgo8L3Jlc3BvbnNlPgo="));
            req.Add(new JProperty("data", data));

            JObject resp = session.processMessage(req);
            Shared.Log("Result is " + JsonConvert.SerializeObject(resp));
            Environment.Exit(0);
        }

        /// <summary>
        /// Sends import-legacy-key with no data object and writes the response before waiting for
        /// Enter and exiting.
        /// </summary>
        void testImportLegacyKey()
        {
            BrowserSession session = new BrowserSession("koko");
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "import-legacy-key"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject resp = session.processMessage(req);
            NativeMessagingHost.Write(resp);
            Console.ReadLine();
            Environment.Exit(0);
        }

        /// <summary>
        /// Reads a PEM certificate request from disk and converts it to DER with the "CERTIFICATE
        /// REQUEST" label. It then logs the hex SHA-1 of the DER bytes, which differs from a hash
        /// of the PEM text.
        /// </summary>
        void TestCertificateRequest()
        {
            try
            {
                string pem = File.ReadAllText("c:\\testuser\\tmp\\req-266295-3737.pem");
                byte[] der = Utils.pem2der(pem, "CERTIFICATE REQUEST");
                SHA1Managed SHhash = new SHA1Managed();
                byte[] hash = SHhash.ComputeHash(der);
                Shared.Log("SHA: " + Utils.ByteArrayToString(hash));
            }
            catch (Exception ex)
            {
                Shared.Log(ex);
            }
        }

        /// <summary>
        /// Builds two KeyMetadata samples from compact JSON with the keys u, kid, s, rid, r and c.
        /// The first has kid and c filled and s = 0; the second has rid and r filled and s = 1.
        /// Both are stored in a TokenMetadata keyed by user id and assigned to a PhysicalToken.
        /// </summary>
        public void WriteMetadata()
        {
            string stringWithRequest = "{\"u\":\"Тест Ф Л\",\"kid\":\"47DC1EDD1FBB4ABC7006BDA2A0ACF90652EBF099\",\"s\":0,\"rid\":null,\"r\":null,\"c\":\"MIIE4jCCBEygAwIBAgIJAQECAR8BCQGRMAwGCCqFAwcBAQMDBQAwgccxCzAJBgNVBAYTAlJVMRYwFAYDVQQHDA1ZZWthdGVyaW5idXJnMRYwFAYDVQQIDA1TdmVyZGxvdnNrYXlhMSEwHwYJKoZIhvcNAQkBFhJhZG1pbkBpbmZvc3lzY28ucnUxFjAUBgNVBAoMDUluZm9zeXNjbyBMTEMxCzAJBgNVBAsMAklUMQ4wDAYDVQQMDAVBZG1pbjEfMB0GA1UEAwwWSXZhbm92IEl2YW4gSXZhbm92aXRjaDEPMA0GA1UEBAwGSXZhbm92MB4XDTIwMDQyOTA5NTIwMVoXDTIxMDQyOTA5NTIwMVowZDELMAkGA1UEBhMCUlUxHzAdBgNVBAoMFtCe0YDQs9Cw0L3QuNC30LDRhtC40Y8xGzAZBgNVBAwMEtC00L7Qu9C20L3QvtGB0YLRjDEXMBUGA1UEAwwO0KLQtdGB0YIg0KQg0JswZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAz3rLhyq+TruIihQ+bYYa6kOfMXtnVspge2h0G6yiKRbp6UH3CxmYHMxMli50UGBtWPcoIkkl5wwuHVF9Qp47uaOCAnIwggJuMAwGA1UdEwEB/wQCMAAwHQYDVR0OBBYEFK3kixOUHDPZlTma79A/OhXqfi1MMIH7BgNVHSMEgfMwgfCAFL6Ud2fC8QfMAdl07+ImEDx7ErKzoYHNpIHKMIHHMQswCQYDVQQGEwJSVTEWMBQGA1UEBwwNWWVrYXRlcmluYnVyZzEWMBQGA1UECAwNU3ZlcmRsb3Zza2F5YTEhMB8GCSqGSIb3DQEJARYSYWRtaW5AaW5mb3N5c2NvLnJ1MRYwFAYDVQQKDA1JbmZvc3lzY28gTExDMQswCQYDVQQLDAJJVDEOMAwGA1UEDAwFQWRtaW4xHzAdBgNVBAMMFkl2YW5vdiBJdmFuIEl2YW5vdml0Y2gxDzANBgNVBAQMBkl2YW5vdoIIAQEBAQEJAQEwCwYDVR0PBAQDAgP4MB0GA1UdJQQWMBQGCCsGAQUFBwMCBggrBgEFBQcDBDAvBgUqhQNkbwQmDCTQodCa0JfQmCAi0KDRg9GC0L7QutC10L0g0K3QptCfIDIuMCIwHQYDVR0gBBYwFDAIBgYqhQNkcQEwCAYGKoUDZHEBMIHEBgUqhQNkcASBujCBtwwi0KHQmtCX0JggItCa0YDQuNC/0YLQvi3QmtCe0JwgMy4zIgwe0J/QkNCaINCj0KYgIk5vdGFyeS1QUk8iIHYuMi43DDfQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzMvMi8yLTEyNjkg0L7RgiAyMS4wNy4yMDE0DDjQl9Cw0LrQu9GO0YfQtdC90LjQtSDihJYgMTQ5LzcvMS8xLzEtOTIxINC+0YIgMTAuMTEuMjAxNDAMBggqhQMHAQEDAwUAA4GBADjg9v6ejYr9bApvPWWH/WmUkA7+Dt1pPRvdFCm3aDgPip0Dk+p0XD+MEYZiXPTFcKWIojD4JvJj3hrWXEYBs6Rz1yyKlledPg/e0oQl7H69ZnvpbbYkyn9dQl+e47A19Dir6yFU8beiCslHiJX6ozC1k62EHb/eGDqrL6SK13MC\"}";
            string stringWithSignature = "{\"u\":\"Иванов Иван Иванович\",\"kid\":null,\"s\":1,\"rid\":\"C779FFC0BE0E4693D554AD81B0FDD97BBC8E1AC5\",\"r\":\"MIIDUzCCAv4CAQAwggHiMQswCQYDVQQGDAJSVTEVMBMGA1UECAwM0KDQtdCz0LjQvtC9MSgwJgYDVQQHDB/QndCw0YHQtdC70LXQvdC90YvQuSDQv9GD0L3QutGCMR8wHQYDVQQKDBbQntGA0LPQsNC90LjQt9Cw0YbQuNGPMSMwIQYDVQQLDBrQn9C+0LTRgNCw0LfQtNC10LvQtdC90LjQtTEmMCQGA1UEAwwd0JrQn9GA0L4yINCa0J/RgNC+MiDQmtCf0YDQvjIxIzAhBgkqhkiG9w0BCQEMFHNpbnRzb3ZAaW5mb3N5c2NvLnJ1MRswGQYDVQQMDBLQlNC+0LvQttC90L7RgdGC0YwxGDAWBgUqhQNkAQwNMTIzNDU2Nzg5MDEyMzEaMBgGBSqFA2QFDA8xMjM0NTY3ODkwMTIzNDUxFjAUBgUqhQNkAwwLMTIzNDU2Nzg5MDExGjAYBggqhQMDgQMBAQwMMTIzNDU2Nzg5MDEyMRIwEAYDVQQEDAnQmtCf0YDQvjIxHDAaBgNVBCoME9Ca0J/RgNC+MiDQmtCf0YDQvjIxEzARBgNVBAkMCtCj0LvQuNGG0LAxMTAvBgkqhkiG9w0BCQIMItCd0L7QvNC10YAg0LTQvtCz0L7QstC+0YDQsCDQlNCR0J4wZjAfBggqhQMHAQEBATATBgcqhQMCAiMBBggqhQMHAQECAgNDAARAdrCqYgWbiAJNndUdtgtYInva7C0v0jIETWI/8j/2pEAuDwdHzoXOQDnEdAavDrgPAEN552o6ktdaTF1fGNaCJKCBqjCBpwYJKoZIhvcNAQkOMYGZMIGWMAsGA1UdDwQEAwIE8DAdBgNVHSUEFjAUBggrBgEFBQcDAgYIKwYBBQUHAwQwFgYDVR0gAQH/BAwwCjAIBgYqhQNkcQEwHwYJKwYBBAGCNxUHBBIwEAYIKoUDAgIuAAgCAQECAQAwLwYFKoUDZG8EJgwk0KHQmtCX0JggItCg0YPRgtC+0LrQtdC9INCt0KbQnyAyLjAiMAwGCCqFAwcBAQMCBQADQQCrSLPGAgSbPQHURR6M3vLXYxlARYMy4b3TweOAKGMo7TGbQMm2xo/uYW9bKpaN2/3KztottbYs90suhqUN3k1J\",\"c\":null}";

            GARDELIX.CryptoProviders.RutokenECP2 processor = new GARDELIX.CryptoProviders.RutokenECP2();
            // Init runs before the provider is handed to PhysicalToken, so the token is built on
            // an initialized provider.
            processor.Init();

            KeyMetadata METADATA1 = JsonConvert.DeserializeObject<KeyMetadata>(stringWithRequest);
            KeyMetadata METADATA2 = JsonConvert.DeserializeObject<KeyMetadata>(stringWithSignature);
            // TokenMetadata is filled with collection-initializer syntax, one user-id-to-metadata
            // pair per entry. Using the same user id twice would go through Add twice for that
            // key.
            TokenMetadata TM = new TokenMetadata
            {
                { "167562", METADATA1 },
                { "000010", METADATA2 },
            };

            PhysicalToken pt = new PhysicalToken(processor, "3A8F7749");
            // The metadata travels as UTF-8 bytes of its JSON form; assigning them to Metadata is
            // the step that hands them to the token object.
            pt.Metadata = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(TM));

            Environment.Exit(0);
        }

        /// <summary>
        /// The dialog must be created and shown on the UI thread. The cast to MethodInvoker turns
        /// the lambda into a delegate type that InvokeOnUIThread can accept.
        /// </summary>
        public void PasswordTest()
        {
            NativeMessagingHost.InvokeOnUIThread((MethodInvoker)(() =>
            {
                bool passwordStorageAllowed = false;
                bool passwordBufferingAllowed = false;
                DateTime deadline = DateTime.Now;
                GARDELIX.Forms.PasswordForm pm = new Forms.PasswordForm(null, null, passwordStorageAllowed, passwordBufferingAllowed,
                    deadline.AddSeconds(20), null);
                DialogResult dr = pm.ShowDialog();

                // The process exits once ShowDialog returns, whatever DialogResult the user chose.
                Environment.Exit(0);
            }));
        }

        /// <summary>
        /// Builds a DataToSign with the encoded text, a 30-second deadline and three attachments,
        /// then shows it in PreviewForm. The files are read before the UI call, so a missing file
        /// throws on the calling thread and no dialog opens.
        /// </summary>
        public void PreviewTest()
        {
            DataToSign DTS = new DataToSign(strDataToSign, "koko");
            DTS.Deadline = DateTime.Now.AddSeconds(30);
            byte[] imagedata = File.ReadAllBytes("z:\\sftp\\illustration.jpg");
            // Each attachment is fully loaded into memory and wrapped in its own MemoryStream. The
            // name given to AppendFile is what gets recorded, independent of the path it was read
            // from.
            DTS.AppendFile("illustration.png", new MemoryStream(imagedata), null);
            byte[] pdfdata = File.ReadAllBytes("z:\\sftp\\aa.pdf");
            DTS.AppendFile("aa.pdf", new MemoryStream(pdfdata), null);
            byte[] worddata = File.ReadAllBytes("z:\\sftp\\bb.docx");
            DTS.AppendFile("bb.docx", new MemoryStream(worddata), null);

            NativeMessagingHost.InvokeOnUIThread((MethodInvoker)(() =>
            {
                GARDELIX.Forms.PreviewForm pf = new GARDELIX.Forms.PreviewForm(DTS);
                pf.ShowDialog();

                Environment.Exit(0);
            }));
        }

        /// <summary>
        /// Logs whatever folder the picker returns when started at the given path, with the other
        /// two arguments left null.
        /// </summary>
        public void BrowseForFolder()
        {
            Shared.Log("result is " + GARDELIX.Forms.UI.BrowseForFolder("c:\\opt", null, null));
        }

        /// <summary>
        /// Offers the two provider names listed with a 20-second deadline. It logs both the
        /// returned value and the provider type passed back through the out parameter.
        /// </summary>
        public void SelectCryptoProvider()
        {
            List<string> cryptoproviders = new List<string> { "RT_ECP2", "MessagePro4" };
            Shared.Log("result is " + GARDELIX.Forms.UI.SelectCryptoProvider(cryptoproviders, DateTime.Now.AddSeconds(20), out CryptoProviderType type));
            Shared.Log("selected type=" + type.ToString());

        }

        /// <summary>
        /// Logs the selection result along with the out token id and PhysicalToken; the token is
        /// logged through string concatenation, so it shows its ToString text or nothing when null.
        /// </summary>
        public void SelectDevice(CryptoProviderType type)
        {
            Shared.Log("result is " + GARDELIX.Forms.UI.SelectDevice(type, DateTime.Now.AddSeconds(30), out string tokenid, out PhysicalToken token));
            Shared.Log("disk is " + token);
            Shared.Log("token is " + tokenid);
        }

        /// <summary>
        /// Replaces the certificate of one container, looked up by a fixed id, with the DER form of
        /// a PEM file and saves it through Persist. If no container has that id, Find returns null
        /// and setting Certificate throws NullReferenceException before anything is saved.
        /// </summary>
        public void UpdateContainer()
        {
            List<GARDELIX.CryptoProviders.CryptoContainer> containers = GARDELIX.CryptoProviders.CryptoContainer.EnumerateAll();
            GARDELIX.CryptoProviders.CryptoContainer c = containers.Find((x) => x.Id == "dfbef068-82de-442b-a58a-337a4179e741");
            string pem = File.ReadAllText("c:\\Users\\soldenix\\AppData\\Local\\GARDELIX Plugin\\gardelix\\containers\\dfbef068-82de-442b-a58a-337a4179e741\\cert.pem");
            byte[] der = Utils.pem2der(pem, "CERTIFICATE");
            c.Certificate = der;
            c.Persist();
            Environment.Exit(0);
        }

        /// <summary>
        /// Calls EnumerateKeys on the session directly instead of sending an enumerate-keys request
        /// through processMessage.
        /// </summary>
        public void InsertMedia(string UserId)
        {
            BrowserSession session = new BrowserSession("koko");
            session.EnumerateKeys();
        }

        /// <summary>
        /// Stops the host's current token manager, if there is one, and starts a new manager that
        /// reports to this instance. It then waits 5 seconds for plugged tokens to be detected and
        /// logs the serials from the manager that NativeMessagingHost returns at that point.
        /// </summary>
        public void GetJacartaSerial()
        {
            if (NativeMessagingHost.getTokenManager() != null)
            {
                NativeMessagingHost.getTokenManager().Stop();
            }
            TokenManager tm = new TokenManager(this);
            Shared.Log("sleep 5s");
            Thread.Sleep(5000);
            Shared.Log("tokens are:");
            foreach (PhysicalToken t in NativeMessagingHost.getTokenManager().PluggedTokens)
            {
                Shared.Log(t.Serial);
            }
            // The new manager is stopped before exit so its work ends together with the test.
            tm.Stop();
            Environment.Exit(0);
        }

        /// <summary>
        /// Builds an update message with version, url and hash and reads the three values back with
        /// TryGetValue. It then starts the download and polls every 100 ms until downloadFinished
        /// is true. The local message hides the field of the same name.
        /// </summary>
        public void DownloadUpdate()
        {
            var message = new JObject
            {
                new JProperty("url", "https://updates.example/download"),
                new JProperty("update_to", "23072001"),
                new JProperty("hash", "AF9D462D6E872446285B5AD3D776FAA56F17003BD723EFA099393CF4DBD46D12")
            };

            message.TryGetValue("update_to", out JToken sVersion);
            message.TryGetValue("url", out JToken sUrl);
            message.TryGetValue("hash", out JToken sHash);
            Shared.Log("begin download");
            // Only a token whose Type is JTokenType.Null skips the download; all three keys are
            // set above, so the branch is taken.
            if (sVersion.Type != JTokenType.Null && sUrl.Type != JTokenType.Null &&
                sHash.Type != JTokenType.Null)
            {
                UpdateManager updateManager =
                    new UpdateManager(sVersion.Value<string>(), sUrl.Value<string>(), sHash.Value<string>());
                updateManager.DownloadUpdate();
                // There is no timeout: the method returns only once the UpdateManager sets
                // downloadFinished, logging on every 100 ms poll.
                while (!updateManager.downloadFinished)
                {
                    Shared.Log("sleeping...");
                    Thread.Sleep(100);
                }
            }
            // This line is logged whether or not the download branch ran.
            Shared.Log("download done");
        }

        /// <summary>
        /// Runs enumerate-keys, then preload-key for one user id, then ask-password, all on the
        /// same session. The order matters: ask-password needs the CONTEXT_ID taken from the
        /// preload-key response.
        /// </summary>
        public void TestAskPassword()
        {
            BrowserSession session = new BrowserSession("koko");
            EnumerateKeys(session);
            JObject req = new JObject();
            req.Add(new JProperty("methodName", "preload-key"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            JObject data = new JObject();
            data.Add(new JProperty("GARDELIX_USER_ID", "110549"));
            req.Add(new JProperty("data", data));
            JObject resp = session.processMessage(req);

            NativeMessagingHost.Write(resp);
            Shared.Log(resp.ToString(Formatting.None));
            // If the response has no data object, the first indexer gives null and the second
            // indexer throws before ask-password is sent.
            JToken contextId = resp["data"]["CONTEXT_ID"];
            Shared.Log(contextId.ToString());

            req = new JObject();
            req.Add(new JProperty("methodName", "ask-password"));
            req.Add(new JProperty("sessionId", "sid"));
            req.Add(new JProperty("hostUri", "uri"));
            data = new JObject();
            // The CONTEXT_ID token is passed through unchanged, so it keeps whatever JSON type the
            // preload-key response used.
            data.Add(new JProperty("CONTEXT_ID", contextId));
            req.Add(new JProperty("data", data));
            resp = session.processMessage(req);
            NativeMessagingHost.Write(resp);
            Shared.Log(resp.ToString(Formatting.None));

            Console.ReadLine();
            Environment.Exit(0);
        }

        /// <summary>
        /// Loads an 18-character password of digits, upper and lower case letters and a plus sign
        /// into a MaskedBuffer one ASCII byte at a time. It then checks the buffer against
        /// TEST_POLICY and logs the PolicyCheckResult.
        /// </summary>
        void TestPasswordPolicy()
        {
            string passwordStr = "1Q23+44056az780999";
            MaskedBuffer mb = new MaskedBuffer();
            byte[] ab = Encoding.ASCII.GetBytes(passwordStr);
            for (int i = 0; i < ab.Length; i++)
            {
                mb.Append(ab[i]);
            }
            JObject policy = JsonConvert.DeserializeObject<JObject>(TEST_POLICY);

            // CopyText returns the buffer's text, so the password itself appears in the log.
            Shared.Log("password: " + mb.CopyText());
            Shared.Log("policy:\n" + JsonConvert.SerializeObject(policy));
            GARDELIX.Data.PasswordPolicy pp = new GARDELIX.Data.PasswordPolicy(policy);

            PolicyCheckResult ppc = pp.CheckPassword(mb);
            // string.Format renders the result through its ToString.
            Shared.Log(string.Format("policy check result: {0}", ppc));
        }

        /// <summary>
        /// Opens the password prompt with a 50-second deadline and the TEST_POLICY rules. The
        /// entered password is returned through the out MaskedBuffer and not read further here.
        /// </summary>
        public void TestAskTwoPasswords()
        {
            JObject policy = JsonConvert.DeserializeObject<JObject>(TEST_POLICY);
            GARDELIX.Data.PasswordPolicy pp = new GARDELIX.Data.PasswordPolicy(policy);
            GARDELIX.Forms.UI.GetPassword("GET_PASSWORD_TEST", "Enter password", DateTime.Now.AddSeconds(50),
                out MaskedBuffer mb, true, true, pp);
        }

        /// <summary>
        /// Returns the named property as a JObject from other, or from the message field when other
        /// is null. For example, getObject("x", false) returns null when "x" is absent, while
        /// getObject("x") throws GARDELIXException with ERR_NO_PARAMETER and "x".
        /// </summary>
        protected JObject getObject(string paramName, bool throwIfAbsent = true, JObject other = null)
        {
            JObject res = null;

            // A null selectedJSON is treated like a missing key, so it gives null or an exception
            // depending on throwIfAbsent.
            JObject selectedJSON = other == null ? message : other;

            if (selectedJSON != null && selectedJSON.ContainsKey(paramName))
            {
                res = selectedJSON[paramName].Value<JObject>();
            }
            else
            {
                if (throwIfAbsent)
                {
                    throw new GARDELIXException("ERR_NO_PARAMETER", paramName);
                }
            }

            return res;
        }

        public static void loadPrivateKey()
        {
        }

        public void DoTests()
        {
        }

        /// <summary>
        /// Waits 5 seconds so tokens already plugged in can be picked up. It then logs each plugged
        /// token's serial and provider type, followed by every user id on it with its metadata as
        /// JSON.
        /// </summary>
        public void TestMetadata()
        {
            Thread.Sleep(5000);
            foreach (PhysicalToken pToken in NativeMessagingHost.getTokenManager().PluggedTokens)
            {
                Shared.Log($"token serial {pToken.Serial} type {pToken.CryptoProvider.Info.Type}");
                foreach (string uid in pToken.Keys)
                {
                    Shared.Log("userid: " + uid);
                    Shared.Log("data: " + JsonConvert.SerializeObject(pToken.GetKeyMetadata(uid)));
                }
            }
        }

        /// <summary>
        /// Called by the TokenManager when a token appears. It logs the token's class and serial,
        /// then each user id and its metadata as JSON.
        /// </summary>
        public void TokenInserted(PhysicalToken token)
        {
            Shared.Log($"inserted new token type {token.Class} serial {token.Serial}, keys:");
            foreach (string uid in token.Keys)
            {
                Shared.Log("userid: " + uid);
                Shared.Log("data: " + JsonConvert.SerializeObject(token.GetKeyMetadata(uid)));
            }
        }

        /// <summary>
        /// Called when a token is removed. It logs only the serial, the class and how many keys the
        /// token held, without the metadata itself.
        /// </summary>
        public void TokenRemoved(PhysicalToken token)
        {
            Shared.Log($"removed token with serial {token.Serial}, type {token.Class}, keys to remove: {token.Keys.Count}");
        }
    }
}
