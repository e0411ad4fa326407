/*
 * Runs a background thread that polls the system for USB devices whose descriptions match a fixed
 * list of token and reader names, and reports additions and removals through the IUSBEvent
 * callback. The thread owns the table of known devices and drives both the periodic scan and a
 * request queue. Other threads reach it only by adding Event items to the blocking queue, either
 * to stop it or to ask for the device list, so every callback runs on the monitor thread.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace GARDELIX.Tokens
{
    // ======================================================================
    // Устройство, которое должен реализовать владелец монитора для обработки 
    // получаемых от него событий
    // ======================================================================
    interface IUSBEvent
    {
        /// <summary>
        /// Текущие подключенные к компьютеру токены
        /// </summary>
        void DevicesChanged(List<DeviceEnumerator.DeviceInfo> devicesAdded, List<DeviceEnumerator.DeviceInfo> devicesRemoved);
    }

    // ==================================================
    // класс для работы с системным монитором, который 
    // следит за текущими подключенными к компу токенами
    // ==================================================
    internal class MonitorThread
    {
        /// <summary>
        /// The worker thread, started by the constructor and joined by Stop.
        /// </summary>
        private Thread thread;
        /// <summary>
        /// Requests for the worker thread; Stop and GetUSBDevices add to it, and only ThreadFunc
        /// takes from it.
        /// </summary>
        private BlockingCollection<Event> queue;

        /// <summary>
        /// Known devices, instanceId to busDescription; only ProcessUSBWatch reads and writes it,
        /// and that runs on the worker thread.
        /// </summary>
        private Dictionary<string, string> usbTokens;

        private IUSBEvent usbEvent;
        /// <summary>
        /// Set by the worker thread after the first scan and its callbacks have run.
        /// </summary>
        public bool ready;

        // ================================================
        // запуск потока, который опрашивает подключенные
        // токены
        // ================================================
        public MonitorThread(IUSBEvent usbCallback = null)
        {
            queue = new BlockingCollection<Event>();

            usbEvent = usbCallback;
            usbTokens = new Dictionary<string, string>();

            // Every field is assigned before the thread starts, because ThreadFunc uses them at
            // once.
            thread = new Thread(ThreadFunc);
            thread.Start(this);
        }

        // ================================================
        // фоновая обработка событий от системного монитора
        // ================================================
        void ProcessUSBWatch()
        {
            // The current scan is compared with usbTokens. A device whose instanceId is unknown
            // counts as new and is recorded at once; a known device counts as removed when no
            // entry of the scan equals a DeviceInfo rebuilt from its stored instanceId and
            // busDescription.
            List<DeviceEnumerator.DeviceInfo> currentDevices = DeviceEnumerator.GetInfo(new List<string>() { "Rutoken ECP", "JaCarta", "SafeTouch Rutoken ECP", "SafeTouch JaCarta", "CCID USB Reader", "Virtual USB CCID" });
            List<DeviceEnumerator.DeviceInfo> newDevices = new List<DeviceEnumerator.DeviceInfo>();
            List<DeviceEnumerator.DeviceInfo> removedDevices = new List<DeviceEnumerator.DeviceInfo>();

            foreach (DeviceEnumerator.DeviceInfo device in currentDevices)
            {
                if (!usbTokens.ContainsKey(device.instanceId))
                {
                    // добавляем
                    usbTokens.Add(device.instanceId, device.busDescription);
                    newDevices.Add(device);
                }
            }
            foreach (KeyValuePair<string, string> usbKeyValuePair in usbTokens)
            {
                DeviceEnumerator.DeviceInfo device = new DeviceEnumerator.DeviceInfo { instanceId = usbKeyValuePair.Key, busDescription = usbKeyValuePair.Value };
                if (!currentDevices.Contains(device))
                {
                    // удаляем
                    removedDevices.Add(device);
                }
            }

            // Removals are applied only after the loop over usbTokens ends, because changing a
            // Dictionary while enumerating it throws InvalidOperationException.
            foreach (DeviceEnumerator.DeviceInfo device in removedDevices)
            {
                // Устройство отключилось, удаляем его из списка
                usbTokens.Remove(device.instanceId);
            }

            // The callback fires only when something changed, e.g. one token plugged in and
            // nothing unplugged gives lists of 1 and 0 entries.
            if (newDevices.Count + removedDevices.Count > 0 && usbEvent != null)
            {
                usbEvent.DevicesChanged(newDevices, removedDevices);
            }
        }


        // ==============================================
        // статическая функция, в которой выполняется 
        // функция потока монитора.  Статическая функция
        // принимает в качестве параметра класс 
        // монитора (для доступа к родительскому потоку)
        // ==============================================
        private static void ThreadFunc(Object data)
        {
            Thread.CurrentThread.Name = "MonitorThread";
            MonitorThread th = (MonitorThread)data;


            // The first scan reports every matching device as added. The call with two empty lists
            // follows regardless, so the receiver is notified once at start-up even when no device
            // matches.
            th.ProcessUSBWatch();
            if (th.usbEvent != null)
                th.usbEvent.DevicesChanged(new List<DeviceEnumerator.DeviceInfo>(), new List<DeviceEnumerator.DeviceInfo>());
            th.ready = true;

            Stopwatch sw = new Stopwatch();
            sw.Start();

            Boolean done = false;
            while (!done)
            {
                Event e;
                // TryTake waits at most 100 ms, and only a timeout can lead to a rescan, which
                // runs once more than 500 ms have passed since the last one; an idle monitor
                // therefore rescans roughly every 500 to 600 ms. Handling a request does not
                // restart the stopwatch, and while requests keep arriving no scan runs.
                if (th.queue.TryTake(out e, 100))
                {
                    switch (e.Kind)
                    {
                        case EventType.EVENT_STOP:
                            done = true;
                            break;
                        case EventType.EVENT_DEVICE:
                            List<String> Tokens = th.GetDevices();
                            e.Result = Tokens;
                            break;
                        default:
                            // Inside the switch, continue restarts the while loop, so an unknown
                            // event is skipped.
                            continue;
                    }
                }
                else
                {
                    if (sw.IsRunning)
                    {
                        if (sw.ElapsedMilliseconds > 500 && th.usbEvent != null)
                        {
                            th.ProcessUSBWatch();
                            sw.Restart();
                        }
                    }
                }
            }
        }


        // =====================================================
        // функции, выполняемые в основном потоке. 
        //
        // - Stop - остановить поток, дождаться его завершения
        // =====================================================
        public void Stop()
        {
            Shared.Log("stopping monitor thread");

            // The stop event is queued behind any earlier requests, which are handled first; Join
            // then blocks the caller until the loop has exited.
            queue.Add(Event.Stop);
            thread.Join();

            Shared.Log("monitor thread stopped");

        }

        /// <summary>
        /// Получить текущий список подключенных USB токенов. 
        /// </summary>
        public List<string> GetUSBDevices()
        {
            // A new lock object on each call ties this request to this waiting caller; the result
            // is read from the same Event after Wait returns.
            Object lockObject = new Object();
            Event ev = new Event(EventType.EVENT_DEVICE, lockObject);

            // the request is queued under the lock, so its answer cannot come before the wait
            lock (lockObject)
            {
                queue.Add(ev);
                Monitor.Wait(lockObject);
            }
            return (List<string>)ev.Result;
        }

        private List<String> GetDevices()
        {
            List<string> Tokens = new List<string>();
            return Tokens;
        }
    }
}
