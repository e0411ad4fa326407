/*
 * Keeps one signing-key container in memory and mirrors it to a per-user registry key named by its
 * Id. A new container gets a fresh GUID and is written only by Persist, PersistConfig or
 * UpdateFromMetadata. EnumerateAll rebuilds objects from every subkey whose stored provider type
 * parses and is registered. The Request and Certificate setters keep RequestId and KeyId as
 * fingerprints of the bytes, while the loader and UpdateFromMetadata also assign those ids
 * directly. PersistBytes, ReadBytes, ItemExists and RemoveItem handle extra named values in the
 * same key, and Destroy deletes the key.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using GARDELIX.Data;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.CryptoProviders
{
    /// <summary>
    /// One signing-key container record. Each one lives under HKCU
    /// Software\GARDELIX\Containers\{Id}, with each property stored as a value of the same name.
    /// </summary>
    public class CryptoContainer
    {
        /// <summary>
        /// Backing arrays of Request and Certificate; set them through the properties so that
        /// RequestId and KeyId are recomputed from the bytes.
        /// </summary>
        byte[] bRequest, bCertificate;

        public string Id { get; private set; }
        public CryptoProviderType Type { get; private set; }
        public string Serial { get; set; }
        /// <summary>
        /// Stored as a registry integer and unboxed back as int by EnumerateAll; Jacarta2 builds
        /// key selectors such as slot[2][new] from it.
        /// </summary>
        public int Slot { get; private set; }
        public string Location { get; set; }
        public string UserId { get; set; }
        public string UserName { get; set; }
        public string Organization { get; set; }
        /// <summary>
        /// Set to the fingerprint of Certificate by that property's setter, but also assigned
        /// straight from the registry or from metadata, so it can exist without a certificate.
        /// </summary>
        public string KeyId { get; private set; }
        /// <summary>
        /// Set to the fingerprint of Request by that property's setter, but also assigned directly
        /// by EnumerateAll and UpdateFromMetadata.
        /// </summary>
        public string RequestId { get; private set; }
        public byte[] Request
        {
            get
            {
                return bRequest;
            }
            set
            {
                bRequest = value;
                // Null clears the id; any array, even an empty one, gets a fingerprint from
                // Utils.Fingerprint.
                RequestId = value == null ? null : Utils.Fingerprint(value);
            }
        }
        public byte[] Certificate
        {
            get
            {
                return bCertificate;
            }
            set
            {
                bCertificate = value;
                KeyId = value == null ? null : Utils.Fingerprint(value);
            }
        }
        /// <summary>
        /// Used by EnumerateAll's object initializer, which sets Id and the other private-set
        /// properties from stored values instead of making a new GUID.
        /// </summary>
        private CryptoContainer() { }
        public CryptoContainer(CryptoProviderType type, string serial, int slot)
        {
            // A fresh GUID string becomes the registry subkey name, so every new container gets
            // its own key; nothing is written until a persist call.
            Id = Guid.NewGuid().ToString();
            Type = type;
            Serial = serial;
            Slot = slot;
            Shared.Log($"Создаю новый контейнер ({Id}, {type}, {serial}, {slot})");
        }
        /// <summary>
        /// A container of a token that is not bound to a slot; slot -1 keeps it from being persisted.
        /// </summary>
        public CryptoContainer(CryptoProviderType type, string serial) : this(type, serial, -1) { }
        /// <summary>
        /// Reads every subkey under Containers and returns one container for each subkey whose
        /// CryptoProviderType parses, ignoring case, to a provider present in
        /// CryptoRegistry.CryptoProviders; other subkeys are skipped without a message. An empty
        /// root yields an empty list.
        /// </summary>
        public static List<CryptoContainer> EnumerateAll()
        {
            Shared.Log("Поиск наших криптоконтейнеров");
            List<CryptoContainer> result = new List<CryptoContainer>();
            string orgRegRoot = @"Software\GARDELIX\Containers";
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                // CreateSubKey rather than OpenSubKey, so the root is created on first run and is
                // not null here.
                using (RegistryKey rkorg = rkcurrent.CreateSubKey(orgRegRoot))
                {
                    foreach (string containerId in rkorg.GetSubKeyNames())
                    {
                        using (RegistryKey rkcontainer = rkorg.OpenSubKey(containerId))
                        {
                            CryptoProviderType tokenType;
                            // A missing CryptoProviderType value casts to null, and TryParse
                            // returns false on null, so such an entry is skipped instead of
                            // throwing.
                            if (Enum.TryParse((string)rkcontainer.GetValue("CryptoProviderType"), true, out tokenType) && CryptoRegistry.CryptoProviders.ContainsKey(tokenType))
                            {
                                // Certificate and Request are assigned before KeyId and RequestId,
                                // so the stored ids win over what their setters compute: a key id
                                // kept without a certificate (PersistConfig) stays. Slot is unboxed
                                // directly, so an entry without a DWORD Slot value throws and ends
                                // the whole enumeration.
                                var container = new CryptoContainer()
                                {
                                    Id = containerId,
                                    Type = tokenType,
                                    Serial = (string)rkcontainer.GetValue("Serial"),
                                    Slot = (int)rkcontainer.GetValue("Slot"),
                                    UserId = (string)rkcontainer.GetValue("UserId"),
                                    UserName = (string)rkcontainer.GetValue("UserName"),
                                    Organization = (string)rkcontainer.GetValue("Organization"),
                                    Certificate = (byte[])rkcontainer.GetValue("Certificate"),
                                    Request = (byte[])rkcontainer.GetValue("Request"),
                                    KeyId = (string)rkcontainer.GetValue("KeyId"),
                                    Location = (string)rkcontainer.GetValue("Location"),
                                    RequestId = (string)rkcontainer.GetValue("RequestId")
                                };
                                // Parsed only to log the validity dates; with no certificate both
                                // dates print as empty text.
                                CertificateParser certificate = container.Certificate == null ?
                                   null : new CertificateParser(container.Certificate);
                                Shared.Log("добавляю наш контейнер " + container.Id + ":" + container.UserName + ":" + container.UserId + ":" + (container.KeyId ?? "null") + ":" + certificate?.NotBefore.ToString("yyyyMMdd") + "-" + certificate?.NotAfter.ToString("yyyyMMdd"));
                                result.Add(container);
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Same containers keyed by Id; registry subkey names are unique, so Add never meets a
        /// duplicate key.
        /// </summary>
        public static Dictionary<string, CryptoContainer> EnumerateAllDict()
        {
            Dictionary<string, CryptoContainer> result = new Dictionary<string, CryptoContainer>();
            List<CryptoContainer> containers = EnumerateAll();
            foreach (CryptoContainer container in containers)
            {
                result.Add(container.Id, container);
            }
            return result;
        }
        /// <summary>
        /// Writes a raw value under this container's key, creating the key if needed; a byte array
        /// is stored as a binary value. Unlike Persist, it runs for any Slot.
        /// </summary>
        public void PersistBytes(string itemName, byte[] bytes)
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.CreateSubKey(orgRegRoot))
                {
                    rkorg.SetValue(itemName, bytes);
                }
            }
        }
        /// <summary>
        /// Returns null when the container key or the value is missing; a value stored as another
        /// type makes the cast throw.
        /// </summary>
        public byte[] ReadBytes(string itemName)
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.OpenSubKey(orgRegRoot))
                {
                    return rkorg == null ? null : (byte[])rkorg.GetValue(itemName);
                }
            }
        }
        /// <summary>
        /// True only when a value with exactly this name is listed; a missing container key gives
        /// false.
        /// </summary>
        public bool ItemExists(string itemName)
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.OpenSubKey(orgRegRoot, true))
                {
                    return rkorg == null ? false : Array.IndexOf(rkorg.GetValueNames(), itemName) > -1;
                }
            }
        }
        /// <summary>
        /// Deleting an absent value, or deleting from an absent key, does nothing.
        /// </summary>
        public void RemoveItem(string itemName)
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.OpenSubKey(orgRegRoot, true))
                {
                    if (rkorg != null)
                    {
                        rkorg.DeleteValue(itemName, false);
                    }
                }
            }
        }
        /// <summary>
        /// Deletes the whole container key with all its values. Any failure, such as a missing key
        /// or a key that has subkeys, is swallowed, so Destroy can be called more than once.
        /// </summary>
        public void Destroy()
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                try
                {
                    rkcurrent.DeleteSubKey(orgRegRoot);
                }
                catch
                {
                }
            }
        }
        /// <summary>
        /// Writes every property to the container key, creating the key if needed; each null string
        /// or array removes its value, so a later EnumerateAll reads it back as null.
        /// </summary>
        public void Persist()
        {
            if (Slot < 0)
            {
                Shared.Log("Попытка сохранить fakeContext");
                return;
            }
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.CreateSubKey(orgRegRoot))
                {
                    if (rkorg != null)
                    {
                        // Null identity values delete their value, as the other properties below do.
                        if (Serial != null) rkorg.SetValue("Serial", Serial); else rkorg.DeleteValue("Serial", false);
                        // Slot is always written as an integer, the form that EnumerateAll
                        // unboxes.
                        rkorg.SetValue("Slot", Slot);
                        if (UserId != null) rkorg.SetValue("UserId", UserId); else rkorg.DeleteValue("UserId", false);
                        if (UserName != null) rkorg.SetValue("UserName", UserName); else rkorg.DeleteValue("UserName", false);
                        rkorg.SetValue("CryptoProviderType", Type);
                        if (Organization != null)
                        {
                            rkorg.SetValue("Organization", Organization);
                        }
                        else
                        {
                            rkorg.DeleteValue("Organization", false);
                        }
                        if (KeyId != null)
                        {
                            rkorg.SetValue("KeyId", KeyId);
                        }
                        else
                        {
                            rkorg.DeleteValue("KeyId", false);
                        }
                        if (Location != null)
                        {
                            rkorg.SetValue("Location", Location);
                        }
                        else
                        {
                            rkorg.DeleteValue("Location", false);
                        }
                        if (RequestId != null)
                        {
                            rkorg.SetValue("RequestId", RequestId);
                        }
                        else
                        {
                            rkorg.DeleteValue("RequestId", false);
                        }
                        if (Request != null)
                        {
                            rkorg.SetValue("Request", Request);
                        }
                        else
                        {
                            rkorg.DeleteValue("Request", false);
                        }
                        if (Certificate != null)
                        {
                            rkorg.SetValue("Certificate", Certificate);
                        }
                        else
                        {
                            rkorg.DeleteValue("Certificate", false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Writes identity from a KeyConfig rather than from this object: UserId, UserName, KeyId,
        /// provider type and Location come from config, and Serial, Slot and Certificate come from
        /// the container. Organization, Request and RequestId are left as stored. Unlike Persist,
        /// it does not check Slot.
        /// </summary>
        public void PersistConfig(KeyConfig config)
        {
            string orgRegRoot = @"Software\GARDELIX\Containers\" + Id;
            using (RegistryKey rkcurrent = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
            {
                using (RegistryKey rkorg = rkcurrent.CreateSubKey(orgRegRoot))
                {
                    if (rkorg != null)
                    {
                        // Serial and config.UserId are set without a null check;
                        // RegistryKey.SetValue throws ArgumentNullException on a null value, so
                        // both must be non-null here.
                        rkorg.SetValue("Serial", Serial);
                        rkorg.SetValue("Slot", Slot);
                        rkorg.SetValue("UserId", config.UserId);
                        if (config.UserName != null) rkorg.SetValue("UserName", config.UserName); else rkorg.DeleteValue("UserName", false);
                        if (config.KeyId != null) rkorg.SetValue("KeyId", config.KeyId); else rkorg.DeleteValue("KeyId", false);
                        // The stored type is the config's, which can differ from this object's
                        // Type; EnumerateAll later uses the stored one.
                        rkorg.SetValue("CryptoProviderType", config.KeyCryptoProviderType);
                        if (config.KeyLocation != null)
                        {
                            rkorg.SetValue("Location", config.KeyLocation);
                        }
                        else
                        {
                            rkorg.DeleteValue("Location", false);
                        }
                        if (Certificate != null)
                        {
                            rkorg.SetValue("Certificate", Certificate);
                        }
                        else
                        {
                            rkorg.DeleteValue("Certificate", false);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Copies key metadata into the container and saves it. The Request and Certificate setters
        /// run after KeyId and RequestId are assigned, so whenever Base64Decode hands them a
        /// non-null array, the fingerprint they compute replaces metadata.KeyId and the Request
        /// text placed in RequestId.
        /// </summary>
        public void UpdateFromMetadata(KeyMetadata metadata, string strUserId)
        {
            KeyId = metadata.KeyId;
            RequestId = metadata.Request;
            Request = Utils.Base64Decode(metadata.Request);
            Certificate = Utils.Base64Decode(metadata.Certificate);
            // A null strUserId keeps the current UserId.
            UserId = strUserId ?? UserId;
            UserName = metadata.UserName;
            // Persist writes nothing when Slot is negative, so an unbound container is only
            // updated in memory.
            Persist();
        }
        /// <summary>
        /// Builds a one-line form for logs. KeyId, RequestId and the Base64 text of Request and
        /// Certificate go through Utils.TruncateString with 4 and 4, and a null array passes null
        /// to it.
        /// </summary>
        public override string ToString()
        {
            return $"[id={Id}, tp={Type}, sr={Serial}, sl={Slot}, " +
                   $"loc={Location}, uid={UserId}, u={UserName}, o={Organization} " +
                   $"kid={Utils.TruncateString(KeyId, 4, 4)}, rid={Utils.TruncateString(RequestId, 4, 4)}, " +
                   $"r={Utils.TruncateString(Request != null ? Convert.ToBase64String(Request) : null, 4, 4)}" +
                   $"c={Utils.TruncateString(Certificate != null ? Convert.ToBase64String(Certificate) : null, 4, 4)}]";
        }
    }
}
