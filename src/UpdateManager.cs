/*
 * Downloads, checks and installs a new release in three process stages, with every path relative
 * to the current working directory. A background download saves the zip, compares its SHA-256 with
 * the expected hash and writes a manifest, which GetUploadedVersion reads. StartUpdate checks the
 * hash again, unpacks the zip flat and starts the new executable in update mode with its own
 * process id. Update waits for that process to exit, syncs the files and starts cleanup; CleanUp
 * then waits for the updater to exit and deletes the update directory.
 */
using Ionic.Zip;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Net;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX
{
    public class UpdateManager
    {
        private const string UPDATE_DIR = "update";
        private const string MANIFEST_FILENAME = "manifest.json";
        private const string EXEC_NAME = "gardelix-nmh.exe";
        /// <summary>
        /// Target version, download URL and expected hex SHA-256 of the archive; downloadFinished
        /// turns true when the download thread ends, whether it succeeded or failed.
        /// </summary>
        public string update_to;
        public string url;
        public string hash;
        public bool downloadFinished = false;

        private enum I     // Общие строки сообщений, мульти-язычные
        {
            ERR_CRC,            // ошибка в контрольной сумме загруженного файла
            ERR_HTTP_STATUS,    // В ответе сервера не 200 код
        }

        private static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
        {
            { Language.RU, new Dictionary<I, string> {
                { I.ERR_CRC, "Ошибка обновления, несовпадение контрольной суммы" },
                { I.ERR_HTTP_STATUS, "Ошибка в ответе сервера {0} {1}" },
            }},
            { Language.EN, new Dictionary<I, string> {
                { I.ERR_CRC, "Update error, checksum mismatch" },
                { I.ERR_HTTP_STATUS, "Error in server response {0} {1}" },
            }}
        };
        
        /// <summary>
        /// Uses Russian when no language has been set.
        /// </summary>
        private static string LS(I id)
        {
            return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
        }
        

        public UpdateManager(string update_to, string url, string hash)
        {
            this.update_to = update_to;
            this.url = url;
            this.hash = hash;
        }

        /// <summary>
        /// Returns at once, and only downloadFinished shows that the download thread has ended.
        /// </summary>
        public void DownloadUpdate()
        {
            ParameterizedThreadStart threadStart = new ParameterizedThreadStart(DownloadAsync);
            Thread thread = new Thread(threadStart)
            {
                Name = "UpdateDownloader"
            };
            thread.Start(this);
        }

        void DownloadAsync(object manager)
        {
            try
            {
                // Any earlier download is removed first, so the directory holds only this version.
                if (Directory.Exists(UPDATE_DIR))
                    Directory.Delete(UPDATE_DIR, true);
                Directory.CreateDirectory(UPDATE_DIR);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url);
                var sha256Provider = new SHA256Managed();
                // Sets TLS 1.2 for the whole process before the request is sent.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
                using (var client = new HttpClient())
                using (var response = client.SendAsync(request).Result)
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var fileStream = new FileStream(Path.Combine(UPDATE_DIR, $"version-{update_to}.zip"), FileMode.Create))
                        {
                            response.Content.ReadAsStreamAsync().Result.CopyTo(fileStream);
                        }
                        // The saved file is opened again and hashed from disk; the comparison
                        // ignores case, so "ab12" matches "AB12".
                        using (var fileStream = new FileStream(Path.Combine(UPDATE_DIR, $"version-{update_to}.zip"), FileMode.Open))
                        {
                            string fileHash = Utils.ByteArrayToString(sha256Provider.ComputeHash(fileStream));
                            Shared.Log("Контрольная сумма: " + fileHash);
                            if (fileHash.ToUpper() != hash.ToUpper())
                            {
                                throw new Exception(LS(I.ERR_CRC));
                            }
                        }
                    }
                    else
                        throw new Exception(String.Format(LS(I.ERR_HTTP_STATUS),
                            (int)response.StatusCode, response.ReasonPhrase));
                }
                Shared.Log($"Загружено обновление. Версия: {update_to}, url: {url}, hash: {hash}");
                {
                    // The manifest is written only after the hash matched, and StartUpdate reads
                    // its version and hash to find the zip and check it again.
                    JObject manifest = new JObject
                    {
                        new JProperty("version", update_to),
                        new JProperty("hash", hash)
                    };

                    File.WriteAllText(Path.Combine(UPDATE_DIR, MANIFEST_FILENAME), manifest.ToString(Formatting.Indented));
                    Shared.Log("Загрузка обновления завершена");
                }
            }
            catch (Exception e)
            {
                // After any failure the partial zip and the directory are removed, so
                // GetUploadedVersion and StartUpdate see no update; errors from that removal are
                // ignored.
                try
                {
                    File.Delete(Path.Combine(UPDATE_DIR, $"version-{update_to}.zip"));
                    Directory.Delete(UPDATE_DIR, true);
                }
                catch { }
                Shared.Log(e);
            }

            // Set after success and failure alike.
            downloadFinished = true;
        }

        /// <summary>
        /// Returns null when there is no update directory or the manifest has no version; a missing
        /// or malformed manifest throws to the caller.
        /// </summary>
        public static string GetUploadedVersion()
        {
            if (!Directory.Exists(UPDATE_DIR))
                return null;
            using (StreamReader reader = File.OpenText(Path.Combine(UPDATE_DIR, MANIFEST_FILENAME)))
            using (JsonTextReader jReader = new JsonTextReader(reader))
            {
                JObject json = (JObject)JToken.ReadFrom(jReader);
                if (json.TryGetValue("version", out JToken token))
                {
                    return token.ToString();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns quietly when there is no update directory, and throws on a hash mismatch,
        /// leaving the files in place.
        /// </summary>
        public static void StartUpdate()
        {
            Shared.Log("Проверка контрольной суммы");
            if (!Directory.Exists(UPDATE_DIR))
            {
                return;
            }
            string manifestPath = Path.Combine(UPDATE_DIR, MANIFEST_FILENAME);
            JObject json = JsonConvert.DeserializeObject<JObject>(File.ReadAllText(manifestPath));
            string ver = json["version"].Value<string>();
            string hash = json["hash"].Value<string>();
            string zipPath = Path.Combine(UPDATE_DIR, $"version-{ver}.zip");
            using (var fileStream = new FileStream(zipPath, FileMode.Open))
            {
                string fileHash = Utils.ByteArrayToString(new SHA256Managed().ComputeHash(fileStream));
                if (hash.ToUpper() != fileHash.ToUpper())
                {
                    throw new Exception(LS(I.ERR_CRC));
                }
            }

            using (ZipFile zip = new ZipFile(zipPath))
            {
                // Entries are copied into a list first because each one is renamed during the
                // loop; removing folder parts flattens the archive, so "bin/x.dll" is extracted as
                // "update/x.dll".
                foreach (ZipEntry ze in new List<ZipEntry>(zip))
                {
                    if (ze.IsDirectory) continue;
                    ze.FileName = Path.GetFileName(ze.FileName);
                    ze.Extract(UPDATE_DIR);
                }
            }
            // Zip and manifest are deleted, so the update directory holds only the files to
            // install.
            File.Delete(zipPath);
            File.Delete(manifestPath);
            // The new exe is started with the update action, followed by this process id so it
            // can wait for this process to exit.
            StartProcess(Path.Combine(UPDATE_DIR, EXEC_NAME), S.PARAM.UPDATE, $"{Process.GetCurrentProcess().Id}");
        }

        /// <summary>
        /// Runs in the new executable that StartUpdate launched. It waits for pid to exit, and a
        /// failed lookup counts as already exited. Then it makes the current directory match the
        /// update directory. For example, old {a.dll, b.dll} and update {a.dll, c.dll}: a.dll is
        /// replaced, c.dll is added and b.dll is deleted. Last, it starts the installed executable
        /// for cleanup and passes its own id.
        /// </summary>
        public static void Update(int pid)
        {
            Shared.Log("Готов к обновлению файлов. Ожидаю завершение родительского процесса.");
            try
            {
                Process p = Process.GetProcessById(pid);
                Shared.Log($"p={p}");
                p.WaitForExit();
                Shared.Log($"Ожидание завершено");
            }
            catch (Exception)
            {
                Shared.Log("Процесс уже завершился");
            }
            List<string> oldFiles = new List<string>();
            foreach (string file in Directory.GetFiles(Directory.GetCurrentDirectory()))
            {
                oldFiles.Add(Path.GetFileName(file));
            }

            foreach (string file in Directory.GetFiles(UPDATE_DIR))
            {
                string shortName = Path.GetFileName(file);
                string destPath = Path.Combine(Directory.GetCurrentDirectory(), shortName);
                Shared.Log("Копирую " + file + " -> " + destPath + " с заменой");
                File.Copy(file, destPath, true);
                if (oldFiles.Contains(shortName))
                    oldFiles.Remove(shortName);
            }
            foreach (string shortName in oldFiles)
            {
                Shared.Log("Удаляю файл " + shortName);
                // The bare name resolves against the current directory, the same place oldFiles
                // was listed from.
                File.Delete(shortName);
            }
            Shared.Log("Обновление файлов завершено, запускаю процесс очистки");
            StartProcess(Path.Combine(Directory.GetCurrentDirectory(), EXEC_NAME), S.PARAM.CLEANUP, $"{Process.GetCurrentProcess().Id}");
        }
        /// <summary>
        /// Runs in the newly installed executable. It creates and sets the named cleanup event and
        /// hands it to NativeMessagingHost, then waits for the updater process to exit, so the
        /// updater's executable inside the update directory can be deleted with that directory.
        /// </summary>
        public static void CleanUp(int pid)
        {
            Shared.Log("Запускается процесс очистки");
            // Manual reset keeps the event signalled until it is reset, for any process that opens
            // it by name.
            EventWaitHandle handle = new EventWaitHandle(false, EventResetMode.ManualReset, Shared.EVENT_CLEANUP);
            handle.Set();
            NativeMessagingHost.setWaitHandle(handle);

            try
            {
                Process p = Process.GetProcessById(pid);
                Shared.Log($"p={p}");
                p.WaitForExit();
                Shared.Log($"Ожидание завершено");
            }
            catch (Exception)
            {
                Shared.Log("Процесс уже завершился");
            }

            if (Directory.Exists(UPDATE_DIR))
                Directory.Delete(UPDATE_DIR, true);
            Shared.Log($"Обновление до версии {Shared.Version} завершено");
        }

        /// <summary>
        /// Path.Combine returns path unchanged when it is already absolute, as in Update, and adds
        /// the current directory in front when it is relative, as in StartUpdate. The child process
        /// gets the current directory as its working directory and "action pid" as its arguments; a
        /// start failure is logged and thrown again.
        /// </summary>
        private static void StartProcess(string path, string action, string eventId)
        {
            string fullPath = Path.Combine(Directory.GetCurrentDirectory(), path);

            Shared.Log($"Старт процесса: образ={fullPath}, действие={action}, событие={eventId}");
            try
            {
                ProcessStarter.StartProcess(fullPath, Directory.GetCurrentDirectory(), $"{action} {eventId}");
            }
            catch (Exception e)
            {
                Shared.Log(e);
                throw e;
            }
        }
    }
}
