/*
 * Static entry points that show modal dialogs through NativeMessagingHost.InvokeOnUIThread and
 * turn their outcome into return values. Each method builds a form inside the delegate and then
 * reads the dialog result and form fields after the call returns. Most return null on success and
 * the form's Error text otherwise. Error text made here comes from a per-language table chosen by
 * LocalizableForm.language. A lock-guarded list of batch IDs lets preview be suppressed for a
 * batch between AddNoPreviewBatchId and EndAsyncBatch.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Tokens;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace GARDELIX.Forms {
    class UI {
        enum I {
            ERR_INCORRECT_PARAMETER, ERR_UNKNOWN_CRYPTOPROVIDER
        }
        static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>() {
            [Language.RU] = new Dictionary<I, string>() {
                [I.ERR_INCORRECT_PARAMETER] = "Неверное значение параметра",
                [I.ERR_UNKNOWN_CRYPTOPROVIDER] = "Выбран неизвестный криптопровайдер"
            },
            [Language.EN] = new Dictionary<I, string>() {
                [I.ERR_INCORRECT_PARAMETER] = "Invalid parameter value",
                [I.ERR_UNKNOWN_CRYPTOPROVIDER] = "Unknown crypto provider selected"
            }
        };
        private static string LS(I id) {
            // The Dictionary indexer throws KeyNotFoundException if the current language has no
            // table.
            return strings[LocalizableForm.language][id];
        }        
        private readonly static List<string> NoPreviewBatchIDs = new List<string>();
        private static readonly object locker = new object();
        static Icon icon;
        static UI() {
            // Loaded once per process from the executable's associated icon.
            icon = System.Drawing.Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location);
        }
        public static int Icon {
            get {
                // Exposes the native icon handle as an int through IntPtr.ToInt32.
                return icon.Handle.ToInt32();
            }
        }
        /// <summary>
        /// Sets password and returns null only on OK. Any other result leaves password null and
        /// returns the form's Error.
        /// </summary>
        public static string GetPassword(string Caption, string Prompt, DateTime Deadline, out MaskedBuffer password, bool NewKey = false, bool Hardware = false, PasswordPolicy Policy = null) {
            PasswordForm form = null;
            password = null;
            DialogResult result = DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(delegate () {
                form = new PasswordForm(Caption, Prompt, Hardware, NewKey, Deadline, Policy);
                result = form.ShowDialog();
            });
            if (result == DialogResult.OK) {
                password = form.Password;
                return null;
            } else {
                return form.Error;
            }
        }

        public static string SelectCryptoProvider(List<string> list, DateTime deadline, out CryptoProviderType type) {
            type = CryptoProviderType.Unknown;
            SelectCryptoProviderForm form = null;
            if (list == null) {                
                return LS(I.ERR_INCORRECT_PARAMETER);
            }          
            List<string> new_list = new List<string>();
            foreach (string s in list) {
                CryptoProviderType providerType;
                // Each entry is tried as an alias, then as an enum name (Enum.TryParse also
                // accepts numeric strings), then as a display name. Any match adds the provider's
                // display Name, and entries matching none of these are dropped.
                if (CryptoRegistry.Aliases.TryGetValue(s, out providerType)) {
                    if (CryptoRegistry.CryptoProviders.TryGetValue(providerType, out CryptoProviderInfo item)) {
                        new_list.Add(item.Name);
                    }
                } else if (System.Enum.TryParse(s, out providerType)) {
                    if (CryptoRegistry.CryptoProviders.TryGetValue(providerType, out CryptoProviderInfo item)) {
                        new_list.Add(item.Name);
                    }
                } else {
                    // Display-name matching is case-sensitive and adds the name once for each
                    // registry entry carrying it.
                    foreach (CryptoProviderInfo info in CryptoRegistry.CryptoProviders.Values) {
                        if (info.Name.Equals(s)) {
                            new_list.Add(s);
                        }
                    }
                }
            }
            list = new_list;
            Shared.Log("Список криптопровайдеров, доступных к выбору в интерфейсе: " + string.Join(",", list.ToArray()));

            // With exactly one candidate no dialog is shown and the name is mapped back through
            // ByName. An empty list still goes on to the dialog.
            if (list.Count == 1) {
                type = CryptoRegistry.ByName(list[0]);
                if (type != CryptoProviderType.Unknown) {
                    return null;
                } else {
                    return LS(I.ERR_UNKNOWN_CRYPTOPROVIDER);
                }
            }
            DialogResult result = DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(delegate () {
                form = new SelectCryptoProviderForm(list, deadline);
                result = form.ShowDialog();
            });
            if (result == DialogResult.OK) {
                type = form.ProviderType;
                if (type != CryptoProviderType.Unknown) {
                    return null;
                } else {
                    return LS(I.ERR_UNKNOWN_CRYPTOPROVIDER);
                }
            } else {
                // Cancel and any other non-OK result leave type Unknown.
                return form.Error;
            }
        }

        public static string SelectDevice(CryptoProviderType type, DateTime deadline, out string disk, out PhysicalToken token) {
            SelectDeviceForm form = null;
            DialogResult result = System.Windows.Forms.DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(delegate () {
                form = new SelectDeviceForm(type, deadline);
                result = form.ShowDialog();
            });
            // Which out value is filled depends on whether the provider is marked as hardware;
            // this happens even after a cancelled dialog. The indexer throws if the type is not
            // registered.
            if (CryptoRegistry.CryptoProviders[type].Hardware) {
                token = form.Token;
                disk = null;
            } else {
                disk = form.Disk;
                token = null;
            }
            return result == DialogResult.OK ? null : form.Error;
        }
        public static bool MediaPresent(KeyInstance key, DateTime deadline) {
            InsertMediaForm form = null;
            // The dialog appears only when the media check fails. The result is true only if the
            // check passes or the dialog ends with OK.
            if (InsertMediaForm.MediaPresent(key)) {
                return true;
            }
            DialogResult result = DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(delegate () {
                form = new InsertMediaForm(key, deadline);
                result = form.ShowDialog();
            });
            return result == DialogResult.OK;
        }
        public static string ShowPreview(DataToSign dataToSign) {
            PreviewForm form = null;
            bool showDialog = true;
            // Preview is skipped for a batch registered through AddNoPreviewBatchId, when
            // configuration disables it, or when ShowSignDialog is false. Requests without a
            // BatchID are checked only against the last two.
            if (dataToSign.BatchID != null) {
                lock (locker) {
                    showDialog = !NoPreviewBatchIDs.Contains(dataToSign.BatchID);
                }
            }
            if (Shared.GetConfigBool(S.CONFIG.DISABLE_PREVIEW_FORM, false)) {
                showDialog = false;
            }
            if (showDialog && dataToSign.ShowSignDialog) {
                NativeMessagingHost.InvokeOnUIThread(
                    delegate () {
                        form = new PreviewForm(dataToSign);
                        form.ShowDialog();
                        // Ticking the no-preview box clears ShowSignDialog on this request, so a
                        // later ShowPreview call with the same object shows nothing.
                        dataToSign.ShowSignDialog = !form.NoPreviewChecked;                        
                    });
            }
            // Without a dialog there is no form, so null is returned. Otherwise the form's Error
            // is returned, whatever the dialog result was.
            return form == null ? null : form.Error;
        }
        public static void AddNoPreviewBatchId(string batchId) {
            lock (locker) {
                // List.Add does not check for duplicates, so an ID added twice needs two
                // EndAsyncBatch calls before preview returns.
                NoPreviewBatchIDs.Add(batchId);
            }
        }
        public static void EndAsyncBatch(string strBatchId) {
            lock (locker) {
                // Removes only the first occurrence of the ID; an unknown ID is ignored.
                NoPreviewBatchIDs.Remove(strBatchId);
            }
        }

        public static string BrowseForFolder(string initialDir, string strTitle=null, string strText=null) {
            BrowseForFolderDialog dialog = null;
            DialogResult result = System.Windows.Forms.DialogResult.None;
            NativeMessagingHost.InvokeOnUIThread(delegate () {
                dialog = new BrowseForFolderDialog(initialDir, strTitle, strText);
                result = dialog.ShowDialog();
            });
            // Any result other than OK yields null, including a dialog closed without a choice.
            return result == DialogResult.OK ? dialog.SelectedPath : null;
        }

        // возвращает истину, если пользователь выбрал сменить пароль; ложь - слабый пароль оставляем
        public static bool WeakPasswordWarning(bool trivial, DateTime deadline, out string Error, bool changing = false) {
            WeakPasswordForm form = null;
            DialogResult result = DialogResult.None;
            bool showDialog = true;
            Error = null;
            if (trivial) {
                // The registry is consulted only for trivial passwords, and the view follows the
                // OS bitness.
                using (RegistryKey regGardelix = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, System.Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {                
                    // Если ранее указали не выдавать предупреждение до определённого времени, проверим установку
                using (RegistryKey regGardelixClient = regGardelix.CreateSubKey(Shared.RegKeyPath)) {
                    // CreateSubKey opens the key or creates it when absent.
                    if (regGardelixClient != null) {
                        object disabledUntil = regGardelixClient.GetValue(Shared.RegWeakPwdFormDisabledUntil);
                        if (disabledUntil != null) {
                            // The stored value is read as a DateTime in ToBinary form. The warning
                            // stays hidden while the current UTC time is before it.
                            long ticks = Convert.ToInt64(disabledUntil);
                            DateTime dt = DateTime.FromBinary(ticks);
                            DateTime now = DateTime.UtcNow;
                            if (now < dt) {
                                // показывать заново не будем
                                showDialog = false;
                            }
                        }
                    }
                }
            }
            }
            if (showDialog) {
                NativeMessagingHost.InvokeOnUIThread(delegate () {
                    form = new WeakPasswordForm(trivial, deadline, changing);
                    result = form.ShowDialog();
                });
                // Error is taken only on Cancel, so a No result returns false with Error null. A
                // skipped dialog leaves result as None and also returns false.
                if (result == DialogResult.Cancel) {
                    Error = form.Error;
                }
            }
            return result == DialogResult.Yes;
        }
    }
}
