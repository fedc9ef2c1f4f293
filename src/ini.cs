using System.Collections.Generic;
using System.IO;

namespace DrariLix
{
    /// <summary>
    /// Reads and writes the plain text of an ini file: [section] lines and key=value lines.
    /// A missing file, section or key reads as "". Writing creates the file, the section or the
    /// key as needed, and replaces the value of a key that is already there.
    /// </summary>
    public class ini
    {
        private string path;

        public void INIFile(string INIPath)
        {
            path = INIPath;
        }

        private List<string> ReadLines()
        {
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        /// <summary>
        /// Index of the key's line in the section, or -1. sectionEnd is where a new key would go:
        /// after the section's last line, or -1 when the section is missing.
        /// </summary>
        private static int FindKey(List<string> lines, string Section, string Key, out int sectionEnd)
        {
            bool inSection = false;
            sectionEnd = -1;
            for (int i = 0; i < lines.Count; i++)
            {
                string line = lines[i].Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    inSection = line.Substring(1, line.Length - 2).Trim().Equals(Section, System.StringComparison.OrdinalIgnoreCase);
                    if (inSection)
                        sectionEnd = i + 1;
                    continue;
                }
                if (!inSection)
                    continue;
                if (line.Length > 0)
                    sectionEnd = i + 1;
                int eq = line.IndexOf('=');
                if (eq > 0 && line.Substring(0, eq).Trim().Equals(Key, System.StringComparison.OrdinalIgnoreCase))
                    return i;
            }
            return -1;
        }

        public string IniReadValue(string Section, string Key)
        {
            List<string> lines = ReadLines();
            int sectionEnd;
            int i = FindKey(lines, Section, Key, out sectionEnd);
            return i < 0 ? "" : lines[i].Substring(lines[i].IndexOf('=') + 1).Trim();
        }

        public void IniWriteValue(string Section, string Key, string Value)
        {
            List<string> lines = ReadLines();
            int sectionEnd;
            int i = FindKey(lines, Section, Key, out sectionEnd);
            if (i >= 0)
                lines[i] = Key + "=" + Value;
            else if (sectionEnd >= 0)
                lines.Insert(sectionEnd, Key + "=" + Value);
            else
            {
                lines.Add("[" + Section + "]");
                lines.Add(Key + "=" + Value);
            }
            File.WriteAllLines(path, lines);
        }
    }
}
