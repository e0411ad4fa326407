/*
 * Shows the shell folder picker rooted at the computer's drives and returns the chosen file-system
 * path. ShowDialog passes initialDir as callback data. When the picker is ready,
 * BrowseCallbackProc sets the caption, posts a request to preselect that folder, and subclasses
 * the window so MessageReceived can center it and give it an icon and a taskbar button.
 * MessageReceived also restores the old window procedure on destroy. The instance, delegate and
 * saved procedure are static, so they hold whatever the most recent dialog set.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    class BrowseForFolderDialog : ILocalizable
    {
        private static readonly int MAX_PATH = 260;
        private const uint WM_ACTIVATE = 0x0006;
        private const uint BFFM_SETSELECTIONW = 0x0467;
        private const int CSIDL_DRIVES = 0x0011;
        private string initialDir;
        private string strTitle;
        private string strText;
        private string selectedPath;

        private delegate IntPtr WindowProc(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Set by the constructor so the static callback can read strTitle; the dialog constructed
        /// last wins.
        /// </summary>
        private static BrowseForFolderDialog instance;
        /// <summary>
        /// Kept in a static field so the delegate stays reachable while native code calls its
        /// function pointer.
        /// </summary>
        private static WindowProc newWindowDeleg;
        /// <summary>
        /// The window procedure the picker had before subclassing; MessageReceived forwards every
        /// message to it.
        /// </summary>
        private static IntPtr savedWndProc;


        public BrowseForFolderDialog(string initialDir, string strTitle = null, string strText = null)
        {
            this.initialDir = initialDir;
            // A null title or text falls back to the localized string for the current language.
            this.strTitle = strTitle ?? LS(BrowseForFolderDialog_loc.I.STR_TITLE);
            this.strText = strText ?? LS(BrowseForFolderDialog_loc.I.STR_TEXT);
            instance = this;
        }

        private static IntPtr MessageReceived(IntPtr hwnd, uint uMsg, IntPtr wParam, IntPtr lParam)
        {
            switch (uMsg)
            {
                case WindowsAPI.WM_DESTROY:
                    // Puts the old procedure back so that, after destruction, messages no longer
                    // reach this managed delegate.
                    WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, savedWndProc);
                    break;
                case WM_ACTIVATE:
                    WindowsAPI.GetWindowRect(hwnd, out WindowsAPI.RECT windowSize);
                    // Centers the window on the primary screen: a screen 1920 wide and a window
                    // 600 wide give x = 660. This runs on every activation, not only the first.
                    int x = (Screen.PrimaryScreen.Bounds.Width - (windowSize.Right - windowSize.Left)) / 2;
                    int y = (Screen.PrimaryScreen.Bounds.Height - (windowSize.Bottom - windowSize.Top)) / 2;
                    WindowsAPI.MoveWindow(hwnd, x, y, windowSize.Right - windowSize.Left, windowSize.Bottom - windowSize.Top, true);
                    // wParam 0 sets the small icon and 1 sets the big one.
                    WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, 0, UI.Icon);
                    WindowsAPI.SendMessage(hwnd, WindowsAPI.WM_SETICON, 1, UI.Icon);
                    // Replaces the whole extended style with WS_EX_APPWINDOW, which gives the
                    // window a taskbar button.
                    WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_EXSTYLE, new IntPtr(WindowsAPI.WS_EX_APPWINDOW));
                    WindowsAPI.BringWindowToFront(hwnd);
                    break;
            }
            return WindowsAPI.CallWindowProc(savedWndProc, hwnd, uMsg, wParam, lParam);
        }

        public static int BrowseCallbackProc(IntPtr hwnd, int uMsg, IntPtr lParam, IntPtr lpData)
        {
            switch (uMsg)
            {
                case WindowsAPI.BFFM_INITIALIZED:
                    WindowsAPI.SetWindowText(hwnd, instance.strTitle);
                    // wParam 1 tells the picker that lpData is a path string. The initialDir copy
                    // is still allocated because ShowDialog frees it only after the picker
                    // returns.
                    WindowsAPI.PostMessage(hwnd, BFFM_SETSELECTIONW, new IntPtr(1), lpData);
                    newWindowDeleg = new WindowProc(MessageReceived);
                    IntPtr newWindowProc = Marshal.GetFunctionPointerForDelegate(newWindowDeleg);
                    savedWndProc = WindowsAPI.SetWindowLongPtr(hwnd, WindowsAPI.GWL_WNDPROC, newWindowProc);
                    break;
                case WindowsAPI.BFFM_SELCHANGED:
                    System.Threading.Thread.Sleep(100);
                    break;
            }
            return 0;
        }

        public string SelectedPath { get => selectedPath; }

        public DialogResult ShowDialog()
        {
            const int BIF_USENEWUI = 0x0050;
            const int BIF_RETURNONLYFSDIRS = 0x0001;

            // The root of the tree is the virtual folder of the computer's drives; its PIDL is
            // freed after the picker closes.
            WindowsAPI.SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL_DRIVES,
                out IntPtr pidlRoot);

            IntPtr lpData = Marshal.StringToHGlobalUni(initialDir);

            // There is no owner window. BIF_USENEWUI gives the resizable dialog with an edit box,
            // and BIF_RETURNONLYFSDIRS accepts only file-system folders.
            var browseInfo = new WindowsAPI.BROWSEINFO
            {
                hwndOwner = IntPtr.Zero,
                pidlRoot = pidlRoot,
                pszDisplayName = IntPtr.Zero,
                lpszTitle = this.strText,
                ulFlags = BIF_USENEWUI | BIF_RETURNONLYFSDIRS,
                lpfn = BrowseCallbackProc,
                lParam = lpData,
                iImage = 0
            };

            // Blocks until the picker closes; a zero result means the user cancelled.
            IntPtr pidlRes = WindowsAPI.SHBrowseForFolderW(ref browseInfo);
            Marshal.FreeHGlobal(lpData);
            WindowsAPI.CoTaskMemFree(pidlRoot);

            if (pidlRes != IntPtr.Zero)
            {
                // The buffer holds MAX_PATH characters, which SHGetPathFromIDListW expects. The
                // returned PIDL is freed once the path is read.
                var path = new StringBuilder(MAX_PATH);
                WindowsAPI.SHGetPathFromIDListW(pidlRes, path);
                WindowsAPI.CoTaskMemFree(pidlRes);
                this.selectedPath = path.ToString();
                return DialogResult.OK;
            }

            // On cancel, SelectedPath keeps its earlier value, which is null for a fresh dialog.
            return DialogResult.Cancel;
        }

        public string LS(BrowseForFolderDialog_loc.I id)
        {
            return BrowseForFolderDialog_loc.LS(id);
        }

        public void SwitchLanguage()
        {
        }
    }
}
