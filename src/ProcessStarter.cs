/*
 * Starts an executable as a hidden, detached process through the Win32 CreateProcess call and
 * returns without waiting for it. StartProcess builds the command line in unmanaged memory and
 * sets the startup flags. On success it logs the new process id and closes the returned handles;
 * on failure it throws an exception carrying the Win32 error code.
 */
namespace GARDELIX {
    using System;
    using System.Runtime.InteropServices;

    internal class ProcessStarter {

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "CreateProcess", CharSet = CharSet.Auto)]
        static extern bool CreateProcess(
            string lpApplicationName,
            IntPtr lpCommandLine,
            IntPtr lpProcessAttributes,
            IntPtr lpThreadAttributes,
            bool bInheritHandles,
            uint dwCreationFlags,
            IntPtr lpEnvironment,
            string lpCurrentDirectory,
            [In] ref STARTUPINFO lpStartupInfo,
            out PROCESS_INFORMATION lpProcessInformation
        );

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool CloseHandle(IntPtr hObject);

        [StructLayout(LayoutKind.Sequential)]
        public struct SECURITY_ATTRIBUTES {
            public int nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct STARTUPINFO
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }
        internal struct PROCESS_INFORMATION {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        private const int STARTF_USESHOWWINDOW = 0x00000001;
        private const int SW_HIDE = 0x00000000;

        private const uint CREATE_BREAKAWAY_FROM_JOB = 0x01000000;
        private const uint DETACHED_PROCESS = 0x00000008;

        public static void StartProcess(string path, string workdir, string args)
        {
            IntPtr lpCommandLine = IntPtr.Zero; // lpCommandLine(LPWSTR)
            try
            {
                STARTUPINFO lpStartupInfo = new STARTUPINFO();
                // CreateProcess requires cb to hold the structure size; the STARTF_USESHOWWINDOW
                // flag makes it honor wShowWindow, which hides the main window.
                lpStartupInfo.cb = Marshal.SizeOf(lpStartupInfo);
                lpStartupInfo.dwFlags = STARTF_USESHOWWINDOW;
                lpStartupInfo.wShowWindow = SW_HIDE;
                // A path containing a space is quoted so the child reads its own name as one
                // token: for example, path C:\Program Files\a.exe with args -x becomes "C:\Program
                // Files\a.exe" -x.
                string command = (path.IndexOf(" ") > 0 ? "\"" + path + "\"" : path) + " " + args;
                // The command line goes into a writable unmanaged buffer because the Unicode
                // CreateProcess may modify the string it is given; the finally block frees the
                // buffer whether or not the call succeeds.
                lpCommandLine = Marshal.StringToHGlobalUni(command);
                PROCESS_INFORMATION lpProcessInformation = new PROCESS_INFORMATION();
                bool result = CreateProcess(path, lpCommandLine, IntPtr.Zero, IntPtr.Zero, false,
                                    CREATE_BREAKAWAY_FROM_JOB | DETACHED_PROCESS, IntPtr.Zero, workdir, ref lpStartupInfo, out lpProcessInformation);
                if (result)
                {
                    Shared.Log(String.Format("запущен новый процесс, pid={0}", lpProcessInformation.dwProcessId));
                    // Both handles are closed right away because the process is not tracked
                    // further; closing them does not end the child.
                    CloseHandle(lpProcessInformation.hProcess);
                    CloseHandle(lpProcessInformation.hThread);
                }
                else
                {
                    throw new Exception(String.Format("ошибка запуска процесса {0}", Marshal.GetLastWin32Error()));
                }
            }
            finally
            {
                if (lpCommandLine != IntPtr.Zero) Marshal.FreeHGlobal(lpCommandLine);
            }
        }
    }
}
