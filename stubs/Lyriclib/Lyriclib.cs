// Stand-in for the Lyriclib mod, which brings flac playback: it reports whether its flac support is
// switched on in its own Lyriclib.cfg.
using BepInEx;
using BepInEx.Configuration;

namespace Lyriclib
{
    [BepInPlugin("Lyriclib", "Lyriclib", "1.0.0")]
    public sealed class LyriclibPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            LyriclibApi.FlacSupport = Config.Bind("General", "EnableFlacSupport", true, "Play the .flac tracks of the CustomBoomboxMusic folders.");
        }
    }

    public static class LyriclibApi
    {
        internal static ConfigEntry<bool> FlacSupport;

        public static bool IsFlacSupportEnabled => FlacSupport != null && FlacSupport.Value;
    }
}
