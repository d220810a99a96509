using System;
using System.IO;

namespace Emails4Melbefen
{
    /// <summary>
    /// Reads values from an INI file the way a Windows profile-string read does: key=value lines
    /// under [section] headers, names matched ignoring case, ';' comment lines skipped.
    /// </summary>
    public class IniFile
    {
        private readonly string path;

        public IniFile(string iniPath)
        {
            path = iniPath;
        }

        /// <summary>
        /// Returns the trimmed value of the first matching key, or "" when the section or key is
        /// not there.
        /// </summary>
        public string Read(string key, string section)
        {
            string current = null;
            foreach (var rawLine in File.ReadLines(path))
            {
                var line = rawLine.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    current = line.Substring(1, line.Length - 2).Trim();
                    continue;
                }
                var eq = line.IndexOf('=');
                if (line.StartsWith(";") || eq < 0) continue;
                if (string.Equals(current, section, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            return "";
        }
    }
}
