/*
 * Keeps the registry of crypto providers and key containers for the whole process, along with the
 * data that describes a key on a token. The static constructor of CryptoRegistry creates and
 * initializes a provider for each entry in its type map, records the Info of those that
 * initialize, and loads the container list. Later calls share these static collections.
 * OfferContainer matches a key found on a token against that list: it updates the first container
 * with the same serial and slot, destroys duplicates, or adds a new persisted container that
 * replaces any UKEP container with the same key id. PasswordContext carries the state of one
 * password operation.
 */
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.CryptoProviders.UKEP;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Text;

namespace GARDELIX.Data
{
    public class KeyMetadata
    {
        /// <summary>
        /// These short JSON names are the serialized form, so renaming them changes which fields
        /// are read and written.
        /// </summary>
        [JsonProperty("u")] public string UserName { get; set; }
        [JsonProperty("kid")] public string KeyId { get; set; }
        [JsonProperty("s")] public int Slot { get; set; }
        [JsonProperty("rid")] public string RequestId { get; set; }
        [JsonProperty("r")] public string Request { get; set; }
        [JsonProperty("c")] public string Certificate { get; set; }

        public override string ToString()
        {
            // Long values are cut down by Utils.TruncateString to their first and last four
            // characters so log lines stay short and do not carry whole certificates or requests.
            return "[u=" + UserName + ", " + String.Format("s={0}, ", Slot) + "kid=" + Utils.TruncateString(KeyId, 4, 4) + ", rid=" + Utils.TruncateString(RequestId, 4, 4) + ", r=" + Utils.TruncateString(Request, 4, 4) + ", c=" + Utils.TruncateString(Certificate, 4, 4) + "]";
        }

        /// <summary>
        /// Builds Russian text with CRLF line ends for a person to read. The certificate is
        /// described only when KeyId is set, and the request section is left out entirely when
        /// RequestId is null.
        /// </summary>
        public string ToText()
        {
            StringBuilder sb = new StringBuilder();
            sb.Append("Пользователь: " + UserName + "\r\n");
            sb.Append(String.Format("Слот: {0}\r\n", Slot));

            if (KeyId != null)
            {
                sb.Append("Ид сертификата: " + KeyId + "\r\n");

                if(Certificate != null)
                {
                    sb.Append("Сертификат:\r\n---------\r\n" + Certificate.Replace("\n", "\r\n") + "\r\n----------\r\n");
                }
                else
                {
                    sb.Append("Тело сертификата отсутствует\r\n");
                }
            }
            else
            {
                sb.Append("Сертификат отсутствует\r\n");
            }

            if (RequestId != null)
            {
                sb.Append("Ид запроса на сертификат: " + RequestId + "\r\n");
                if (Request != null)
                {
                    sb.Append("Запрос на сертификат:\r\n---------\r\n" + Request.Replace("\n", "\r\n") + "\r\n----------\r\n");
                }
                else
                {
                    sb.Append("Тело запроса на сертификат отсутствует\r\n");
                }
            }

            return sb.ToString();
        }
    };

    public class CryptoRegistry
    {
        /// <summary>
        /// The static constructor fills this with the Info of each provider whose Init succeeded,
        /// so ByName can only find those providers.
        /// </summary>
        public static Dictionary<CryptoProviderType, CryptoProviderInfo> CryptoProviders = new Dictionary<CryptoProviderType, CryptoProviderInfo>();

        /// <summary>
        /// Null until the static constructor lists the containers. It stays null if that
        /// constructor's try block throws before the assignment, because the exception is only
        /// logged.
        /// </summary>
        public static List<CryptoContainer> CryptoContainers;

        /// <summary>
        /// Maps configuration names to provider types; the Rutoken and JaCarta names differ from
        /// their enum member names.
        /// </summary>
        public static Dictionary<string, CryptoProviderType> Aliases = new Dictionary<string, CryptoProviderType>()
        {
            { "CryptoPro_40" , CryptoProviderType.CryptoPro_40 },
            { "MessagePro5" , CryptoProviderType.MessagePro5 },
            { "RT_ECP2" , CryptoProviderType.RutokenECP2 },
            { "JACARTA2" , CryptoProviderType.JaCarta2 },
            { "UKEP" , CryptoProviderType.UKEP },
        };

        /// <summary>
        /// Gives the concrete class for each provider type. CreateInstance builds it through
        /// Activator, which needs a public parameterless constructor, and the static constructor
        /// walks this map to build the provider list.
        /// </summary>
        private static Dictionary<CryptoProviderType, Type> Types = new Dictionary<CryptoProviderType, Type>()
        {
            { CryptoProviderType.CryptoPro_40, typeof(GARDELIX.CryptoProviders.CryptoPro.CryptoPro4) },
            { CryptoProviderType.MessagePro5, typeof(GARDELIX.CryptoProviders.MessagePro.MessagePro) },
            { CryptoProviderType.JaCarta2, typeof(Jacarta2) },
            { CryptoProviderType.RutokenECP2, typeof(RutokenECP2) },
            { CryptoProviderType.UKEP, typeof(GARDELIX.CryptoProviders.UKEP.UKEP) },
        };

        /// <summary>
        /// Cache of initialized providers; a provider whose Init throws is never stored here.
        /// </summary>
        private static Dictionary<CryptoProviderType, ICryptoProvider> Instances = new Dictionary<CryptoProviderType, ICryptoProvider>();

        /// <summary>
        /// Guards changes to CryptoContainers in the add, remove and offer methods; ByName and
        /// GetOrCreateContainer read without it.
        /// </summary>
        private static object locker;

        enum I 
        {
            ERR_UNKNOWN_PROVIDER,
        }

        private static readonly Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
        {
            { Language.RU, new Dictionary<I, string>()
                {
                    { I.ERR_UNKNOWN_PROVIDER, "Неизвестный тип криптопровайдера {0}" },
                }
            },
            { Language.EN, new Dictionary<I, string>()
                {
                    { I.ERR_UNKNOWN_PROVIDER, "Unknown crypto provider type {0}" },
                }
            },
        };
        /// <summary>
        /// NO_LANGUAGE falls back to the Russian text.
        /// </summary>
        private static string LS(I id) => strings[(LocalizableForm.language == Language.NO_LANGUAGE) ? Language.RU : LocalizableForm.language][id];


        static CryptoRegistry()
        {
            Shared.Log("static CryptoRegistry()");

            // Created before any other work, so the container methods can lock on it.
            locker = new object();

            try
            {
                foreach (var kvp in Types)
                {
                    ICryptoProvider prov = GetInstance(kvp.Key);
                    if (prov != null)
                    {
                        CryptoProviders.Add(kvp.Key, prov.Info);
                    }
                }

                CryptoContainers = CryptoContainer.EnumerateAll();
                Shared.Log(String.Format("Всего контейнеров: {0}", CryptoContainers.Count));
            }
            catch(Exception e)
            {
                Shared.Log(e);
            }
        }

        public static void AddCryptoContainer(CryptoContainer container)
        {
            lock (locker)
            {
                // Contains uses CryptoContainer equality, so a container equal to one already
                // listed is not added a second time.
                if (!CryptoContainers.Contains(container))
                {
                    CryptoContainers.Add(container);
                }
            }
        }

        public static void RemoveCryptoContainer(CryptoContainer container)
        {
            lock (locker)
            {
                // Destroy is called only for a container that was in the list.
                if (CryptoContainers.Contains(container))
                {
                    CryptoContainers.Remove(container);
                    container.Destroy();
                }
            }
        }

        public static CryptoProviderType ByName(string name)
        {
            // Exact, case-sensitive match on the Name in each provider's Info. Returns Unknown
            // when nothing matches, and that includes providers that failed to initialize.
            foreach (var x in CryptoProviders)
            {
                if (x.Value.Name.Equals(name))
                {
                    return x.Key;
                }
            }

            return CryptoProviderType.Unknown;
        }

        public static void OfferContainer(PhysicalToken token, string UserId, KeyMetadata metadata)
        {
            Shared.Log(String.Format("На токене {0}:{1} сейчас ключ UserId: {2}", token.Serial, metadata.Slot, UserId));

            lock (locker)
            {
                // first is true until the first container for this serial and slot is seen;
                // previous records that at least one such container exists.
                bool first = true;
                bool previous = false;
                List<CryptoContainer> old = new List<CryptoContainer>();

                // Duplicates are only collected in this loop, because removing from a List during
                // a foreach over it throws InvalidOperationException.
                foreach (var cont in CryptoContainers)
                {
                    if (cont.Serial == token.Serial && cont.Slot == metadata.Slot)
                    {
                        previous = true; // there is container for this slot
                        if (first)
                        {
                            first = false;
                            Shared.Log(String.Format("обновляю контейнер. данные токена: {0}, данные контейнера: {1}", metadata, cont));
                            cont.UpdateFromMetadata(metadata, UserId);
                        }
                        else
                        {
                            /* duplicate container */
                            Shared.Log(String.Format("Контейнер {0} - дубль.", cont));
                            old.Add(cont);
                        }
                    }
                }

                // Each duplicate is destroyed and then removed from the list.
                foreach (var cont in old)
                {
                    cont.Destroy();
                    CryptoContainers.Remove(cont);
                    Shared.Log(String.Format("Удален контейнер-дубль {0}", cont));
                }

                if (!previous)
                {
                  // Reached only when no container holds this serial and slot; the new container
                  // takes its provider type from the token's provider.
                  CryptoContainer newcont = new CryptoContainer(token.CryptoProvider.Info.Type, token.Serial, metadata.Slot);
                  // fill in values from the token
                  newcont.Certificate = Utils.Base64Decode(metadata.Certificate);
                  // Certificate and Request arrive base64-encoded in the metadata and are stored
                  // decoded.
                  newcont.Request = Utils.Base64Decode(metadata.Request);
                  newcont.UserId = UserId;
                  newcont.UserName = metadata.UserName;
                  Shared.Log("На этом компьютере нет такого ключа, создан новый контейнер для ключа " + newcont.KeyId + ", UserId " + UserId);

                  // check clone
                  {
                    CryptoContainer cloned = null;
                    Shared.Log("поиск УКЭП-клонов");
                    // This search runs before newcont is added, so it can only find an older
                    // container.
                    foreach (CryptoContainer cont in CryptoContainers) {
                      if (cont.Type == CryptoProviderType.UKEP && cont.KeyId == newcont.KeyId) {
                        cloned = cont;
                        Shared.Log("обнаружен наш контейнер, который был ранее распознан как УКЭП");
                        break;
                      }
                    }

                    // the container object should be persistent already to mess with contents
                    newcont.Persist();
                    CryptoContainers.Add(newcont);

                    if (cloned != null) {
                        // drop the clone from the list
                        Shared.Log("вычеркиваю УКЭП-клон нашего контейнера " + cloned.KeyId);
                        // The clone is only taken out of the list; unlike the duplicates above,
                        // Destroy is not called on it.
                        CryptoContainers.Remove(cloned);
                    }
                  }
                }
            }
        }

        internal static CryptoContainer GetOrCreateContainer(CryptoProviderType Type, string serial, KeyMetadata metadata, string userId)
        {
            // A match here also needs the same provider type and user id, which is stricter than
            // OfferContainer's serial-and-slot match. This search runs without the lock.
            foreach (var cont in CryptoContainers)
            {
                if (cont.Serial == serial && cont.Slot == metadata.Slot && cont.Type == Type && cont.UserId == userId)
                {
                    return cont;
                }
            }

            // The new container is only returned; it is neither added to CryptoContainers nor
            // persisted here.
            CryptoContainer c = new CryptoContainer(Type, serial, metadata.Slot);
            c.Certificate = Utils.Base64Decode(metadata.Certificate);
            c.Request = Utils.Base64Decode(metadata.Request);
            // Joins the enum member name, serial and slot. For example, serial 0042 in slot 1
            // gives "RutokenECP2:0042:1", which uses the enum name and not the alias "RT_ECP2".
            c.Location = String.Format("{0}:{1}:{2}", Enum.GetName(typeof(CryptoProviderType), Type), serial, metadata.Slot);
            c.UserName = metadata.UserName;
            c.UserId = userId;
            return c;
        }

        static ICryptoProvider CreateInstance(CryptoProviderType Type)
        {
            Type cpt = null;
            Types.TryGetValue(Type, out cpt);
            // An unmapped type throws a CryptoProviderException carrying the localized message.
            if (cpt == null)
            {
                throw new CryptoProviderException(String.Format(LS(I.ERR_UNKNOWN_PROVIDER), Type));
            }

            // Exceptions from the provider's constructor are not caught here, and GetInstance
            // passes them on to its caller.
            return (ICryptoProvider)Activator.CreateInstance(cpt);
        }

        public static ICryptoProvider GetInstance(CryptoProviderType Type)
        {
            ICryptoProvider prov = null;
            Instances.TryGetValue(Type, out prov);
            // A failed Init leaves the type out of the cache, so the next call creates and
            // initializes a fresh instance.
            if (prov == null)
            {
                prov = CreateInstance(Type);
                try
                {
                    prov.Init();
                    // Stored only after Init returns, so the cache never holds a provider that
                    // failed to initialize.
                    Instances.Add(Type, prov);
                }
                catch
                {
                    prov = null;
                }
            }

            return prov;
        }
    }

    /// <summary>
    /// Carries the inputs and crypto contexts of one password operation between steps; Dispose
    /// releases only the two password buffers.
    /// </summary>
    internal class PasswordContext
    {
        public string UserId;
        public bool NewPassword;
        public bool ChangePassword;
        public MaskedBuffer Password;
        public MaskedBuffer OldPassword;
        public CsrData csrData;
        public CryptoProviderType cryptoProviderType;
        public string UserName;
        public CryptoContext signingContext;
        public CryptoContext newKeyContext;
        public PhysicalToken token;
        public string Id;

        /// <summary>
        /// Disposes each buffer and clears its field, so calling Dispose a second time does
        /// nothing.
        /// </summary>
        public void Dispose()
        {
            if (Password != null)
            {
                Password.Dispose();
                Password = null;
            }

            if (OldPassword != null)
            {
                OldPassword.Dispose();
                OldPassword = null;
            }
        }
    }
}
