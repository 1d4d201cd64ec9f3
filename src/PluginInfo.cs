/*
 * Holds the plugin's constant identifier, display name and version strings.
 */
namespace Melderel.LyricDisplay
{
    internal static class PluginInfo
    {
        public const string PLUGIN_GUID = "LyricDisplay";
        public const string PLUGIN_NAME = "LyricDisplay";
        public const string PLUGIN_VERSION = "1.0.4";
    }
}
