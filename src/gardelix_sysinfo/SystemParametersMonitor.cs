/*
 * Probes four system conditions and packs them into one bit mask: 8 for an enabled antivirus, 4
 * for no pending hotfix, 2 for an update service that is not disabled, and 1 for no remote
 * session. GetSystemParameters runs every check on each call and ORs the results. All four set
 * gives 15, and antivirus off under a remote session gives 6. The WMI and service checks catch
 * their own exceptions and leave their bit clear on failure.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace GARDELIX.gardelix_sysinfo
{
    public static class SystemParametersMonitor
    {
        /// <summary>
        /// A shared static result, reset at the start of every GetSystemParameters call.
        /// </summary>
        private static long _resultBitMask;

        private const string TerminalServerKey = @"SYSTEM\CurrentControlSet\Control\Terminal Server\";
        private const string GlassSessionId = "GlassSessionId";
        /// <summary>
        /// GetSystemMetrics index that is nonzero when the process runs in a remote session.
        /// </summary>
        private const int SmRemoteSession = 0x1000;

        private const string WindowsUpdateCenterServiceName = "wuauserv";
        private const string WindowsDefenderServiceName = "WinDefend";

        /// <summary>
        /// These two exact productState values count as an enabled antivirus, and so does any
        /// state whose scanner byte has the "on" flag and whose signature byte is "up to date".
        /// </summary>
        private const int ProductStateDefenderEnabled = 266240;
        private const int ProductStateDefenderEnabledWithoutExclude = 393472;
        private const int ProductStateScannerOn = 0x1000;
        /// <summary>
        /// The low byte of productState; the rule above requires it to be zero.
        /// </summary>
        private const int ProductStateSignaturesOutdated = 0xFF;

        /// <summary>
        /// Bit values returned by the checks and combined in GetSystemParameters.
        /// </summary>
        private const long StatusSystemAvEnabled = 8;
        private const long StatusSystemOsUpdateActual = 4;
        private const long StatusSystemOsUpdateEnabled = 2;
        private const long StatusSystemNoRemoteSession = 1;

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();

        [DllImport("kernel32.dll")]
        private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

        private static long IsAntivirusEnabled()
        {
            try
            {
                using (var searcher = new ManagementObjectSearcher("root\\SecurityCenter2", "SELECT * FROM AntiVirusProduct"))
                using (ManagementObjectCollection collection = searcher.Get())
                {
                    // Materialized so every object can be disposed in the finally block, even when
                    // Any stops at the first match; no products gives 0.
                    List<ManagementBaseObject> products = collection.Cast<ManagementBaseObject>().ToList();
                    try
                    {
                        return products.Any(x =>
                        {
                            // A missing or non-numeric productState throws here; the objects are
                            // disposed first, then the outer catch returns 0.
                            int state = int.Parse(x["productState"].ToString());
                            return state == ProductStateDefenderEnabled || state == ProductStateDefenderEnabledWithoutExclude
                                || ((state & ProductStateScannerOn) != 0 && (state & ProductStateSignaturesOutdated) == 0);
                        })
                            ? StatusSystemAvEnabled
                            : 0;
                    }
                    finally
                    {
                        products.ForEach(x => x.Dispose());
                    }
                }
            }
            catch
            {
                return 0;
            }
        }

        private static long IsOsUpdateActual()
        {
            // Hotfixes with no install date are taken as pending; any such row clears the "updates
            // actual" bit. A WMI failure leaves the bit clear.
            try
            {
                using (var searcher = new ManagementObjectSearcher(@"SELECT * FROM Win32_QuickFixEngineering WHERE HotFixID LIKE 'KB%' AND InstalledOn is NULL"))
                using (var collection = searcher.Get())
                    return collection.Count == 0 ? StatusSystemOsUpdateActual : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static long IsUpdateSystemOsActive()
        {
            // Manual and Automatic start types both count as enabled; only Disabled clears the
            // bit. A missing service throws from StartType and leaves the bit clear.
            try
            {
                using (ServiceController WSUS = new ServiceController(WindowsUpdateCenterServiceName))
                    return WSUS.StartType != ServiceStartMode.Disabled ? StatusSystemOsUpdateEnabled : 0;
            }
            catch
            {
                return 0;
            }
        }

        private static long HasNoActiveRemoteSession()
        {
            var appearsActive = false;

            // A nonzero metric alone is enough to treat the session as remote.
            if (GetSystemMetrics(SmRemoteSession) != 0)
            {
                appearsActive = true;
            }
            else
            {
                using (var key = Registry.LocalMachine.OpenSubKey(TerminalServerKey))
                {
                    // Otherwise the process's session is compared with the GlassSessionId value,
                    // and a different session counts as remote.
                    var glassSessionId = key?.GetValue(GlassSessionId);

                    // A missing key or value, a value that does not parse, or a failed session
                    // lookup leaves appearsActive false, so the bit is set.
                    if (glassSessionId != null &&
                        uint.TryParse(glassSessionId.ToString(), out uint sessionId) &&
                        ProcessIdToSessionId(GetCurrentProcessId(), out uint currentSessionId))
                    {
                        appearsActive = currentSessionId != sessionId;
                    }
                }
            }

            return appearsActive ? 0 : StatusSystemNoRemoteSession;
        }

        public static long GetSystemParameters()
        {
            _resultBitMask = 0x0;
            // Each check returns either its own bit or 0, so ORing them cannot disturb the other
            // bits.
            _resultBitMask |= IsAntivirusEnabled() | IsOsUpdateActual() | IsUpdateSystemOsActive() | HasNoActiveRemoteSession();
            return _resultBitMask;
        }
    }
}
