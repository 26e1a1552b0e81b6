// Stands in for the maker's helper library: the application settings, an INI file
// <DataFolder>/<application name>.ini (or, while that is missing, <application name>.ini beside the
// program) kept in memory; values are read and written in invariant culture.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;

namespace Evvarix.Helpers
{
    /// <summary>
    /// Process-wide settings: [section] key=value pairs of an INI file, cached in memory.
    /// Write changes only the cache; Flush and Save write it to the file.
    /// </summary>
    public class Settings
    {
        #region Fields
        private static readonly object _sync = new object();
        private static Settings _instance;
        private static string _dataFolder;
        private readonly Dictionary<string, Dictionary<string, string>> _sections = NewTable<Dictionary<string, string>>();
        private bool _dirty;
        #endregion

        #region Data folder
        /// <summary>
        /// The application's data folder: %ProgramData%\&lt;entry assembly name&gt; unless set.
        /// Setting it (for example in a test) makes the settings reload from the new folder;
        /// the log file and other data files go there too.
        /// </summary>
        public static string DataFolder
        {
            get => _dataFolder ?? (_dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), AppName));
            set { lock (_sync) { _dataFolder = value; _instance?.Load(); } }
        }

        /// <summary>
        /// Name of the entry assembly, or of the process where there is none (test hosts).
        /// </summary>
        internal static string AppName { get; } = Assembly.GetEntryAssembly()?.GetName().Name ?? Process.GetCurrentProcess().ProcessName;

        private static string FilePath => Path.Combine(DataFolder, AppName + ".ini");
        #endregion

        #region Construction
        private Settings() { }

        /// <summary>
        /// Returns the settings of the process; the file is read on first use, and again when
        /// <paramref name="reload"/> is true (unsaved writes are then discarded).
        /// </summary>
        public static Settings GetInstance(bool reload = false)
        {
            lock (_sync)
            {
                if (_instance == null)
                    (_instance = new Settings()).Load();
                else if (reload)
                    _instance.Load();
                return _instance;
            }
        }

        private static Dictionary<string, T> NewTable<T>() => new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);

        private void Load()
        {
            lock (_sync)
            {
                _sections.Clear();
                _dirty = false;
                // Without a file in the data folder, the default file beside the program is read.
                string path = File.Exists(FilePath) ? FilePath : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, AppName + ".ini");
                try
                {
                    if (!File.Exists(path))
                        return;
                    Dictionary<string, string> section = Section("");
                    foreach (string raw in File.ReadAllLines(path))
                    {
                        string line = raw.Trim();
                        int eq = line.IndexOf('=');
                        if (line.StartsWith("[") && line.EndsWith("]"))
                            section = Section(line.Substring(1, line.Length - 2).Trim());
                        else if (eq > 0 && !line.StartsWith(";") && !line.StartsWith("#"))
                            section[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error($"Settings: cannot read {path}: {ex.Message}");
                }
            }
        }

        private Dictionary<string, string> Section(string name)
        {
            if (!_sections.TryGetValue(name, out Dictionary<string, string> section))
                _sections[name] = section = NewTable<string>();
            return section;
        }
        #endregion

        #region Read and write
        /// <summary>
        /// Reads a value; a missing key or a value that does not parse as <typeparamref name="T"/> gives
        /// <paramref name="defaultValue"/>. Supports string, bool, numbers, enums and IPAddress.
        /// </summary>
        public T Read<T>(string section, string key, T defaultValue)
        {
            string text;
            lock (_sync)
            {
                if (!_sections.TryGetValue(section ?? "", out Dictionary<string, string> s) || !s.TryGetValue(key ?? "", out text))
                    return defaultValue;
            }
            try
            {
                Type t = typeof(T);
                object value;
                if (t == typeof(string))
                    value = text;
                else if (t.IsEnum)
                    value = Enum.Parse(t, text, true);
                else if (t == typeof(IPAddress))
                    value = IPAddress.Parse(text);
                else if (t == typeof(double))
                    value = double.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
                else
                    value = Convert.ChangeType(text, t, CultureInfo.InvariantCulture);
                return (T)value;
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads an enum value by name (case-insensitive); a missing key or an unknown name gives the default.
        /// </summary>
        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct, Enum => Read(section, key, defaultValue);

        /// <summary>
        /// Writes a value into the cache (invariant culture); Flush or Save persists it.
        /// </summary>
        public void Write<T>(string section, string key, T value)
        {
            string text = Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            lock (_sync)
            {
                Section(section ?? "")[key] = text;
                _dirty = true;
            }
        }

        /// <summary>
        /// Writes the file if anything was written since it was last read or saved.
        /// </summary>
        public void Flush()
        {
            lock (_sync)
                if (_dirty)
                    Save();
        }

        /// <summary>
        /// Writes the whole cache to the file, creating its folder.
        /// </summary>
        public void Save()
        {
            lock (_sync)
            {
                try
                {
                    StringBuilder sb = new StringBuilder();
                    foreach (KeyValuePair<string, Dictionary<string, string>> section in _sections)
                    {
                        if (section.Value.Count == 0)
                            continue;
                        if (section.Key.Length > 0)
                            sb.Append('[').Append(section.Key).Append(']').AppendLine();
                        foreach (KeyValuePair<string, string> kv in section.Value)
                            sb.Append(kv.Key).Append('=').Append(kv.Value).AppendLine();
                        sb.AppendLine();
                    }
                    Directory.CreateDirectory(DataFolder);
                    File.WriteAllText(FilePath, sb.ToString());
                    _dirty = false;
                }
                catch (Exception ex)
                {
                    Logger.GetInstance().Error($"Settings: cannot write {FilePath}: {ex.Message}");
                }
            }
        }
        #endregion
    }
}
