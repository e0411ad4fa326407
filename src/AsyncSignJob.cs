/*
 * Signs queued batches of documents on one worker thread, talking to a server through form-encoded
 * POST requests. AddDocumentsBatch enqueues a batch from any thread, and Run dequeues batches in
 * FIFO order after Start has been called. For each document, Sign fetches its text and parses it
 * as JSON (base64 content plus a list of attached files, each downloaded separately) or else signs
 * the raw text. It then shows a preview, signs with the batch key and posts the signature or
 * signatures back. A refusal or any failure posts a cancel request and abandons the rest of that
 * batch.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Threading;
using GARDELIX.Data;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GARDELIX
{
    public class AsyncSignJob
    {
        /// <summary>
        /// Shared between callers of AddDocumentsBatch and the worker thread; the concurrent queue
        /// lets them enqueue and dequeue without a lock.
        /// </summary>
        readonly ConcurrentQueue<DocumentsBatch> queue;

        readonly Thread thread;

        /// <summary>
        /// Volatile so the worker loop sees a Stop made on another thread.
        /// </summary>
        volatile bool isRunning;

        public AsyncSignJob()
        {
            // Changes the protocols for every ServicePointManager connection in the whole process,
            // not only for this job's requests.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 |
                                                   SecurityProtocolType.Tls12;
            queue = new ConcurrentQueue<DocumentsBatch>();
            // Only created here; Start must be called exactly once, because starting the same
            // Thread twice throws ThreadStateException.
            thread = new Thread(Run);
        }

        public void Start()
        {
            // set before the thread runs, so a Stop that comes first is not undone
            isRunning = true;
            thread.Start();
        }

        public void Run()
        {
            Thread.CurrentThread.Name = "AsyncSignJob";
            // The flag is checked only between batches, so after Stop the current batch still runs
            // to its end, or the current one-second sleep still finishes.
            while (isRunning)
            {
                DocumentsBatch batch;
                if (queue.TryDequeue(out batch))
                {
                    Sign(batch);
                }
                else
                {
                    // With an empty queue, a new batch waits up to one second before it is picked
                    // up.
                    Thread.Sleep(1000);
                }
            }
        }

        public void Stop()
        {
            isRunning = false;
        }

        /// <summary>
        /// Подписать пачку документов
        /// </summary>
        /// <param name="batch">Информация о пачке документов</param>
        void Sign(DocumentsBatch batch)
        {
            // Documents are addressed by a zero-based index that goes into every request. With a
            // count of zero the loop does nothing and the batch ends at once.
            for (var i = 0; i < batch.DocumentsCount; i++)
            {
                try
                {
                    Shared.Log($"Загружаю документ {i} в пачке {batch.Id}");
                    var strDocument = GetDocument(batch, i);
                    Shared.Log("Документ загружен");

                    DataToSign signedData;
                    JObject jsonDocument = null;
                    // If deserialization throws, jsonDocument stays null and the filtered catch
                    // falls back to signing the text. A failure after parsing succeeds (bad
                    // base64, a missing file field, a failed download) does not match the filter.
                    // It goes to the outer catch and cancels the batch.
                    try
                    {
                        jsonDocument = JsonConvert.DeserializeObject<JObject>(strDocument);
                        Shared.Log("Получил json с GET_URL:\n" + strDocument);

                        byte[] bytes = null;
                        // Without the content key, bytes stays null, so the document can carry
                        // only attached files; PostSignEx checks HasContent before it sends a main
                        // signature.
                        if(jsonDocument.TryGetValue("GARDELIX_CONTENT", out var jsonContent))
                            bytes = Convert.FromBase64String(jsonContent.Value<string>());
                        signedData = new DataToSign(bytes, batch.Id, batch.DocumentsCount);

                        if (jsonDocument.TryGetValue("GARDELIX_FILES", out var jsonFiles))
                        {
                            foreach (var jsonToken in jsonFiles)
                            {
                                var jsonFile = jsonToken.ToObject<JObject>();

                                // FILE_ID and FILE_NAME are both required; the bare exception
                                // thrown when either is missing cancels the whole batch with the
                                // exception reason.
                                if (!jsonFile.TryGetValue("FILE_ID", out var jsonFileId))
                                {
                                    Shared.Log("Нет идентификатора файла в json\n" +
                                               JsonConvert.SerializeObject(jsonDocument));
                                    throw new Exception();
                                }

                                if (!jsonFile.TryGetValue("FILE_NAME", out var jsonFileName))
                                {
                                    Shared.Log("Нет имени файла в json\n" + JsonConvert.SerializeObject(jsonDocument));
                                    throw new Exception();
                                }

                                var jsonGetFileParams = new JObject
                                {
                                    new JProperty("GARDELIX_BATCH_ID", batch.Id),
                                    new JProperty("GARDELIX_DOCUMENT_INDEX", i),
                                    new JProperty("GARDELIX_FILE_ID", jsonFileId.Value<string>())
                                };

                                Shared.Log($"Скачиваю файл {batch.Id}:{i}:{jsonFileId.Value<string>()}");
                                // Files come from GardelixFileUrl when it is set and from
                                // GardelixGetUrl otherwise, identified by batch id, document index
                                // and file id.
                                MemoryStream fileContent = PostDataGetStream(
                                    batch.GardelixFileUrl ?? batch.GardelixGetUrl
                                    , jsonGetFileParams);

                                Shared.Log(
                                    $"Добавляю файл для подписания: {jsonFileId.Value<string>()}:{jsonFileName.Value<string>()}, {fileContent.Length} байт, SHA1: {Utils.Fingerprint(fileContent.ToArray())}");
                                signedData.AppendFile(jsonFileName.Value<string>(), fileContent,
                                    jsonFileId.Value<string>());
                                Shared.Log("Файл:\n" + Convert.ToBase64String(fileContent.ToArray(),
                                               Base64FormattingOptions.InsertLineBreaks) + "\n");
                            }
                        }
                    }
                    catch when (jsonDocument == null)
                    {
                        // документ не json - подписывается его текст
                        signedData = new DataToSign(strDocument, batch.Id, batch.DocumentsCount);
                    }

                    signedData.Deadline = batch.Deadline;
                    // документ пачки показывается клиенту, пока он не откажется от просмотра пачки
                    signedData.ShowSignDialog = true;

                    Shared.Log("Показываю документ клиенту");
                    // A non-null message means the user declined. CancelSign already ends the
                    // batch in the UI, so the early return skips EndAsyncBatch at the bottom
                    // without leaving the progress window open.
                    var message = UI.ShowPreview(signedData);
                    if (message != null)
                    {
                        CancelSign(batch, Shared.Ids.ID_USER_REFUSED_TO_SIGN); // Пользователь отказался подписывать
                        return;
                    }
                    // Signing fills signedData.Signature and each attached file's Signature, which
                    // the two posting methods read.
                    batch.Key.Sign(signedData);

                    if (signedData.HasFiles)
                    {
                        PostSignEx(batch, i, signedData);
                    }
                    else
                    {
                        PostSign(batch, i, Convert.ToBase64String(signedData.Signature, Base64FormattingOptions.None));
                    }
                }
                catch (Exception e)
                {
                    Shared.Log(e);
                    try
                    {
                        CancelSign(batch, Shared.Ids.ID_EXCEPTION);
                    }
                    catch (Exception ce)
                    {
                        // сервер недоступен и для отмены: следующие пачки все равно обрабатываются
                        Shared.Log(ce);
                    }
                    return;
                }
            }
            // Reached only when every document was signed and posted.
            UI.EndAsyncBatch(batch.Id);
        }

        string GetDocument(DocumentsBatch batch, int index)
        {
            var jsonGetData = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index)
            };
            return PostData(batch.GardelixGetUrl, jsonGetData);
        }

        MemoryStream GetDocumentFile(DocumentsBatch batch, int index, string strFileId)
        {
            var jsonGetData = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_FILE_ID", strFileId)
            };
            // Same request as the inline file download in Sign, but always sent to GardelixGetUrl.
            return PostDataGetStream(batch.GardelixGetUrl, jsonGetData);
        }

        /// <summary>
        /// Отправить подпись по одному документу
        /// </summary>
        /// <param name="batch"></param>
        /// <param name="index"></param>
        /// <param name="strSignatureBase64">Подпись закодированная в в base64.</param>
        void PostSign(DocumentsBatch batch, int index, string strSignatureBase64)
        {
            Shared.Log($"Пачка: {batch.Id}, номер документа: {index}");
            // Each property becomes one form field; see PostDataGetStream for the encoding.
            var jsonPostData = new JObject
            {
                new JProperty("GARDELIX_SIGNATURE", strSignatureBase64),
                new JProperty("GARDELIX_KEY_ID", batch.Key.Container.KeyId),
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_MAC_ADDRESS_LIST", batch.MacAddress),
                new JProperty("GARDELIX_SYSINFO", batch.GardelixSysInfo)
            };
            PostData(batch.GardelixPostUrl, jsonPostData);
        }

        /// <summary>
        /// Отправить подпись (в том числе с вложенными файлами) по одному документу
        /// </summary>
        /// <param name="batch"></param>
        /// <param name="index"></param>
        /// <param name="signedData">Подписанные данные документа и вложенных файлов.</param>
        void PostSignEx(DocumentsBatch batch, int index, DataToSign signedData)
        {
            Shared.Log($"PostSignEx: Пачка: {batch.Id}, номер документа: {index}");

            // Собираем json с подписями
            var strFileSignatures = new System.Text.StringBuilder("{");
            // Builds a JSON object by hand that maps file id to base64 signature, for example
            // {"f1":"QUJD","f2":"REVG"}. A length above 1 means at least one entry follows the
            // opening brace, so a comma separates every entry after the first.
            foreach (FileToSign file in signedData.FilesToSign)
            {
                if (strFileSignatures.Length > 1)
                    strFileSignatures.Append(",");

                strFileSignatures.Append("\"").Append(file.Id).Append("\"")
                    .Append(":\"")
                    .Append(Convert.ToBase64String(file.Signature))
                    .Append("\"");
            }
            strFileSignatures.Append("}");


            var jsonPostData = new JObject
            {
                new JProperty("GARDELIX_KEY_ID", batch.Key.Container.KeyId),
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_DOCUMENT_INDEX", index),
                new JProperty("GARDELIX_MAC_ADDRESS_LIST", batch.MacAddress),
                new JProperty("GARDELIX_SYSINFO", batch.GardelixSysInfo)
            };

            if (signedData.HasContent)
            {
                jsonPostData.Add(new JProperty("GARDELIX_SIGNATURE", Convert.ToBase64String(signedData.Signature)));
            }

            if (signedData.HasFiles)
            {
                // The map is sent as one string field, so the server gets the JSON text
                // URL-encoded inside a single form value, not nested properties.
                jsonPostData.Add(new JProperty("GARDELIX_FILE_SIGNATURES", strFileSignatures.ToString()));
            }

            PostData(batch.GardelixPostUrl, jsonPostData);
            Shared.Log("Подпись отправлена");
        }

        void CancelSign(DocumentsBatch batch, Shared.Ids reason, string strException = "")
        {
            Shared.Log("Подписание отменено, пачка: " + batch.Id);
            // Убираем окно прогресса
            UI.EndAsyncBatch(batch.Id);
            // Reason codes: timeout maps to "1", refusal to "2", exception to "3", and any other
            // reason keeps "100".
            string strReason = "100";
            switch (reason)
            {
                case Shared.Ids.ID_USER_TIMEOUT: // Правый нижний угол: Истекло время
                    strReason = "1";
                    break;
                case Shared.Ids.ID_USER_REFUSED_TO_SIGN: // Правый нижний угол: Пользователь отказался подписывать
                    strReason = "2";
                    break;
                case Shared.Ids.ID_EXCEPTION:
                    strReason = "3";
                    break;
            }

            var jsonCancel = new JObject
            {
                new JProperty("GARDELIX_BATCH_ID", batch.Id),
                new JProperty("GARDELIX_ERROR_CODE", strReason),
            };
            PostData(batch.GardelixCancelUrl, jsonCancel);
        }

        /// <summary>
        /// Отправить данные методом POST
        /// </summary>
        /// <param name="data">json с данными</param>
        string PostData(string url, JObject data)
        {
            var stream = PostDataGetStream(url, data);
            // The stream's position is at its end after it was filled, so it must be rewound
            // before reading. StreamReader decodes it as UTF-8 unless a byte order mark says
            // otherwise.
            stream.Seek(0, SeekOrigin.Begin);
            return new StreamReader(stream).ReadToEnd();
        }

        /// <summary>
        /// Send data to server by POST method and get response stream
        /// </summary>
        /// <param name="data">JSON with data or null</param>
        MemoryStream PostDataGetStream(string url, JObject data)
        {
            // Collect post fields
            var fields = new System.Collections.Generic.List<string>();
            foreach (var jProperty in data)
            {
                // JValue.ToString gives the bare value without JSON quotes. Batch "42" with index
                // 0 becomes GARDELIX_BATCH_ID=42&GARDELIX_DOCUMENT_INDEX=0 after the join.
                fields.Add(jProperty.Key + "=" + EncodeParam(jProperty.Value.ToString()));
            }

            var fieldsData = string.Join("&", fields);

            // Форматируем URL
            var fullUrl = url + "GARDELIX_RANDOM=" + Utils.GenerateRandomString(8, "0123456789ABCDEF");

            Shared.Log("POST " + fullUrl);

            var request = (HttpWebRequest)WebRequest.Create(fullUrl);
            request.UserAgent = "GARDELIX Plugin " + Shared.Version;
            request.Method = "POST";
            request.ContentType = "application/x-www-form-urlencoded";
            var array = System.Text.Encoding.UTF8.GetBytes(fieldsData);
            using (var requestStream = request.GetRequestStream())
                requestStream.Write(array, 0, array.Length);
            // закрытый ответ освобождает соединение с сервером для следующих запросов
            using var response = (HttpWebResponse)request.GetResponse();
            Shared.Log($"Response code={(int)response.StatusCode} {response.StatusDescription}");
            Stream dataStream = response.GetResponseStream();
            if (dataStream == null) return null;
            // The whole response body is buffered in memory in 64 KB reads. The caller gets the
            // stream positioned at its end and owns it.
            var memoryStream = new MemoryStream();
            var buffer = new byte[65536];
            int readBytes;
            while ((readBytes = dataStream.Read(buffer, 0, buffer.Length)) > 0)
                memoryStream.Write(buffer, 0, readBytes);
            return memoryStream;
        }

        public void AddDocumentsBatch(DocumentsBatch batch)
        {
            Shared.Log("Новая пачка для подписи, номер: " + batch.Id
                                                          + " get url " + batch.GardelixGetUrl
                                                          + " post url " + batch.GardelixPostUrl);
            // Batches are signed one at a time in the order they are added here.
            queue.Enqueue(batch);
        }

        private string EncodeParam(string param)
        {
            // Spaces become '+' and reserved characters become percent escapes, as form encoding
            // requires.
            return WebUtility.UrlEncode(param);
        }
    }
}
