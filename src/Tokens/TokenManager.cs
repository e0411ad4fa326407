/*
 * Keeps the set of plugged-in hardware tokens, keyed by serial number, and tells registered
 * ITokenEvent listeners about tokens that appear or disappear. It creates its own MonitorThread
 * with itself as the IUSBEvent callback, so DevicesChanged runs on the monitor thread, and that
 * method is the only place that changes the token dictionary. Other threads read the dictionary
 * and change the listener list under the locker object, and Stop ends the monitor thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Threading;
using GARDELIX.CryptoProviders;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;

namespace GARDELIX.Tokens
{
    public class TokenManager : IUSBEvent
    {
        private MonitorThread monitor;

        /// <summary>
        /// Maps serial number to token; it is changed only in DevicesChanged, and each change takes
        /// locker.
        /// </summary>
        private Dictionary<string, PhysicalToken> tokens;

        public List<PhysicalToken> PluggedTokens
        {
            get
            {
                lock (locker)
                {
                    // Returns a copy, so callers can enumerate it while the monitor thread changes
                    // the dictionary.
                    return new List<PhysicalToken>(tokens.Values);
                }
            }
        }

        private List<ITokenEvent> tokenEventReceivers;
        private Object locker;

        public TokenManager(ITokenEvent tokenEventReceiver = null)
        {
            tokenEventReceivers = new List<ITokenEvent>();

            if (tokenEventReceiver != null)
                tokenEventReceivers.Add(tokenEventReceiver);

            tokens = new Dictionary<string, PhysicalToken>();
            locker = new Object();
            // The monitor is created last because its thread starts at once and may call
            // DevicesChanged, which needs tokens, locker and the listener list to exist.
            monitor = new MonitorThread(this);
        }

        // ========================================================
        // Реализация IUSBEvent, получать от MonitorThread 
        // информацию о том, что появился/убрался токен
        // ========================================================
        public void DevicesChanged(List<DeviceEnumerator.DeviceInfo> devicesAdded, List<DeviceEnumerator.DeviceInfo> devicesRemoved)
        {
            // ================================================
            // сначала получаем список токенов подключенных
            // ================================================
            Dictionary<string, CryptoProviderType> nowTokens = new Dictionary<string, CryptoProviderType>();
            // The device lists passed in are not used; after a one-second pause, every hardware
            // provider in CryptoRegistry is asked for the serials it sees, and the token set is
            // rebuilt from those.
            Thread.Sleep(1000);
            foreach (KeyValuePair<CryptoProviderType, CryptoProviderInfo> pair in CryptoRegistry.CryptoProviders)
            {
                if (pair.Value.Hardware)
                {
                    var provider = CryptoRegistry.GetInstance(pair.Key);

                    if (provider != null)
                    {
                        foreach (string serialNum in provider.Enumerate())
                        {
                            // A serial reported twice, even by two providers, makes Add throw
                            // ArgumentException.
                            nowTokens.Add(serialNum, pair.Key);
                        }
                    }
                }
            }
            // слушатели добавляются и удаляются из других потоков: оповещаем по копии списка
            List<ITokenEvent> receivers;
            lock (locker)
            {
                receivers = new List<ITokenEvent>(tokenEventReceivers);
            }
            {
                // ============================================================
                // добавляем коллекцию неизвестных токенов, если они еще не 
                // в коллекции и сообщаем об этом наружу
                // ============================================================
                List<string> removed = new List<string>();
                // Tokens whose serial is no longer reported are collected first and removed
                // afterwards, because the dictionary cannot change while it is being enumerated.
                foreach (KeyValuePair<string, PhysicalToken> pair in tokens)
                {
                    if (!nowTokens.ContainsKey(pair.Key))
                    {
                        removed.Add(pair.Key);
                    }
                }
                foreach (string serialNum in removed)
                {
                    // Each removed token is taken out under the lock and then announced to the
                    // copied listeners outside it.
                    PhysicalToken token = tokens[serialNum];
                    lock (locker)
                    {
                        tokens.Remove(serialNum);
                    }
                    foreach (ITokenEvent receiver in receivers)
                    {
                        if (receiver != null) receiver.TokenRemoved(token);
                    }
                }

                // Every reported serial not yet known then becomes a new PhysicalToken, e.g. known
                // {A, B} and reported {B, C} remove A, add C and leave B alone. Building the token
                // reads and may save its metadata outside the lock; only the insertion takes the
                // lock.
                foreach (KeyValuePair<string, CryptoProviderType> pair in nowTokens)
                {
                    if (!tokens.ContainsKey(pair.Key))
                    {
                        var provider = CryptoRegistry.GetInstance(pair.Value);

                        if (provider != null)
                        {
                            PhysicalToken tok = new PhysicalToken(provider, pair.Key);
                            lock (locker)
                            {
                                tokens.Add(pair.Key, tok);
                            }
                            foreach (ITokenEvent receiver in receivers)
                            {
                                if (receiver != null) receiver.TokenInserted(tok);
                            }
                        }
                        else
                        {
                            // A provider type with no instance is only logged, so its serial stays
                            // unknown and is tried again at the next device change.
                            Shared.Log(String.Format("Неподдерживаемый криптопровайдер {0}", pair.Value));
                        }
                    }
                }
            }
        }

        public void AddTokenEventListener(ITokenEvent listener)
        {
            lock (locker)
            {
                // Null and duplicate listeners are ignored, so each listener is notified at most
                // once per event.
                if (listener != null && !tokenEventReceivers.Contains(listener))
                {
                    tokenEventReceivers.Add(listener);
                }
            }
        }
        public void RemoveTokenEventListener(ITokenEvent listener)
        {
            lock (locker)
            {
                if (listener != null && tokenEventReceivers.Contains(listener))
                {
                    tokenEventReceivers.Remove(listener);
                }
            }
        }

        /// <summary>
        /// Returns null for a serial that is not plugged in.
        /// </summary>
        public PhysicalToken GetPhysicalToken(string serial)
        {
            lock (locker)
            {
                PhysicalToken token;
                if (tokens.TryGetValue(serial, out token))
                {
                    return token;
                }
            }

            return null;
        }

        // =======================================================
        // Функции, управляющие TokenManager 
        //
        // - Stop - остановить все потоки TokenManager
        // =======================================================
        public void Stop()
        {
            // Blocks until the monitor thread has handled the stop request and exited.
            monitor.Stop();
        }

    }
}
