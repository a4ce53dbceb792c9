/*
 * Parses the whole file on each call and matches section and key names without regard to case. A
 * write loads every section, sets the one value and writes all sections back through
 * FileVersioning. Reads and writes take a lock on the instance, so within this process they do not
 * interleave.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.TouchpointAnalyticsClient.Commons.Objects;

namespace IXVEVO.TouchpointAnalyticsClient.Commons.Properties
{
    /// <summary>
    /// A Windows-style INI file ("[Section]" then "Key=Value" lines), written through <see cref="FileVersioning"/>.
    /// </summary>
    public class IniFile
    {
        private readonly string _path;

        public IniFile(string path)
        {
            _path = path;
        }

        /// <summary>
        /// Deletes the file; every setting reads its default again.
        /// </summary>
        public void Reset()
        {
            if (File.Exists(_path)) File.Delete(_path);
        }

        private Dictionary<string, Dictionary<string, string>> Load()
        {
            var sections = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(_path)) return sections;
            Dictionary<string, string> current = null;
            foreach (string raw in File.ReadAllLines(_path))
            {
                string line = raw.Trim();
                // Repeated section headers merge into one section; lines before the first header
                // and lines without "=" are skipped, so AddSetting does not write them back.
                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    string name = line.Substring(1, line.Length - 2);
                    if (!sections.TryGetValue(name, out current))
                    {
                        current = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                        sections[name] = current;
                    }
                }
                else if (current != null && line.Contains("="))
                {
                    int index = line.IndexOf('=');
                    // The split is at the first "=", so "Url = a=b" gives key "Url" and value
                    // "a=b"; a later line with the same key wins.
                    current[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
                }
            }
            return sections;
        }

        public string GetSetting(string section, string key, string defaultValue = null)
        {
            lock (this)
            {
                // A missing file, section or key gives defaultValue.
                return Load().TryGetValue(section, out var values) && values.TryGetValue(key, out string value) ? value : defaultValue;
            }
        }

        public bool GetBoolSetting(string section, string key, bool defaultValue)
        {
            // bool.TryParse accepts "true" or "false" in any case; anything else, including a
            // missing key, gives defaultValue.
            return bool.TryParse(GetSetting(section, key), out bool value) ? value : defaultValue;
        }

        public void AddSetting(string section, string key, object value)
        {
            lock (this)
            {
                var sections = Load();
                if (!sections.TryGetValue(section, out var values))
                {
                    values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    sections[section] = values;
                }
                // Convert.ToString stores a bool as "True" or "False" and a null value as an empty
                // string.
                values[key] = Convert.ToString(value);
                var lines = sections.SelectMany(s => new[] { $"[{s.Key}]" }.Concat(s.Value.Select(v => $"{v.Key}={v.Value}")));
                FileVersioning.Instance.SetString(new FileInfo(_path), string.Join(Environment.NewLine, lines) + Environment.NewLine);
            }
        }
    }
}
