/*
 * Detects whether the InLobbyConfig plugin is loaded and, if it is, adds a BepInEx config file to
 * its catalog under a given display name.
 */
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using InLobbyConfig.Fields;
using System.Runtime.CompilerServices;

namespace SimulacrumNormalStages
{
    public static class ModCompatibilityInLobbyConfig
    {
        private static bool? _enabled;
        public static bool enabled
        {
            get
            {
                // The check runs once against the chainloader's loaded plugins, and the result is
                // cached for later reads.
                if (_enabled == null)
                {
                    _enabled = Chainloader.PluginInfos.ContainsKey("com.KingEnderBrine.InLobbyConfig");
                }
                return (bool)_enabled;
            }
        }

        /// <summary>
        /// Callers should check enabled first. NoInlining keeps the InLobbyConfig types inside this
        /// method, so they are resolved only when it runs.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
        public static void CreateFromBepInExConfigFile(ConfigFile config, string displayName)
        {
            InLobbyConfig.ModConfigCatalog.Add(ConfigFieldUtilities.CreateFromBepInExConfigFile(config, displayName));
        }
    }
}
