/*
 * Keeps a folder for file exchange with 1C, one per user id, in the current user's registry, and
 * moves data through two fixed files inside it. Set1CPath asks UI.BrowseForFolder for a folder and
 * stores the choice, and Get1CPath reads it back. The read and write methods both resolve the
 * folder through Get1CPath before touching disk and throw a GARDELIXException when no folder is
 * stored.
 */
namespace GARDELIX {
    using System;
    using System.IO;
    using Microsoft.Win32;
    using System.Collections.Generic;
    using GARDELIX.Forms;

    public class Integrate1C {
		/// <summary>
		/// Each value name inside this subkey is a user id, and its data is that user's folder
		/// path, so users sharing one Windows account keep separate folders.
		/// </summary>
		private const String GARDELIX_1C_REG_KEY = "Software\\GARDELIX\\1CExchange";// HKEY_CURRENT_USER

		private const String READ_FILE_NAME = "1c_to_kl.txt";
		private const String WRITE_FILE_NAME = "kl_to_1c.txt";

		private enum I {
			STR_1C_PATH, STR_SELECT_1C_PATH, ERR_PATH_NOT_SET, ERR_PATH_NOT_EXISTS
		};

		private static readonly Dictionary<Language, Dictionary<I, String>> strings =
			new Dictionary<Language, Dictionary<I, String>>() {
                // RUSSIAN
                {
					Language.RU, new Dictionary<I, String>() {
						{ I.STR_1C_PATH, "Каталог для обмена с 1С" },
						{ I.STR_SELECT_1C_PATH, "Выберите или укажите каталог для обмена с 1С" },
						{ I.ERR_PATH_NOT_SET, "Не установлен каталог обмена с 1С" },
						{ I.ERR_PATH_NOT_EXISTS, "Каталог обмена с 1С не существует" }
                        

                    }
				},
       // END_OF_RUSSIAN
       // ENGLISH
                {
					Language.EN, new Dictionary<I, String>() {
						{ I.STR_1C_PATH, "Catalog for exchange with 1C" },
						{ I.STR_SELECT_1C_PATH, "Select or specify a directory for exchange with 1C" },
						{ I.ERR_PATH_NOT_SET, "The exchange directory with 1C is not set" },
						{ I.ERR_PATH_NOT_EXISTS, "The exchange directory with 1C does not exist" }
					}
				},
       // END_OF_ENGLISH
           };

		private static String LS(I id) {
			return strings[LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language][id];
		}

		public static String Get1CPath(String userId) {
			// The registry view follows the OS bitness, so 32- and 64-bit processes on a 64-bit
			// system both open the 64-bit view of this key.
			using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
					Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
				using (RegistryKey pk = hkcu.OpenSubKey(GARDELIX_1C_REG_KEY)) {
					// Yields null when the subkey or the value is missing; a value stored with a
					// non-string type makes the cast throw.
					return pk == null ? null : (String)pk.GetValue(userId);
				}
			}
		}

		public static String Set1CPath(String userId) {
			using (RegistryKey hkcu = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
					Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32)) {
				using (RegistryKey pk = hkcu.CreateSubKey(GARDELIX_1C_REG_KEY)) {
					String oldValue = pk == null ? null : (String)pk.GetValue(userId);
					String newValue = UI.BrowseForFolder(oldValue, LS(I.STR_1C_PATH), LS(I.STR_SELECT_1C_PATH));
					// A null from the dialog leaves the stored path unchanged and is returned as
					// is.
					if (newValue != null) {
						pk.SetValue(userId, newValue);
					}
					return newValue;
				}
			}
		}

		public static String Read1CFile(String userId) {
			String path = Get1CPath(userId);
			if (path == null) {
				throw new GARDELIXException(LS(I.ERR_PATH_NOT_SET));
			}
			var result = "";
			var fileName = Path.Combine(path, READ_FILE_NAME);

			// A missing file is not an error: the result is then an empty string, and the folder
			// itself is not checked here, unlike in Write1CFile.
			if (File.Exists(fileName)) {
				result = Convert.ToBase64String(File.ReadAllBytes(fileName));
			}
			return result;
		}

		public static void Write1CFile(String userId, byte[] data) {
			String path = Get1CPath(userId);
			if (path == null) {
				throw new GARDELIXException(LS(I.ERR_PATH_NOT_SET));
			}
			if (!Directory.Exists(path)) {
				throw new GARDELIXException(LS(I.ERR_PATH_NOT_EXISTS));
			}
			var FileName = Path.Combine(path, WRITE_FILE_NAME);
			File.WriteAllBytes(FileName, data);
		}

	}
}
