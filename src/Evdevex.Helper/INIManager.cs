using System.IO;

namespace Evdevex.Helper
{
    /// <summary>
    /// INI 配置文件读写
    /// </summary>
    public static class INIManager
    {
        /// <summary>
        /// Serialises reads and writes within this process only.
        /// </summary>
        private static readonly object locker = new object();

        /// <summary>
        /// Per-user path under the roaming AppData folder. The log file sits in the same folder.
        /// </summary>
        public static string CurrentProcessIniPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Evdevex", "EvdevexBooth", "evdevexBooth.ini");
        }

        /// <summary>
        /// Creates the folder and an empty file only when the file is missing, so existing content
        /// is kept. Always returns true.
        /// </summary>
        public static bool CreateFile(string iniPath)
        {
            lock (locker)
            {
                if (!File.Exists(iniPath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(iniPath));
                    File.WriteAllText(iniPath, string.Empty);
                }
                return true;
            }
        }

        /// <summary>
        /// A missing file or key gives def. The value is everything after the first '=', trimmed,
        /// so "a = b=c" yields "b=c".
        /// </summary>
        public static string ReadIniData(string section, string key, string def, string iniPath)
        {
            lock (locker)
            {
                if (!File.Exists(iniPath))
                {
                    return def;
                }
                var lines = File.ReadAllLines(iniPath);
                var index = FindKey(lines, section, key, out _);
                return index < 0 ? def : lines[index].Substring(lines[index].IndexOf('=') + 1).Trim();
            }
        }

        public static bool WriteIniData(string section, string key, string value, string iniPath)
        {
            lock (locker)
            {
                CreateFile(iniPath);
                var lines = File.ReadAllLines(iniPath).ToList();
                var index = FindKey(lines, section, key, out int sectionEnd);
                if (index >= 0)
                {
                    // The whole line is rewritten as key=value, so spacing or other text on that
                    // line is lost.
                    lines[index] = key + "=" + value;
                }
                else if (sectionEnd >= 0)
                {
                    // Inserted right after the section's last key line, ahead of any trailing
                    // blank or ';' lines.
                    lines.Insert(sectionEnd, key + "=" + value);
                }
                else
                {
                    // When the section is not found, a new section is appended at the end of the
                    // file.
                    lines.Add("[" + section + "]");
                    lines.Add(key + "=" + value);
                }
                File.WriteAllLines(iniPath, lines);
                return true;
            }
        }

        /// <summary>
        /// 查找键所在行；sectionEnd 为该节最后一个键之后的行号（无此节为 -1）
        /// </summary>
        private static int FindKey(IList<string> lines, string section, string key, out int sectionEnd)
        {
            sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                var line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2).Trim(), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                    {
                        sectionEnd = i + 1;
                    }
                    continue;
                }
                // Blank and ';' lines are skipped and never move sectionEnd.
                if (!inSection || line.Length == 0 || line.StartsWith(";"))
                {
                    continue;
                }
                sectionEnd = i + 1;
                var equal = line.IndexOf('=');
                // equal > 0 means a line that starts with '=' has no key. Keys and sections match
                // case-insensitively, and the first matching key wins.
                if (equal > 0 && string.Equals(line.Substring(0, equal).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return i;
                }
            }
            return -1;
        }
    }
}
