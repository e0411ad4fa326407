/*
 * A text box for passwords that keeps the typed characters in a MaskedBuffer and lets the
 * underlying TextBox hold only asterisks. WndProc filters window messages. Printable characters go
 * to the buffer and reach the base control as '*', and Backspace removes from both. Caret-moving
 * keys and most mouse input are dropped, so editing stays at the end. A right click captures the
 * clipboard into a second MaskedBuffer, and the Paste item copies it into the password and feeds
 * one asterisk per character through the same character handler.
 */
namespace GARDELIX.Forms
{
    using System;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using GARDELIX.Passwords;

    public class PasswordEdit : TextBox
    {
        private System.Windows.Forms.ContextMenu mnuPopupMenu;
        private MaskedBuffer msbPasswordBuffer;
        private MaskedBuffer msbClipboard;

        private const int WM_USER = 0x400;
        public const int WM_PASSWORD_CHAR = WM_USER + 190;
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_CHAR = 0x0102;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;
        private const int WM_RBUTTONDOWN = 0x0204;
        private const int WM_RBUTTONUP = 0x0205;
        private const int WM_RBUTTONDBLCLK = 0x0206;
        private const int WM_MBUTTONDOWN = 0x0207;
        private const int WM_MBUTTONUP = 0x0208;
        private const int WM_MBUTTONDBLCLK = 0x0209;

        private const int VK_BACK = 0x08;   // BackSpace
        private const int VK_INSERT = 0x2D; // Insert
        private const int VK_HOME = 0x24;   // Home
        private const int VK_LEFT = 0x25;   // Left
        private const int VK_UP = 0x26;     // Up
        private const int VK_RIGHT = 0x27;  // Right
        private const int VK_DOWN = 0x28;   // Down
        private const int VK_DELETE = 0X2E; // Delete


        /// <summary>
        /// Raised for every WM_CHAR before filtering, with the raw code, including the zero codes
        /// sent during a paste.
        /// </summary>
        public EventHandler KeyPreview;
        /// <summary>
        /// Raised after each typed or erased character; a paste raises it once, after all its
        /// characters.
        /// </summary>
        public EventHandler OnChange;

        public MaskedBuffer Password { get => msbPasswordBuffer; }

        public PasswordEdit()
        {
            // The caption is chosen by the language at construction; a later language change does
            // not relabel it.
            MenuItem item0 = new MenuItem(strings[LocalizableForm.language][0]);
            item0.Click += new EventHandler(PasteClick);
            this.mnuPopupMenu = new ContextMenu(new MenuItem[] { item0 });
            this.ContextMenu = this.mnuPopupMenu;

            msbPasswordBuffer = new MaskedBuffer();
        }


        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.mnuPopupMenu.Dispose();
                this.msbPasswordBuffer.Dispose();
                // msbClipboard exists only from a right click until the next one, so it may be
                // null here.
                if (this.msbClipboard != null)
                    this.msbClipboard.Dispose();
            }
            base.Dispose(disposing);
        }


        /// <summary>
        /// Home, the arrows, Insert and Delete are swallowed so the caret cannot leave the end of
        /// the text, where the buffer is edited.
        /// </summary>
        List<int> lstKeyDownVKs = new List<int>{ VK_DELETE, VK_DOWN, VK_HOME, VK_INSERT, VK_LEFT, VK_RIGHT, VK_UP };
        void Handle_WM_KEYDOWN(ref Message m)
        {
            if (lstKeyDownVKs.Contains((int)m.WParam))
            {
                m.Result = IntPtr.Zero;
                return;
            }
            base.WndProc(ref m);
        }


        bool RemoveChar()
        {
            // Backspace on an empty buffer reports false, so the base control erases nothing and
            // the asterisk count stays equal to the buffer length.
            bool bResult = !this.msbPasswordBuffer.isEmpty;
            if (bResult)
            {
                this.msbPasswordBuffer.Remove(1);
                OnChange?.Invoke(this, null);
            }
            return bResult;
        }


        bool AppendChar(int code)
        {
            // MaxLength 0 means no limit; otherwise a full buffer refuses the character, for
            // example MaxLength 8 with 8 characters held.
            bool bResult = (this.MaxLength == 0) || ((this.msbPasswordBuffer.Length() < this.MaxLength));
            if (bResult)
            {
                // Only the low byte is stored; the 0x20 to 0x7f check in Handle_WM_CHAR keeps
                // codes within ASCII.
                this.msbPasswordBuffer.Append((byte)(code & 0xff));
                OnChange?.Invoke(this, null);
            }
            return bResult;
        }

        void Handle_WM_CHAR(ref Message m)
        {
            KeyPreview?.Invoke(this, new KeyPreviewArgs() { intKeyCode = (int)m.WParam });

            // Backspace is passed to the base control only when a character was actually removed.
            if ((int)m.WParam == VK_BACK)
            {
                if (RemoveChar())
                {
                    base.WndProc(ref m);
                    return;
                }
            }
            else if (((int)m.WParam >= 0x20) && ((int)m.WParam <= 0x7f))
            {
                if (AppendChar((int)m.WParam))
                {
                    // For printable ASCII, typing 'a' stores 0x61 while the base control receives
                    // 42, an asterisk, so the real character never enters Text.
                    m.WParam = (IntPtr)42;
                    base.WndProc(ref m);
                    return;
                }
            }
            else if (m.WParam == IntPtr.Zero && m.LParam == IntPtr.Zero)
            {
                // PasteClick's own message (no key data): one asterisk for a pasted character. A
                // typed NUL (Ctrl+2) carries key data and is dropped like other control characters.
                m.WParam = (IntPtr)42;
                base.WndProc(ref m);
                return;
            }
            // Control characters and refused appends end here, marked handled and not passed on.
            m.Result = IntPtr.Zero;
        }

        
        void Handle_WM_RBUTTONDOWN(ref Message m)
        {
            if (msbClipboard != null)
            {
                msbClipboard.Dispose();
                msbClipboard = null;
            }
            // Paste is offered only while the password is empty and the clipboard could be
            // captured.
            bool bClipboardOk = this.msbPasswordBuffer.isEmpty;
            
            if (bClipboardOk)
            {
                this.msbClipboard = MaskedBuffer.CaptureClipboard();
                bClipboardOk = (msbClipboard != null);
            }
            mnuPopupMenu.MenuItems[0].Enabled = bClipboardOk;
            int Param = (int)m.LParam;
            // lParam holds the click position in client coordinates: x in the low word and y in
            // the high word.
            mnuPopupMenu.Show(this, new System.Drawing.Point(Param & 0xffff, Param >> 16));
        }

        protected override void WndProc(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_KEYDOWN:
                    Handle_WM_KEYDOWN(ref m);
                    break;

                case WM_CHAR:
                    Handle_WM_CHAR(ref m);
                    break;

                case WM_LBUTTONDOWN:
                    // Focuses the control without passing the click on, so the mouse cannot place
                    // the caret or start a selection.
                    this.Focus();
                    m.Result = IntPtr.Zero;
                    break;

                case WM_LBUTTONDBLCLK:
                case WM_LBUTTONUP:
                case WM_MBUTTONDBLCLK:
                case WM_MBUTTONDOWN:
                case WM_MBUTTONUP:
                case WM_RBUTTONDBLCLK:
                case WM_RBUTTONUP:
                    // The remaining button messages are swallowed for the same reason.
                    m.Result = IntPtr.Zero;
                    break;

                case WM_RBUTTONDOWN:
                    Handle_WM_RBUTTONDOWN(ref m);
                    break;

                default:
                    base.WndProc(ref m);
                    break;
            }
        }

        private void PasteClick(object sender, EventArgs e)
        {
            if (msbClipboard != null)
            {
                // insert into text field
                int len = msbClipboard.Length();
                // A paste longer than a positive MaxLength is cut: 20 characters with MaxLength 16
                // gives 16.
                if (this.MaxLength > 0 && len > this.MaxLength)
                {
                    len = this.MaxLength;
                }
                this.msbPasswordBuffer.Remove(0);
                this.msbPasswordBuffer.Append(this.msbClipboard, len);
                // Each synthetic WM_CHAR has zero wParam and lParam, which Handle_WM_CHAR turns
                // into one asterisk without touching the buffer.
                for (int i = 0; i < len; i++)
                {
                    Message m = new Message
                    {
                        HWnd = this.Handle,
                        LParam = IntPtr.Zero,
                        WParam = IntPtr.Zero,
                        Msg = WM_CHAR
                    };
                    Handle_WM_CHAR(ref m);
                }
                // Puts the caret after the last asterisk so later typing appends at the end.
                this.SelectionStart = len;
                this.SelectionLength = 0;
                OnChange?.Invoke(this, null);
            }
        }


        /// <summary>
        /// Key 0 is the Paste menu caption for each language.
        /// </summary>
        private static readonly Dictionary<Language, Dictionary<int, string>> strings
        = new Dictionary<Language, Dictionary<int, string>>
        {
            { Language.RU, new Dictionary<int, string>
                {
                    { 0,    "Вставить" },
                }
            },

            { Language.EN, new Dictionary<int, string>
                {
                    { 0,    "Paste" },
                }
            }
        };

    }
}
