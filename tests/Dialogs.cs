using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace GARDELIX.Tests
{
    /// <summary>
    /// Answers the program's dialogs as a user would: waits for the form to be shown, then types
    /// and clicks on the UI thread.
    /// </summary>
    static class Dialogs
    {
        public static Task Answer<T>(Action<T> act) where T : Form
        {
            return Task.Run(() =>
            {
                for (int i = 0; i < 300; i++)
                {
                    T form = null;
                    NativeMessagingHost.InvokeOnUIThread(new MethodInvoker(() =>
                    {
                        form = Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible);
                        if (form != null)
                            act(form);
                    }));
                    if (form != null)
                        return;
                    Thread.Sleep(100);
                }
                throw new TimeoutException("no " + typeof(T).Name);
            });
        }

        public static TField Field<TField>(object owner, string name) =>
            (TField)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(owner);

        /// <summary>
        /// Each character goes to the control as a WM_CHAR message.
        /// </summary>
        public static void Type(Control control, string text)
        {
            var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
            foreach (char c in text)
            {
                var args = new object[] { Message.Create(control.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) };
                wndProc.Invoke(control, args);
            }
        }

        /// <summary>
        /// The password form: the password (twice when it asks for a new one), then Continue.
        /// </summary>
        public static Task Password(string password)
        {
            return Answer<Forms.PasswordForm>(form =>
            {
                Type(Field<Control>(form, "passwordEdit"), password);
                var copy = Field<Control>(form, "passwordEditCopy");
                if (copy.Visible)
                    Type(copy, password);
                Field<Button>(form, "btnContinue").PerformClick();
            });
        }

        /// <summary>
        /// The line of a list dialog (device, provider) that starts with the text, then Continue.
        /// </summary>
        public static Task Select<T>(string list, string startsWith) where T : Form
        {
            return Answer<T>(form =>
            {
                var box = Field<ListBox>(form, list);
                box.SelectedItem = box.Items.Cast<string>().First(s => s.StartsWith(startsWith));
                Field<Button>(form, "btnContinue").PerformClick();
            });
        }

        public static Task Cancel<T>() where T : Form
        {
            return Answer<T>(form => Field<Button>(form, "btnCancel").PerformClick());
        }
    }
}
