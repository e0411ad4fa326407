/*
 * Builds display lines for the devices that can hold a key and reports whether they differ from an
 * earlier list. For hardware providers, each plugged token gives a line with the provider name,
 * version and serial. Otherwise, each ready drive that is removable or holds the running program
 * gives a line with its root, rounded size and label. The caller passes back the list it got last
 * time to detect insertions and removals.
 */
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace GARDELIX.Forms
{
    public class Media
    {
        /// <summary>
        /// Unit names indexed by power of 1024, from bytes up to gigabytes.
        /// </summary>
        private static readonly Dictionary<Language, Dictionary<int, string>> sizes
        = new Dictionary<Language, Dictionary<int, string>>
        {
            { Language.RU, new Dictionary<int, string>
                {
                    { 0,    "байт" },
                    { 1,    "Кб" },
                    { 2,    "Мб" },
                    { 3,    "Гб" }
                }
            },

            { Language.EN, new Dictionary<int, string>
                {
                    { 0,    "bytes" },
                    { 1,    "Kb" },
                    { 2,    "Mb" },
                    { 3,    "Gb" }
                }
            }
        };

        private static string FormatFileSize(long fileSize)
        {
            // Each branch adds half a unit before dividing, which rounds to the nearest unit: 1536
            // bytes gives 2Kb and 1500 gives 1Kb. Only the byte form has a space before the unit.
            if (fileSize < 1024)
                return string.Format("{0} {1}", fileSize, sizes[LocalizableForm.language][0]);
            else if (fileSize < 1048576)
                return string.Format("{0}{1}", (fileSize + 1024 / 2) / 1024, sizes[LocalizableForm.language][1]);
            else if (fileSize < 1073741824)
                return string.Format("{0}{1}", (fileSize + 1048576 / 2) / 1048576, sizes[LocalizableForm.language][2]);
            else
                return string.Format("{0}{1}", (fileSize + 1073741824 / 2) / 1073741824, sizes[LocalizableForm.language][3]);
        }

        public static bool CheckIfListHasChanged(CryptoProviderInfo info, List<string> oldList, out List<string> list)
        {
            list = new List<string>();

            if (info.Hardware)
            {
                foreach (PhysicalToken token in NativeMessagingHost.getTokenManager().PluggedTokens)
                {
                    // A positive version adds text such as " 2.0" for version 2; version 0 adds
                    // nothing.
                    string ver_str = token.Token.Version > 0 ? string.Format(" {0}.0", token.Token.Version) : "";
                    string line = token.CryptoProvider.Info.Name + ver_str + " [" + token.Serial + "]";
                    list.Add(line);
                }
            }
            else
            {
                DriveInfo[] allDrives = DriveInfo.GetDrives();
                string exePath = Assembly.GetExecutingAssembly().Location;
                string dir = Path.GetDirectoryName(exePath);

                foreach (DriveInfo d in allDrives)
                {
                    // The upper-cased program directory is matched against root names such as C:\,
                    // so the program's own drive is listed even when it is fixed.
                    if ((dir.ToUpper().StartsWith(d.RootDirectory.Name) || d.DriveType == DriveType.Removable) && d.IsReady)
                    {
                        // The file system name stands in when the volume label is empty. A drive
                        // that is not ready (an empty card reader) is left out, as reading these
                        // properties on it throws.
                        string label = (d.VolumeLabel != null && d.VolumeLabel.Length != 0) ? d.VolumeLabel ?? "" : d.DriveFormat ?? "";
                        string line = d.RootDirectory.Name + " [" + FormatFileSize(d.TotalSize) + ", " + label + "]";
                        list.Add(line);
                    }
                }
            }
            // Order is ignored: the lists differ if their sizes differ or if any line is missing
            // from the other. With equal counts, lines are only tested for membership, so [A, A,
            // B] and [A, B, B] count as unchanged.
            if (list.Count != oldList.Count)
            {
                return true;
            }
            foreach (string str in oldList)
            {
                if (!list.Contains(str))
                {
                    return true;
                }
            }
            foreach (string str in list)
            {
                if (!oldList.Contains(str))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
