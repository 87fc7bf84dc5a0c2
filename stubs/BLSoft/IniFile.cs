// Stand-in for BLSoft.IniFile: reads "[Section]" and "key=value" lines and writes back any value it
// had to default.
using System;
using System.Collections.Generic;
using System.IO;

namespace BLSoft
{
    public class IniFile
    {
        private readonly string path;

        public IniFile(string path)
        {
            this.path = path;
        }

        public int ReadValueSaveIfMissing(string section, string key, int defaultValue)
        {
            return int.TryParse(ReadValueSaveIfMissing(section, key, defaultValue.ToString()), out int value) ? value : defaultValue;
        }

        public bool ReadValueSaveIfMissing(string section, string key, bool defaultValue)
        {
            return bool.TryParse(ReadValueSaveIfMissing(section, key, defaultValue.ToString()), out bool value) ? value : defaultValue;
        }

        public string ReadValueSaveIfMissing(string section, string key, string defaultValue)
        {
            List<string> lines = File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
            int sectionEnd = -1;
            bool inSection = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = string.Equals(line.Substring(1, line.Length - 2), section, StringComparison.OrdinalIgnoreCase);
                    if (inSection) sectionEnd = i + 1;
                    continue;
                }
                if (!inSection) continue;
                sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (eq > 0 && string.Equals(line.Substring(0, eq).Trim(), key, StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(eq + 1).Trim();
                }
            }
            if (sectionEnd < 0)
            {
                lines.Add("[" + section + "]");
                sectionEnd = lines.Count;
            }
            lines.Insert(sectionEnd, key + "=" + defaultValue);
            File.WriteAllLines(path, lines);
            return defaultValue;
        }
    }
}
