using System;
using System.IO;

namespace com.sap.nw.nwbc.settings
{
    /// <summary>
    /// The client's settings, read from the file that the client program writes:
    /// &lt;ApplicationData&gt;/NWBC/settings.txt, one key=value a line. The file is read on each
    /// fetch, so a value the client has changed since is seen.
    /// </summary>
    public class Settings
    {
        public static readonly Settings INSTANCE = new Settings();

        private static string SettingsFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "NWBC", "settings.txt");

        /// <summary>
        /// Returns the value of the key, or null when the file or the key is missing.
        /// </summary>
        public string Fetch(string key)
        {
            if (!File.Exists(SettingsFile))
            {
                return null;
            }
            foreach (var line in File.ReadAllLines(SettingsFile))
            {
                var separator = line.IndexOf('=');
                if (separator > 0 && line.Substring(0, separator).Trim() == key)
                {
                    return line.Substring(separator + 1).Trim();
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the value of the key as a member of T, or the default when the key is missing or
        /// its value names no member.
        /// </summary>
        public T FetchEnum<T>(string key, T defaultValue) where T : struct
        {
            T value;
            return Enum.TryParse(Fetch(key), out value) && Enum.IsDefined(typeof(T), value) ? value : defaultValue;
        }
    }
}
