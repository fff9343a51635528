// Stand-in for the InLobbyConfig plug-in: a small working replacement that turns a BepInEx config
// file into an entry of fields, by section, in the list of mod settings the lobby shows.
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;

namespace InLobbyConfig
{
    public class ModConfigEntry
    {
        public string DisplayName;
        public Dictionary<string, List<Fields.ConfigField>> SectionFields = new Dictionary<string, List<Fields.ConfigField>>();
    }

    public static class ModConfigCatalog
    {
        public static readonly List<ModConfigEntry> entries = new List<ModConfigEntry>();

        public static void Add(ModConfigEntry entry) => entries.Add(entry);
    }
}

namespace InLobbyConfig.Fields
{
    /// <summary>A setting shown in the lobby; its value is the config entry's.</summary>
    public class ConfigField
    {
        readonly ConfigEntryBase entry;

        public ConfigField(ConfigEntryBase entry)
        {
            this.entry = entry;
        }

        public string DisplayName => entry.Key;

        public object Value
        {
            get => entry.BoxedValue;
            set => entry.BoxedValue = value;
        }
    }

    public static class ConfigFieldUtilities
    {
        public static ModConfigEntry CreateFromBepInExConfigFile(ConfigFile file, string displayName)
        {
            return new ModConfigEntry
            {
                DisplayName = displayName,
                SectionFields = file.entries.GroupBy(entry => entry.Section).ToDictionary(section => section.Key, section => section.Select(entry => new ConfigField(entry)).ToList()),
            };
        }
    }
}
