// Small working replacement for BepInEx: Config is the file BepInEx/config/<GUID>.cfg; Bind reads an edited value
// and writes the default of whatever is missing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;

namespace BepInEx
{
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }

        /// <summary>
        /// This stub drops Name and Version; BepInEx keeps them as properties beside the GUID.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
        }
    }

    public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
    {
        public ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            string guid = ((BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin))).GUID;
            Config = new ConfigFile(Path.Combine("BepInEx", "config", guid + ".cfg"));
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntryBase
    {
        public object BoxedValue { get; set; }
        public object DefaultValue { get; set; }
    }

    public class ConfigEntry<T> : ConfigEntryBase { }

    public class ConfigFile
    {
        readonly string path;
        readonly Dictionary<string, Dictionary<string, string>> sections = new Dictionary<string, Dictionary<string, string>>();

        public ConfigFile(string configPath)
        {
            path = configPath;
            Dictionary<string, string> section = null;
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] parts = line.Split(new[] { '=' }, 2);
                if (line.StartsWith("["))
                    sections[line.Trim('[', ']', ' ')] = section = new Dictionary<string, string>();
                else if (parts.Length == 2 && section != null)
                    section[parts[0].Trim()] = parts[1].Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue)
        {
            if (!sections.TryGetValue(section, out Dictionary<string, string> values))
                sections[section] = values = new Dictionary<string, string>();
            // This stub makes a new entry on every call, while BepInEx returns the entry it
            // already holds for that section and key.
            var entry = new ConfigEntry<T> { BoxedValue = defaultValue, DefaultValue = defaultValue };
            if (values.TryGetValue(key, out string text))
                entry.BoxedValue = Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            else
            {
                values[key] = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllLines(path, sections.SelectMany(pair => new[] { "[" + pair.Key + "]" }.Concat(pair.Value.Select(value => value.Key + " = " + value.Value)).Concat(new[] { "" })));
            }
            return entry;
        }
    }
}

namespace BepInEx.Logging
{
    // Imported by the plug-in's patches; nothing of it is called.
    public class ManualLogSource { }
}
