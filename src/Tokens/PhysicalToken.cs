/*
 * Represents one connected token and keeps its key metadata: a JSON map from user id to
 * KeyMetadata, stored on the token Deflate-compressed through the crypto provider. Construction
 * registers the token with its provider, reads and parses that map, adds entries for certificates
 * found in slots the map does not cover, and offers every entry to CryptoRegistry. Later changes
 * are made to the in-memory tokenMetadata and written back in full by SaveMetadata, which
 * serializes the map and passes it to the Metadata setter for compression and storage. KeyInstance
 * objects are cached per user id.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.PKCS11Tokens;
using System.Security.Cryptography;
using GARDELIX.Data;

namespace GARDELIX.Tokens
{
    // ==================================================
    // Токен, который подключен к компьютеру 
    // ==================================================
    public class PhysicalToken
    {
        // ========================================================
        // CryptoProvider отвечает за управление конкретным 
        // типом токенов (обработка событий подключения/отключения)
        // ========================================================
        public PKCS11Token Token { get; set; }
        /// <summary>
        /// The provider passed to the constructor; metadata loading, saving and the legacy
        /// certificate search all go through it.
        /// </summary>
        public ICryptoProvider CryptoProvider { get; }

        // ========================================================
        // в зависимости от того, какой метод загрузки ключа был 
        // выбран, нам туда необходимо подставить userId или UID
        // ========================================================
        private readonly CryptoContext fakeContext;

        // ========================================================
        // метаданные на токене
        // ========================================================
        private byte[] bMetadata;
        /// <summary>
        /// Parsed metadata keyed by user id; a change reaches the token only when SaveMetadata runs
        /// afterwards.
        /// </summary>
        private TokenMetadata tokenMetadata;

        // ========================================================
        // информация о сертификатах, которые есть в памяти
        // ========================================================
        private Dictionary<string, KeyInstance> keyInstances;

        /// <summary>
        /// The order of steps matters. fakeContext must exist before ParseMetadata reads Metadata
        /// through it, and SearchLegacyCertificates receives the same tokenMetadata object, which
        /// it extends and saves, because SaveMetadata writes this.tokenMetadata. Entries added by
        /// that search are also offered to CryptoRegistry in the loop below.
        /// </summary>
        public PhysicalToken(ICryptoProvider cryptoProvider, string serial)
        {
            Shared.Log("создан PhysicalToken, провайдер: " + cryptoProvider.Info.Name + ", серийник: " + serial);
            CryptoProvider = cryptoProvider;

            // The container holds only the provider type and serial; it names this token in every
            // metadata load and save.
            fakeContext = new CryptoContext(new CryptoContainer(cryptoProvider.Info.Type, serial));
            CryptoProvider.TokenPluggedIn(this);

            keyInstances = new Dictionary<string, KeyInstance>();

            tokenMetadata = ParseMetadata();
            Shared.Log("загружены метаданные: " + (tokenMetadata == null ? "(null)" : tokenMetadata.ToString()));
            
            SearchLegacyCertificates(tokenMetadata);

            foreach(var item in tokenMetadata)
            {
                Shared.Log(String.Format("Метаданные найдены. uid: {0}, metadata: {1}", item.Key, item.Value));

                CryptoRegistry.OfferContainer(this, item.Key, item.Value);
            }
        }

        public CryptoProviderType Class { get { return CryptoProvider.Info.Type; } }

        /// <summary>
        /// The serial is read back from the container built in the constructor.
        /// </summary>
        public String Serial { get { return fakeContext.Container.Serial; } }

        // =====================================================
        // распаковка метаданных
        // =====================================================
        private static byte[] Decompress(byte[] input)
        {
            // Input is raw Deflate data, as Compress writes it; the inflated bytes are copied into
            // a MemoryStream and returned as an array.
            MemoryStream output = new MemoryStream();

            using (MemoryStream ms = new MemoryStream(input))
            {
                using (DeflateStream gz = new DeflateStream(ms, CompressionMode.Decompress))
                {
                    gz.CopyTo(output);
                }
            }
            output.Position = 0;
            return output.ToArray();
        }

        // =====================================================
        // сжатие метаданных
        // =====================================================
        private static byte[] Compress(byte[] input)
        {
            using (MemoryStream output = new MemoryStream())
            {
                using (DeflateStream gz = new DeflateStream(output, CompressionMode.Compress))
                {
                    new MemoryStream(input).CopyTo(gz);
                    // Closing the DeflateStream flushes the last compressed block into output, and
                    // ToArray is taken only after that, or the stored data would be incomplete.
                    gz.Close();
                    return output.ToArray();
                }
            }
        }

        // =====================================================
        // событие, говорящее о том, что коллекция ключей 
        // изменилась (ключ userId заменяется ключом legacyUserId)
        // =====================================================
        public void MetadataChanged(string userId, string legacyUserId, KeyMetadata keyMetadata)
        {
            // replace
            if (tokenMetadata.ContainsKey(userId))
            {
                // Only an existing userId entry is moved: it is removed, keyMetadata is stored
                // under legacyUserId in place of any entry already there, and the whole map is
                // saved; an unknown userId changes nothing.
                tokenMetadata.Remove(userId);
                tokenMetadata[legacyUserId] = keyMetadata;
                SaveMetadata();
            }

        }

        /// <summary>
        /// Returns the cached KeyInstance for userId and creates one on the first request, so
        /// repeated calls give the same object.
        /// </summary>
        public KeyInstance GetKeyInstance(string userId)
        {
            Shared.Log("PhysicalToken(" + Serial + ").GetKeyInstance(" + userId + ")");

            KeyInstance keyInstance;
            if (!keyInstances.TryGetValue(userId, out keyInstance))
            {
                keyInstance = new KeyInstance(this, userId);
                keyInstances.Add(userId, keyInstance);
            }
            return keyInstance;
        }

        // ================================================================
        // Метаданные на токене
        // ================================================================
        public byte[] Metadata
        {
            get
            {
                // The getter loads and inflates the data once and caches it; when the provider
                // returns null nothing is cached, and the next read asks the provider again.
                if (bMetadata == null)
                {
                    byte[] rawMetadata = CryptoProvider.LoadMetadata(fakeContext);
                    bMetadata = (rawMetadata == null) ? null : Decompress(rawMetadata);
                }
                return bMetadata;
            }
            set
            {
                // The setter caches the uncompressed bytes and writes the compressed form;
                // SaveMetadata calls it.
                bMetadata = value;
                CryptoProvider.SaveMetadata(fakeContext, Compress(value));
            }
        }
        public void DeleteMetadata()
        {
            // Deletion goes through Token rather than the provider; the cache is then cleared and
            // the map replaced by an empty one, so Keys is empty until new entries are saved.
            Token.DeleteMetadata();
            bMetadata = null;
            tokenMetadata = new TokenMetadata();
        }

        /// <summary>
        /// Ищет в токене сертификаты "gardeLix" без метаданных и восстанавливает записи в них
        /// </summary>
        private void SearchLegacyCertificates(TokenMetadata meta)
        {
            Shared.Log("Токен " + Serial + ": поиск ключей gardelix");
            try
            {
                List<int> busySlotNumbers = new List<int>();

                SHA1Managed sha1hash = new SHA1Managed();

                foreach(KeyMetadata keyMetadata in meta.Values)
                {
                    busySlotNumbers.Add(keyMetadata.Slot);
                }

                // Slots already listed in meta are passed to the provider, which returns slot and
                // certificate pairs found elsewhere on the token.
                List<KeyValuePair<int, byte[]>> legacyCerts = CryptoProvider.SearchForLegacyCertificates(fakeContext, busySlotNumbers);
                
                bool Changed = false;

                if(legacyCerts != null)
                {
                    foreach(var cert in legacyCerts)
                    {
                        // Each such certificate gets a user id built from serial and slot, e.g.
                        // serial ABC and slot 3 give isFront-ABC-3, so a later search finds the
                        // same id and does not add it twice.
                        string userId = String.Format("isFront-{0}-{1}", this.Serial, cert.Key);
                        Shared.Log(String.Format("Токен {0}: найден сертификат gardelix в слоте {1}, есть метаданные = {2}", this.Serial, cert.Key, meta.ContainsKey(userId)));
                        if(!meta.ContainsKey(userId))
                        {
                            // KeyId is the SHA-1 of the certificate bytes as 40 upper-case hex
                            // digits: BitConverter.ToString writes upper-case pairs joined by
                            // dashes, and the dashes are removed.
                            String CertHash = BitConverter.ToString(sha1hash.ComputeHash(cert.Value)).Replace("-", "");
                            
                            // The marker user name stays until ImportLegacyKey sets the real name
                            // and moves the entry to its final user id.
                            KeyMetadata newMeta = new KeyMetadata
                            {
                                Certificate = Convert.ToBase64String(cert.Value, Base64FormattingOptions.None),
                                Slot = cert.Key,
                                KeyId = CertHash,
                                UserName = Shared.STR_METADATA_IMPORT_REQUIRED
                            };
                            
                            // сертификат gardelix и он не привязан к нашей системе, добавим его
                            Shared.Log("Токен " + Serial + ": добавляю сертификат gardelix к метаданным");
                            meta.Add(userId, newMeta);
                            Changed = true;
                        }
                    }
                }

                // метаданные то мы посмотрели все, теперь надо их перезаписать
                if(Changed)
                {
                    Shared.Log("Токен " + Serial + ": сохраняю метаданные " + meta.ToString());
                    SaveMetadata();
                    Shared.Log("Токен " + Serial + ": метаданные сохранены");
                }
                
            }
            catch(Exception e)
            {
                // Any failure is logged and swallowed, so the token is still constructed; entries
                // added before the failure stay in memory but reach the token only if a later
                // SaveMetadata runs.
                Shared.Log(e.ToString());
            }
            Shared.Log("Токен " + Serial + ": поиск ключей gardelix завершен");
        }

        private void SaveMetadata()
        {
            // Writes the whole map: JSON text, then UTF-8, then the Metadata setter compresses and
            // stores it.
            Metadata = Encoding.UTF8.GetBytes(Newtonsoft.Json.JsonConvert.SerializeObject(this.tokenMetadata));
        }

        // =====================================================
        // парсинг метаданных и поиск там сертификатов
        // =====================================================
        private TokenMetadata ParseMetadata()
        {
            // If the token has no metadata, bMetadata is null, GetString throws and the catch
            // returns an empty map; malformed JSON ends the same way.
            byte[] bMetadata = Metadata;
            try
            {
                // empty or "null" metadata gives no object: no keys yet
                return Newtonsoft.Json.JsonConvert.DeserializeObject<TokenMetadata>(Encoding.UTF8.GetString(bMetadata)) ?? new TokenMetadata();
            }
            catch 
            {
                return new TokenMetadata();
            }
        }


        // ========================================================
        // Получить список доступных ключей
        // ========================================================
        public List<String> Keys { get { return new List<string>(tokenMetadata.Keys); } }

        // ========================================================
        // Получить метаданные ключа
        // ========================================================
        public KeyMetadata GetKeyMetadata(string UserId)
        {
            KeyMetadata km;
            // Returns null for an unknown user id; ImportLegacyKey checks for that case.
            if (tokenMetadata.TryGetValue(UserId, out km))
            {
                return km;
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a slot number in 0..SlotCount-1, or -1. If UserId already has an entry, its slot
        /// is returned while it holds no certificate and -1 once it does, with no further search.
        /// Otherwise each slot used by an entry is dropped from the candidates and the lowest
        /// remaining one is returned, e.g. SlotCount 4 with entries in slots 0 and 2 gives 1; all
        /// slots taken, or SlotCount 0, gives -1.
        /// </summary>
        public int GetFreeSlot(string UserId = null)
        {
            Shared.Log("Поиск свободного слота");
            // сначала найдем занятые слоты
            List<int> freeSlots = new List<int>(Enumerable.Range(0, CryptoProvider.Info.SlotCount));
            foreach (string key in tokenMetadata.Keys)
            {
                KeyMetadata km = tokenMetadata[key];
                if (UserId != null && UserId == key)
                {
                    Shared.Log(String.Format("слот {0} занят тем же userId = {1}", km.Slot, key));
                    // в текущий слот можно положить ключ, если там нет сертификата
                    if (km.Certificate == null)
                    {
                        return km.Slot;
                    }
                    else
                    {
                        return -1;
                    }
                }
                else
                {
                    freeSlots.Remove(km.Slot);
                    Shared.Log(String.Format("слот {0} занят", km.Slot));
                }
            }
            return freeSlots.Count > 0 ? freeSlots[0] : -1;
        }


        /// <summary>
        /// Records a certificate request. An unknown UserId gets a new entry with the container's
        /// UserName and Slot, while an existing entry keeps its own name and slot; either way the
        /// request id and the Base64 CSR are set and the map is saved. Errors are logged and thrown
        /// again.
        /// </summary>
        public void NewKey(CryptoContainer container, byte[] bCSR)
        {
            try
            {
                bool add = false;
                KeyMetadata km;

                if (!tokenMetadata.TryGetValue(container.UserId, out km))
                {
                    km = new KeyMetadata { UserName = container.UserName, Slot = container.Slot };
                    add = true;
                }
                km.RequestId = container.RequestId;
                km.Request = Convert.ToBase64String(bCSR, Base64FormattingOptions.None);

                if (add)
                    tokenMetadata.Add(container.UserId, km);

                SaveMetadata();

            }
            catch (Exception e)
            {
                Shared.Log(e.ToString());
                throw e;
            }
        }

        /// <summary>
        /// Expects an entry for userId, such as NewKey creates; otherwise GetKeyMetadata returns
        /// null and the first assignment throws. KeyId and the Base64 certificate are set and the
        /// request fields cleared, so GetFreeSlot from then on treats this user's slot as taken.
        /// </summary>
        public void StoreCertificate(String userId, byte[] certificate)
        {
            Shared.Log("сохранение метаданных для UserId " + userId);
            KeyMetadata km = GetKeyMetadata(userId);

            km.KeyId = Utils.Fingerprint(certificate);
            km.Certificate = Convert.ToBase64String(certificate);
            km.Request = null;
            km.RequestId = null;
            SaveMetadata();
        }

        /// <summary>
        /// Removes the container's UserId entry, then saves the map even if no entry existed.
        /// </summary>
        public void RemoveKeyMetadata(CryptoContainer container)
        {
            tokenMetadata.Remove(container.UserId);
            SaveMetadata();
        }

        /// <summary>
        /// Применяет на токене ручную настройку слота, когда в датабейсе ничего не было, однак сертификат оказался gardeLix
        /// <param name="config">Кофниг из файла, полученный пользователем</param>
        /// </summary>
        public void ImportLegacyKey(KeyConfig config)
        {
            // Finds the entry under config.UserId, sets its UserName and moves it to
            // config.LegacyUserId, replacing any entry already there, then saves; a missing entry
            // raises the localized key-not-found error before anything changes.
            KeyMetadata metadata = GetKeyMetadata(config.UserId);
            if (metadata == null)
                throw new GARDELIXException(SessionMethods.SessionMethods_loc.LS(SessionMethods.SessionMethods_loc.I.ERR_KEY_NOT_FOUND), S.ERROR_LITERAL.KEY_NOT_FOUND);
            metadata.UserName = config.UserName;
            Shared.Log("Импорт ключа gardelix " + config.UserId + " -> " + config.LegacyUserId + ", metadata: " + metadata.ToString());
            Shared.Log("tokenMetadata: " + tokenMetadata.ToString());
            bool Removed = tokenMetadata.Remove(config.UserId);
            Shared.Log(String.Format("Удаляю ключ {0}: {1}", config.UserId, Removed));
            Shared.Log("Добавляю ключ " + config.LegacyUserId);
            tokenMetadata[config.LegacyUserId] = metadata;
            Shared.Log("tokenMetadata: " + tokenMetadata.ToString());
            SaveMetadata();
            Shared.Log("Сохранил обновленные данные на токене");
        }
    }
}
