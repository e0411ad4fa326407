/*
 * Caches one masked password copy per user id, each expiring five minutes after it is stored.
 * PasswordCache guards its dictionary with a single lock. Each PasswordCacheEntry owns its copy
 * and disposes it either on Kill or on expiry, which is detected only when the Password getter is
 * read. CheckEntries drops entries whose Password has become null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using GARDELIX.Data;
using GARDELIX.Forms;
using GARDELIX.CryptoProviders;
using GARDELIX.Passwords;
using System.Windows.Forms;

namespace GARDELIX.Passwords
{
    //Кеш паролей пользователей хранит пароли пользователей 5 минут после сохранения пароля.
    public class PasswordCache
    {
        private Dictionary<string, PasswordCacheEntry> cache;
        private object locker;

        public PasswordCache()
        {
            cache = new Dictionary<string, PasswordCacheEntry> ();
            locker = new Object ();
        }

        /// <summary>
        /// Returns the entry's own buffer, not a copy. The result is null both for an unknown id
        /// and for an expired entry.
        /// </summary>
        public MaskedBuffer GetPassword(string UserId)
        {
            lock (locker) {
                PasswordCacheEntry pce;
                if (cache.TryGetValue (UserId, out pce)) {
                    return pce.Password;
                }
                return null;
            }
        }

        public void StorePassword(string UserId, MaskedBuffer Password)
        {
            lock (locker) {
                // Storing an equal password keeps the existing entry and its timer unchanged. A
                // different password is evicted first, and so is an expired entry, because its
                // Password is null and Compare returns false. Without the eviction, Add would
                // throw on the duplicate key.
                if (cache.ContainsKey (UserId)) {
                    var cachedPassword = cache [UserId].Password;
                    if (!Password.Compare (cachedPassword))
                        Evict (UserId);
                    else
                        return;
                }
                cache.Add (UserId, new PasswordCacheEntry (Password));
            }
        }

        public void CheckEntries()
        {
            lock (locker) {
                var toRemove = new List<string> ();
                // Reading Password here is what disposes an expired copy. Keys are collected first
                // because a dictionary cannot be changed while it is enumerated.
                foreach (var item in cache) {
                    if (item.Value.Password == null)
                        toRemove.Add (item.Key);
                }
                foreach (var s in toRemove)
                    cache.Remove (s);
            }
        }

        public void Evict(string UserId)
        {
            lock (locker) {
                if (cache.ContainsKey (UserId)) {
                    cache [UserId].Kill ();
                    cache.Remove (UserId);
                }
            }
        }
    }

    public class PasswordCacheEntry
    {
        const long MAX_PRECACHE_TIME = 5L * 60L * 1000L;

        Stopwatch timer;
        MaskedBuffer password;

        public PasswordCacheEntry(MaskedBuffer Password)
        {
            // The entry keeps a private copy, so the caller may dispose its own buffer.
            password = Password.Copy ();
            timer = new Stopwatch ();
            timer.Start ();
        }

        public MaskedBuffer Password
        {
            get {
                if ((!timer.IsRunning) || (password == null))
                    return null;
                if (timer.ElapsedMilliseconds > MAX_PRECACHE_TIME) {
                    timer.Stop ();
                    if (password != null)
                        password.Dispose ();
                    password = null;
                }

                return password;
            }
        }

        public void Kill()
        {
            timer.Stop ();
            if (password != null) {
                password.Dispose ();
            }
        }
    }
}
