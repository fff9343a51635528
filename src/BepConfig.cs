/*
 * Binds the plug-in's three settings under Main. Hooks read them through Value, so Awake calls
 * Init before installing any hook. When InLobbyConfig counts as enabled, the same file is also
 * offered there.
 */
using BepInEx.Configuration;

namespace SimulacrumNormalStages
{
    /// <summary>
    /// The plug-in's settings, saved in its config file.
    /// </summary>
    public static class BepConfig
    {
        /// <summary>
        /// When this is off, the next-stage hook defers to the game and the per-wave log stays
        /// silent.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<bool> SpecialStages;
        public static ConfigEntry<float> SafeWardMaxTravelTime;

        public static void Init(ConfigFile config)
        {
            Enabled = config.Bind("Main", "Enabled", true, "Send the Simulacrum to normal stages.");
            SpecialStages = config.Bind("Main", "SpecialStages", true, "Also send it to special stages (moon, hidden realms and others), as small Simulacrum stages.");
            SafeWardMaxTravelTime = config.Bind("Main", "SafeWardMaxTravelTime", 30f, "Longest trip in seconds the safe ward takes to a new place; 0 or less for no limit.");
            if (ModCompatibilityInLobbyConfig.enabled)
            {
                ModCompatibilityInLobbyConfig.CreateFromBepInExConfigFile(config, SimulacrumNormalStages.PluginName);
            }
        }
    }
}
