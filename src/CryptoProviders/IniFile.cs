/*
 * Reads and writes values in one INI file through the Win32 private profile functions, passing the
 * stored path on every call. Reads fit into a 16384-character buffer and return an empty string
 * for a missing section or key, because that is the default passed in.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace GARDELIX.CryptoProviders
{
    class IniFile   
    {
        public string path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);
        
        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        public IniFile(string INIPath)
        {
            path = INIPath;
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, this.path);
        }

        public string IniReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(16384);
            GetPrivateProfileString(Section, Key, "", temp, 16384, this.path);
            return temp.ToString();
        }
    }
}
