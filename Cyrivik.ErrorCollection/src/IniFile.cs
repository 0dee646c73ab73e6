/*
 * Wraps the Win32 private-profile calls so callers can read and write values in one INI file,
 * whose path is set in the constructor.
 */
using System.Text;
using System.Runtime.InteropServices;

namespace Cyrivik.ErrorCollection
{
    public class IniFile
    {
        /// <summary>
        /// Every profile call uses this path. It is public and writable, so changing it sends later
        /// reads and writes to another file.
        /// </summary>
        public string _path;

        [DllImport("kernel32")]
        private static extern long WritePrivateProfileString(string section, string key, string val, string filePath);

        [DllImport("kernel32")]
        private static extern int GetPrivateProfileString(string section, string key, string def, StringBuilder retVal, int size, string filePath);

        /// <summary>
        /// INIPath = Application Name developer_name/app_name/*.ini
        /// </summary>
        public IniFile(string INIPath)
        {
            _path = INIPath;
        }

        public void WriteValue(string Section, string Key, string Value)
        {
            WritePrivateProfileString(Section, Key, Value, _path);
        }

        public string ReadValue(string Section, string Key)
        {
            StringBuilder temp = new StringBuilder(255);

            // Because the default is empty, a missing file, section or key gives "" rather than
            // null. Longer values are cut to fit the 255-character buffer.
            GetPrivateProfileString(Section, Key, "", temp, temp.Capacity, _path);

            return temp.ToString();
        }
    }
}
