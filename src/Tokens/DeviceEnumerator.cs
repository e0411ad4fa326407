/*
 * Lists USB-enumerated devices that are present now, using SetupAPI through P/Invoke. GetInfo
 * opens a device information set and walks it by index until enumeration fails. For each device it
 * reads the instance ID and the bus-reported description through the two private helpers, and
 * keeps the devices whose description is in the filter. The property key for the description is
 * built once in the static constructor. The set handle is released in a finally block, even if a
 * step throws.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace GARDELIX.Tokens
{
    public class DeviceEnumerator
    {
        /// <summary>
        /// Mirrors the native structure with sequential layout; Reserved is pointer-sized, so the
        /// struct size differs between 32-bit and 64-bit processes, and cbSize must be computed at
        /// run time.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct SP_DEVINFO_DATA
        {
            public int cbSize;
            public Guid ClassGuid;
            public int DevInst;
            public UIntPtr Reserved;
        }

        /// <summary>
        /// Either field holds "&lt;unknown&gt;" when its property could not be read.
        /// </summary>
        public struct DeviceInfo
        {
            public string instanceId;
            public string busDescription;
        }

        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern IntPtr SetupDiGetClassDevsW(IntPtr gClass, IntPtr iEnumerator, IntPtr hParent, uint nFlags);

        [DllImport(@"setupapi.dll")]
        private static extern bool SetupDiEnumDeviceInfo(IntPtr DeviceInfoSet, int MemberIndex, ref SP_DEVINFO_DATA DeviceInterfaceData);

        [DllImport(@"setupapi.dll")]
        private static extern int SetupDiDestroyDeviceInfoList(IntPtr DeviceInfoSet);


        /// <summary>
        /// Fills the caller's fixed-size buffer, and requiredSize reports the byte count of the
        /// value, terminator included.
        /// </summary>
        [DllImport(@"setupapi.dll", SetLastError = true)]
        private static extern bool SetupDiGetDevicePropertyW
            (IntPtr deviceInfoSet,
                [In] ref SP_DEVINFO_DATA DeviceInfoData,
                [In] ref DEVPROPKEY propertyKey,
                out uint propertyType,
                byte[] propertyBuffer,
                uint propertyBufferSize,
                out uint requiredSize,
                uint flags);

        /// <summary>
        /// Property key passed to native code by reference: a format GUID plus a property id.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DEVPROPKEY
        {
            public Guid fmtid;
            public uint pid;
        };

        /// <summary>
        /// ANSI variant; calling it with a zero buffer and size 0 reports the length needed.
        /// </summary>
        [DllImport("setupapi.dll", SetLastError = true)]
        static extern bool SetupDiGetDeviceInstanceIdA(
                        IntPtr deviceInfoSet,
                        [In] ref SP_DEVINFO_DATA DeviceInfoData,
                        [In] IntPtr DeviceInstanceId,
                        [In] uint DeviceInstanceIdSize,
                        out uint RequiredSize);


        /// <summary>
        /// Fills the key once; it is a mutable static field because it is passed by ref to native
        /// code.
        /// </summary>
        static DeviceEnumerator()
        {
            DEVPKEY_Device_BusReportedDeviceDesc = new DEVPROPKEY();
            {
                DEVPKEY_Device_BusReportedDeviceDesc.fmtid = new Guid(0x540b947e, 0x8b40, 0x45bc, 0xa8, 0xa2, 0x6a, 0x0b, 0x89, 0x4c, 0xbd, 0xa2);
                DEVPKEY_Device_BusReportedDeviceDesc.pid = 4;
            }
        }

        private const uint DIGCF_ALLCLASSES = 0x00000004;
        private const uint DIGCF_PRESENT = 0x00000002;

        static DEVPROPKEY DEVPKEY_Device_BusReportedDeviceDesc;

        /// <summary>
        /// Byte size of one UTF-16 NUL, trimmed from the property data before decoding.
        /// </summary>
        const int utf16terminatorSize_bytes = 2;

        /// <summary>
        /// Fixed buffer size for the description; a longer value makes the property call fail, and
        /// the description reads as "&lt;unknown&gt;".
        /// </summary>
        const int BUFFER_SIZE = 1024;

        /// <summary>
        /// Returns every present USB device when filter is null; otherwise only devices whose
        /// description equals an entry exactly and case-sensitively, so an empty filter returns an
        /// empty list.
        /// </summary>
        public static List<DeviceInfo> GetInfo(List<string> filter)
        {
            List<DeviceInfo> infos = new List<DeviceInfo>();

            // The enumerator name must be an unmanaged UTF-16 string for the W call, and it is
            // freed as soon as the call returns.
            IntPtr enumerator = Marshal.StringToHGlobalUni("USB");
            IntPtr hDeviceInfoSet = SetupDiGetClassDevsW (IntPtr.Zero, enumerator, IntPtr.Zero, DIGCF_ALLCLASSES | DIGCF_PRESENT);
            Marshal.FreeHGlobal(enumerator);

            // A zero handle returns the empty list before the try, so nothing is destroyed.
            if (hDeviceInfoSet == IntPtr.Zero)
            {
                return infos;
            }

            try
            {
                int i = 0;
                while (true)
                {
                    SP_DEVINFO_DATA deviceInfoData = new SP_DEVINFO_DATA();
                    // SetupAPI needs cbSize set to the struct size before each enumeration call.
                    deviceInfoData.cbSize = Marshal.SizeOf(typeof(SP_DEVINFO_DATA));
                    bool success = SetupDiEnumDeviceInfo(hDeviceInfoSet, i, ref deviceInfoData);
                    // The call fails once the index passes the last device, which ends the walk.
                    if (!success)
                    {
                        break;
                    }

                    string instanceId = GetDeviceInstanceId(hDeviceInfoSet, deviceInfoData);
                    string usbInfo = GetDeviceBusDescription(hDeviceInfoSet, deviceInfoData);

                    // A device whose description could not be read matches only a filter that
                    // contains "<unknown>".
                    if (filter == null || filter.Contains(usbInfo))
                    {
                        DeviceInfo info = new DeviceInfo();
                        info.instanceId = instanceId;
                        info.busDescription = usbInfo;
                        infos.Add(info);
                    }
                    i++;
                }
                return infos;
            }
            finally
            {
                SetupDiDestroyDeviceInfoList(hDeviceInfoSet);
            }
        }

        /// <summary>
        /// For a 5-character description szBuffer is 12 bytes; removing the 2-byte terminator
        /// decodes 10 bytes, the five characters without the trailing NUL. Any failure returns
        /// "&lt;unknown&gt;".
        /// </summary>
        private static string GetDeviceBusDescription(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            uint regType = 0;
            byte[] pBuffer = new byte[BUFFER_SIZE];
            uint szBuffer = 0;
            bool success;
            success = SetupDiGetDevicePropertyW(hDeviceInfoSet, ref deviceInfoData, ref DEVPKEY_Device_BusReportedDeviceDesc, out regType, pBuffer, BUFFER_SIZE, out szBuffer, 0);
            if (!success)
            {
                return "<unknown>";
            }
            return Encoding.Unicode.GetString(pBuffer, 0, (int)szBuffer - utf16terminatorSize_bytes);
        }


        /// <summary>
        /// Uses two calls: the first, with no buffer, only reports the size needed including the
        /// terminator; the second fills an unmanaged ANSI buffer, which is freed afterwards. If no
        /// size is reported or the second call fails, the result is "&lt;unknown&gt;".
        /// </summary>
        private static string GetDeviceInstanceId(IntPtr hDeviceInfoSet, SP_DEVINFO_DATA deviceInfoData)
        {
            string result = "<unknown>";
            uint requiredSize = 0;
            bool success = SetupDiGetDeviceInstanceIdA(hDeviceInfoSet, ref deviceInfoData, IntPtr.Zero, 0, out requiredSize);
            if (requiredSize > 0)
            {
                IntPtr buffer = Marshal.AllocHGlobal((int)requiredSize);
                success = SetupDiGetDeviceInstanceIdA(hDeviceInfoSet, ref deviceInfoData, buffer, requiredSize, out requiredSize);
                if (success)
                {                    
                    result = Marshal.PtrToStringAnsi(buffer);
                }
                Marshal.FreeHGlobal(buffer);
            }
            return result;
        }
        [DllImport("kernel32.dll")]
        static extern int GetLastError();
    }
}
