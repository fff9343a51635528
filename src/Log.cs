/*
 * Static wrapper that forwards each message, at its level, to one BepInEx ManualLogSource stored
 * by Init.
 */
using BepInEx.Logging;

namespace SimulacrumNormalStages
{
    internal static class Log
    {
        internal static ManualLogSource _logSource;

        /// <summary>
        /// Init must run before any other Log method, since each of them calls through _logSource
        /// and would throw while it is still null.
        /// </summary>
        internal static void Init(ManualLogSource logSource)
        {
            _logSource = logSource;
        }
        internal static void LogDebug(System.Object data) { _logSource.LogDebug(data); }
        internal static void LogError(System.Object data) { _logSource.LogError(data); }
        internal static void LogFatal(System.Object data) { _logSource.LogFatal(data); }
        internal static void LogInfo(System.Object data) { _logSource.LogInfo(data); }
        internal static void LogMessage(System.Object data) { _logSource.LogMessage(data); }
        internal static void LogWarning(System.Object data) { _logSource.LogWarning(data); }
    }
}
