using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

namespace GARDELIX
{
    /// <summary>
    /// The user32, shell32, gdi32, ole32 and kernel32 declarations that the forms and the password
    /// buffer use.
    /// </summary>
    internal static class WindowsAPI
    {
        public const uint WM_DESTROY = 0x0002;
        public const int WM_SETICON = 0x0080;
        public const int GCL_HICON = -14;
        /// <summary>
        /// Index for SetWindowLongPtr that swaps the window procedure; the old procedure it returns
        /// is what CallWindowProc must be given for messages that are passed on.
        /// </summary>
        public const int GWL_WNDPROC = -4;
        public const int GWL_EXSTYLE = -20;
        public const int WS_EX_APPWINDOW = 0x00040000;
        /// <summary>
        /// Values of uMsg that a BrowseCallbackProc receives.
        /// </summary>
        public const int BFFM_INITIALIZED = 1;
        public const int BFFM_SELCHANGED = 2;
        /// <summary>
        /// The handle GetClipboardData gives for CF_TEXT is global memory: read it between
        /// GlobalLock and GlobalUnlock, and only while the clipboard is open.
        /// </summary>
        public const uint CF_TEXT = 1;
        const int SW_RESTORE = 9;

        /// <summary>
        /// Right and Bottom are the outer edges, so width is Right - Left: 100 and 900 give 800,
        /// the value MoveWindow takes as nWidth.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        /// <summary>
        /// GetIconInfo creates hbmMask and hbmColor; the caller owns both and frees them with
        /// DeleteObject.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ICONINFO
        {
            public bool fIcon;
            public int xHotspot;
            public int yHotspot;
            public IntPtr hbmMask;
            public IntPtr hbmColor;
        }

        /// <summary>
        /// The delegate set in BROWSEINFO.lpfn must stay reachable until SHBrowseForFolderW
        /// returns, or the shell may call into a collected delegate.
        /// </summary>
        public delegate int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct BROWSEINFO
        {
            public IntPtr hwndOwner;
            public IntPtr pidlRoot;
            /// <summary>
            /// Needs a caller buffer of at least MAX_PATH (260) characters.
            /// </summary>
            public IntPtr pszDisplayName;
            public string lpszTitle;
            public uint ulFlags;
            public BrowseCallbackProc lpfn;
            public IntPtr lParam;
            public int iImage;
        }

        /// <summary>
        /// Flags combine with OR; SIIGBF_RESIZETOFIT is 0, the default.
        /// </summary>
        public enum SIIGBF
        {
            SIIGBF_RESIZETOFIT = 0x00,
            SIIGBF_BIGGERSIZEOK = 0x01,
            SIIGBF_MEMORYONLY = 0x02,
            SIIGBF_ICONONLY = 0x04,
            SIIGBF_THUMBNAILONLY = 0x08,
            SIIGBF_INCACHEONLY = 0x10,
        }

        [ComImport]
        [Guid("bcc18b79-ba16-442f-80c4-8a59c30c463b")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        public interface IShellItemImageFactory
        {
            /// <summary>
            /// Returns the HRESULT instead of throwing; on success phbm is a bitmap the caller
            /// frees with DeleteObject.
            /// </summary>
            [PreserveSig]
            int GetImage([In, MarshalAs(UnmanagedType.Struct)] Size size, [In] SIIGBF flags, [Out] out IntPtr phbm);
        }

        [DllImport("user32.dll", EntryPoint = "SetClassLongW")]
        public static extern int SetClassLong(IntPtr hWnd, int nIndex, int dwNewLong);

        [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW")]
        public static extern IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "CallWindowProcW")]
        public static extern IntPtr CallWindowProc(IntPtr lpPrevWndFunc, IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

        [DllImport("user32.dll")]
        public static extern bool MoveWindow(IntPtr hWnd, int X, int Y, int nWidth, int nHeight, bool bRepaint);

        [DllImport("user32.dll", EntryPoint = "SendMessageW")]
        public static extern int SendMessage(IntPtr hWnd, int Msg, int wParam, int lParam);

        [DllImport("user32.dll", EntryPoint = "PostMessageW")]
        public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", EntryPoint = "SetWindowTextW", CharSet = CharSet.Unicode)]
        public static extern bool SetWindowText(IntPtr hWnd, string lpString);

        [DllImport("user32.dll")]
        static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [DllImport("user32.dll")]
        public static extern bool IsClipboardFormatAvailable(uint format);

        [DllImport("user32.dll")]
        public static extern IntPtr GetClipboardData(uint uFormat);

        [DllImport("user32.dll")]
        public static extern bool CloseClipboard();

        [DllImport("user32.dll")]
        public static extern bool GetIconInfo(IntPtr hIcon, out ICONINFO piconinfo);

        [DllImport("kernel32.dll")]
        public static extern IntPtr GlobalLock(IntPtr hMem);

        [DllImport("kernel32.dll")]
        public static extern bool GlobalUnlock(IntPtr hMem);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);

        [DllImport("ole32.dll")]
        public static extern void CoTaskMemFree(IntPtr pv);

        /// <summary>
        /// The returned ID list, like the one SHBrowseForFolderW returns, is freed with
        /// CoTaskMemFree.
        /// </summary>
        [DllImport("shell32.dll")]
        public static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, int nFolder, out IntPtr ppidl);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHBrowseForFolderW(ref BROWSEINFO lpbi);

        /// <summary>
        /// pszPath must have room for MAX_PATH (260) characters.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern bool SHGetPathFromIDListW(IntPtr pidl, StringBuilder pszPath);

        /// <summary>
        /// LPStruct passes the Guid by reference, as the REFIID the function expects.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = true)]
        public static extern int SHCreateItemFromParsingName([MarshalAs(UnmanagedType.LPWStr)] string pszPath, IntPtr pbc,
            [MarshalAs(UnmanagedType.LPStruct)] Guid riid, out IShellItemImageFactory ppv);

        /// <summary>
        /// Restores the window if it is minimized and makes it the foreground window.
        /// </summary>
        public static void BringWindowToFront(IntPtr hWnd)
        {
            ShowWindow(hWnd, SW_RESTORE);
            // Windows may refuse the foreground change when the calling process is not in the
            // foreground, and then only flashes the window in the taskbar.
            SetForegroundWindow(hWnd);
        }
    }
}
