// Stand-in for BepInEx's configuration: a .cfg file of [Section] blocks whose entries carry their
// description, type and default above a "Key = value" line. Values use the invariant culture.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// A plain property here: setting it neither saves the file nor raises SettingChanged, as
        /// BepInEx does.
        /// </summary>
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly string owner;
        private readonly Dictionary<(string, string), string> read = new();
        private readonly List<(string section, string key, string value, string description, Type type, string def)> bound = new();

        public ConfigFile(string path, string owner)
        {
            this.path = path;
            this.owner = owner;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var raw in File.ReadAllLines(path))
            {
                var line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line[1..^1];
                else if (!line.StartsWith("#") && line.Contains('='))
                {
                    int eq = line.IndexOf('=');
                    read[(section, line[..eq].Trim())] = line[(eq + 1)..].Trim();
                }
            }
        }

        /// <summary>
        /// Binding the same section and key again makes a new entry and a second row; BepInEx
        /// returns the existing entry.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T> { Value = defaultValue };
            if (read.TryGetValue((section, key), out var text))
            {
                try { entry.Value = Parse<T>(text); }
                catch (Exception) { Console.WriteLine($"[Warning:   BepInEx] {Path.GetFileName(path)}: {section}.{key} = {text} is not a {typeof(T).Name}, the default is used"); }
            }
            bound.Add((section, key, Text(entry.Value), description, typeof(T), Text(defaultValue)));
            Save();
            return entry;
        }

        private static T Parse<T>(string text) => typeof(T).IsEnum
            ? (T)Enum.Parse(typeof(T), text, true)
            : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);

        private static string Text(object value) => value is bool b ? (b ? "true" : "false")
            : Convert.ToString(value, CultureInfo.InvariantCulture);

        // Every bound setting, and what the file held that nothing has bound yet.
        private void Save()
        {
            var s = new StringBuilder($"## Settings file was created by plugin {owner}{Environment.NewLine}");
            var known = bound.Select(b => (b.section, b.key)).ToHashSet();
            var rows = bound.Select(b => (b.section, b.key, b.value, b.description, b.type, b.def))
                .Concat(read.Where(kv => !known.Contains(kv.Key))
                    .Select(kv => (kv.Key.Item1, kv.Key.Item2, kv.Value, (string)null, (Type)null, (string)null)));
            foreach (var group in rows.GroupBy(r => r.Item1))
            {
                s.AppendLine().AppendLine($"[{group.Key}]");
                foreach (var (_, key, value, description, type, def) in group)
                {
                    s.AppendLine();
                    if (description != null) s.AppendLine("## " + description);
                    if (type != null) s.AppendLine("# Setting type: " + type.Name).AppendLine("# Default value: " + def);
                    if (type != null && type.IsEnum) s.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(type)));
                    s.AppendLine($"{key} = {value}");
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, s.ToString());
        }
    }
}
