/*
 * Connects a boombox-lyrics mod to the game through BepInEx. Awake binds the config, builds the
 * lyric library, song tracker and three renderers, and patches the boombox and HUD methods with
 * Harmony. Each Update polls the tracked audio sources, loads or reuses a lyric timeline per
 * source, and fills the shared _renderTracks list along with _cachedSkipReason. OnGUI reads those
 * two fields on Repaint and tries the game-HUD text first, then the UI overlay, then the IMGUI
 * renderer. Config values are read through _cfg* fields, which RefreshConfigCache refills when a
 * watched entry changes and every 2 seconds.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// As a BaseUnityPlugin this is a Unity MonoBehaviour. Awake runs once when the plugin loads,
    /// while Update and OnGUI run every frame and talk to each other only through the fields below.
    /// </summary>
    [BepInPlugin(PluginInfo.PLUGIN_GUID, PluginInfo.PLUGIN_NAME, PluginInfo.PLUGIN_VERSION)]
    public sealed class LyricDisplayPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Both statics are set at the very start of Awake, before the Enabled check. They are
        /// therefore set even when the mod stays inactive.
        /// </summary>
        internal static ManualLogSource Log;
        internal static LyricDisplayPlugin Instance;

        /// <summary>
        /// Raw config entries. The per-frame paths read the _cfg* copies made by RefreshConfigCache
        /// instead of these, except _toggleKey (ParseToggleKey) and _preloadMusicFolders
        /// (PumpPreload).
        /// </summary>
        private ConfigEntry<bool> _enabled;
        private ConfigEntry<string> _toggleKey;
        private ConfigEntry<float> _verticalOffset;
        private ConfigEntry<float> _horizontalOffset;
        private ConfigEntry<int> _fontSize;
        private ConfigEntry<bool> _showNextLine;
        private ConfigEntry<float> _backgroundAlpha;
        private ConfigEntry<float> _holdAfterEnd;
        private ConfigEntry<LyricAlign> _textAlign;
        private ConfigEntry<bool> _showHeader;
        private ConfigEntry<bool> _showDetails;
        private ConfigEntry<bool> _showTitle;
        private ConfigEntry<bool> _showArtist;
        private ConfigEntry<bool> _showAlbum;
        private ConfigEntry<bool> _showOtherInfo;
        private ConfigEntry<bool> _showInSpectate;
        private ConfigEntry<float> _maxAudioDistance;
        private ConfigEntry<int> _maxSimultaneousSources;
        private ConfigEntry<bool> _gradientEnabled;
        private ConfigEntry<string> _playedColor;
        private ConfigEntry<string> _unplayedColor;

        // Optional low-battery pitch recovery fix for boomboxes.
        private ConfigEntry<bool> _fixLowBatteryPitch;

        // Re-print the low-level tracking diagnostics.
        private ConfigEntry<bool> _verboseLogging;

        // Native HUD lyrics: drawn through the game's own HUD text.
        private ConfigEntry<bool> _useNativeHudLyrics;

        // Draw the lyrics on the mod's own UI overlay.
        private ConfigEntry<bool> _showUiLyrics;

        // Name-driven indexed lyric library (plus optional External folders).
        private LyricLibrary _library;

        // Folders under the plugins root whose names hold one of these are lyric folders too.
        private static readonly string[] PluginLyricFolderTokens = { "CustomBoomboxMusic", "Lyrics" };

        // Tracks each registered AudioSource / BoomboxItem and the song it is playing.
        private SongTracker _tracker;

        /// <summary>
        /// IMGUI renderer, the last resort in OnGUI. It is built with the plugin's Fonts folder and
        /// the native-HUD setting as it stood at load time.
        /// </summary>
        private LyricHudRenderer _renderer;

        // TMP lyric overlay (UI version).
        private TmpLyricOverlay _tmpOverlay;

        // Set once the UI overlay fails; the next renderer takes over for the rest of the session.
        private bool _tmpOverlayFailed = false;

        /// <summary>
        /// Game-HUD renderer. It is attached either by the HUDManager.Start postfix through
        /// OnHudManagerStarted or lazily by EnsureNativeLyricAttached.
        /// </summary>
        private NativeLyricText _nativeLyric;
        // Set when the game HUD text fails so the next renderer can draw lyrics.
        private bool _nativeLyricFailed = false;

        // Tracker polls are skipped for a few frames while no source is active.
        private const int IdlePollInterval = 6;
        /// <summary>
        /// Frames left before the next idle tracker poll; 0 means poll now. After a poll finds
        /// nothing it is set to 6 and counts down 5, 4, … 0 over the next six frames, so while idle
        /// the tracker is polled on every seventh frame.
        /// </summary>
        private int _idlePollCountdown = 0;
        /// <summary>
        /// Written by Update and read by OnGUI. Any non-null value, including "no audio source
        /// within range", makes OnGUI hide the overlays and draw nothing.
        /// </summary>
        private string _cachedSkipReason = null;
        // Per-frame player position cache so the source scan does not call into reflection per source.
        private Vector3 _playerPosition = Vector3.zero;
        /// <summary>
        /// Static camera cache for GetLocalPlayerPosition. It is refilled when Unity reports the
        /// camera as destroyed.
        /// </summary>
        private static Camera _mainCamera;
        private static Transform _mainCameraTransform;

        // Pre-parsed config cache: re-read ConfigEntry values when a SettingChanged
        // event fires, and every 2 seconds, instead of on every OnGUI pass.
        private bool _configDirty = true;
        /// <summary>
        /// float.MinValue makes the 2-second age check pass on the first Update even if the dirty
        /// flag were cleared.
        /// </summary>
        private float _lastConfigRefresh = float.MinValue;
        /// <summary>
        /// _diagPlaying and _diagInitialized limit the HUD state log to changes between "some
        /// sources" and "no sources". The two gradient flags make their messages print once per
        /// session.
        /// </summary>
        private bool _diagPlaying;
        private bool _diagInitialized;
        private bool _diagGradientLogged;
        private bool _diagNoWordTagsLogged;
        /// <summary>
        /// Start values match the Bind defaults. They stand until the first RefreshConfigCache
        /// overwrites them.
        /// </summary>
        private float _cfgHorizontalOffset = 0f;
        private bool _cfgShowUiLyrics = false;
        private bool _cfgEnabled = true;
        private bool _cfgShowHeader = true;
        private bool _cfgShowDetails = true;
        private bool _cfgShowTitle = true;
        private bool _cfgShowArtist = true;
        private bool _cfgShowAlbum = true;
        private bool _cfgShowOtherInfo = true;
        private bool _cfgShowNextLine = true;
        private float _cfgVerticalOffset = 0.26f;
        private int _cfgFontSize = 22;
        private float _cfgBackgroundAlpha = 0.55f;
        private LyricAlign _cfgTextAlign = LyricAlign.Center;
        private bool _cfgGradientEnabled = true;
        private bool _cfgUseNativeHudLyrics = true;
        private bool _cfgShowInSpectate = true;
        private float _cfgMaxAudioDistance = 35f;
        private int _cfgMaxSimultaneousSources = 3;
        private float _cfgHoldAfterEnd = 4f;
        private Color _cfgPlayedColor = Color.red;
        private Color _cfgUnplayedColor = Color.white;
        /// <summary>
        /// Null at start, so the first refresh always parses both color strings.
        /// </summary>
        private string _lastPlayedColorStr;
        private string _lastUnplayedColorStr;

        /// <summary>
        /// The default End key matches the ToggleDisplayKey default. _displayToggled true means
        /// lyrics are shown, and while _toggleKeyParsed is false the hotkey does nothing.
        /// </summary>
        private KeyCode _toggleKeyCode = KeyCode.End;
        private bool _displayToggled = true;
        private bool _toggleKeyParsed = false;

        // PreloadMusicFolders: an opt-in that reads the music folders while the main menu is
        // still up, ahead of the online / LAN mode. The setting decides when this mod's lyric
        // and track indexes are built.
        private ConfigEntry<bool> _preloadMusicFolders;

        // Retry cadence of the preload: a failed attempt is retried after this interval. The
        // 30 s ceiling stops the poll for good when the folder is genuinely unreadable.
        private const float PreloadRetryInterval = 2f;
        /// <summary>
        /// Measured from the first preload attempt. The limit is only checked after a failed
        /// attempt.
        /// </summary>
        private const float PreloadGiveUpAfterSeconds = 30f;

        /// <summary>
        /// -1 means no attempt has started yet. float.MinValue for the last try lets the first
        /// attempt run at once.
        /// </summary>
        private float _preloadFirstTryTime = -1f;
        private float _lastPreloadTry = float.MinValue;
        private bool _preloadDone;

        // Spectate handling: while the local player is dead (spectating after death) lyrics
        // are hidden unless ShowInSpectate is true. We use reflection so we do not have to
        // reference StartOfRound's members at compile time and can defend against names that
        // differ across versions.
        private static Type _startOfRoundType;
        /// <summary>
        /// Filled by IsSpectating on its first call. GetLocalPlayerPosition reuses them but never
        /// resolves them itself.
        /// </summary>
        private static PropertyInfo _instanceProperty;
        private static PropertyInfo _localPlayerProperty;
        private static PropertyInfo _isDeadProperty;
        // Game's own SpectateUI behaviour; active and enabled while spectating.
        private static FieldInfo _spectateUiField;
        /// <summary>
        /// Once set, IsSpectating always returns false for the rest of the session, so lyrics keep
        /// showing.
        /// </summary>
        private static bool _spectateReflectFailed;
        private static PropertyInfo _playerTransformProperty;

        // --- per-frame source collection ---
        private readonly Dictionary<int, LyricTimeline> _timelineBySource = new Dictionary<int, LyricTimeline>();
        /// <summary>
        /// Stores the tracker's Version for each source id. If a source starts a new song, the
        /// version no longer matches and the timeline is loaded again even though the id is the
        /// same.
        /// </summary>
        private readonly Dictionary<int, int> _timelineVersionBySource = new Dictionary<int, int>();
        /// <summary>
        /// Reused every frame so the loop in Update does not allocate.
        /// </summary>
        private readonly HashSet<int> _activeSourceIds = new HashSet<int>();
        private readonly List<int> _staleSourceIds = new List<int>();
        /// <summary>
        /// EmptyTracks is one shared empty list. It is assigned rather than cleared, so nothing may
        /// add to _activeTracks while it points here.
        /// </summary>
        private List<ActiveTrackState> _activeTracks = EmptyTracks;
        private static readonly List<ActiveTrackState> EmptyTracks = new List<ActiveTrackState>(0);
        /// <summary>
        /// Render-track objects are reused across frames. Update rewrites them in place and trims
        /// the list, and OnGUI passes the same list to whichever renderer draws.
        /// </summary>
        private readonly List<LyricRenderTrack> _renderTracks = new List<LyricRenderTrack>();

        // Scene names cache: reset on activeSceneChanged so the guard can stop scanning
        // every Update tick while a non-game scene is active.
        private static bool _sceneCacheValid = false;
        /// <summary>
        /// _sceneCacheValid is cleared by the activeSceneChanged handler registered in Awake, so
        /// the scene name is read once per scene.
        /// </summary>
        private static bool _sceneIsGame = false;
        private static string _gameSceneSkipReason;

        /// <summary>
        /// Unity calls Awake once. It sets up config, services and patches in that order, because
        /// the patches and the later logging use the library and tracker built here.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // BepInEx stores each entry under its section and key. Renaming either one creates a
            // fresh entry with the default value instead of keeping the user's setting.
            _enabled = Config.Bind("General", "Enabled", true,
                "Master switch of LyricDisplay. True = the mod loads and runs. False = the mod stays "
                + "completely inactive: none of its Harmony hooks are applied, no lyrics are tracked and "
                + "nothing is drawn, so it does not take part in the game until it is re-enabled and the game is restarted.");
            _toggleKey = Config.Bind("General", "ToggleDisplayKey", "End",
                "Key to show/hide the HUD. Unity KeyCode name, e.g. F9 or End.");
            _verticalOffset = Config.Bind("Display", "VerticalOffset", 0.26f,
                "Height of the lyrics from the bottom of the screen (0-1). 0.13 sits right above the inventory bar.");
            _horizontalOffset = Config.Bind("Display", "HorizontalOffset", 0f,
                "Shift the panel left/right as a fraction of screen width. Negative = left, positive = right.");
            _fontSize = Config.Bind("Display", "FontSize", 22, "Font size of the lyrics.");
            _showNextLine = Config.Bind("Display", "ShowNextLine", true, "Show the next lyric line below the current one.");
            _backgroundAlpha = Config.Bind("Display", "BackgroundAlpha", 0.55f,
                "Background darkness (0 = transparent, 1 = solid).");
            _holdAfterEnd = Config.Bind("Display", "HoldAfterEnd", 4f,
                "How long the last line stays after the music stops (seconds).");
            _textAlign = Config.Bind("Display", "TextAlign", LyricAlign.Center,
                "Align text inside the panel: Left, Center or Right.");
            // At draw time this switch and TrackDetails.Enabled are combined with AND, so the
            // details line only shows when both are true.
            _showHeader = Config.Bind("Display", "ShowHeader", true,
                "Show the song details above the lyrics. Kept for compatibility and equivalent to the "
                + "master switch of the 'TrackDetails' section; that section's switches can turn the parts off individually.");
            _showDetails = Config.Bind("TrackDetails", "Enabled", true,
                "Master switch of the song-details line above the lyrics. Off hides the line entirely, "
                + "no matter what the switches below say. Works with every renderer (native HUD, UI "
                + "overlay, IMGUI).");
            _showTitle = Config.Bind("TrackDetails", "ShowTitle", true,
                "Show the track title in the song-details line.");
            _showArtist = Config.Bind("TrackDetails", "ShowArtist", true,
                "Show the artist in the song-details line.");
            _showAlbum = Config.Bind("TrackDetails", "ShowAlbum", true,
                "Show the album in the song-details line.");
            _showOtherInfo = Config.Bind("TrackDetails", "ShowOtherInfo", true,
                "Show extra tag information - comment, genre, track number, year - in the song-details "
                + "line, joined after the album.");
            // Only takes effect through IsSpectating, which Update calls just while this is false.
            _showInSpectate = Config.Bind("Display", "ShowInSpectate", true,
                "Show lyrics while spectating after death. Set false to hide them.");
            _maxAudioDistance = Config.Bind("Distance", "MaxAudioDistance", 35f,
                "Max distance to show a boombox's lyrics. Farther boomboxes are ignored.");
            // Passed straight to the tracker's Poll together with the distance limit.
            _maxSimultaneousSources = Config.Bind("Distance", "MaxSimultaneousSources", 3,
                "Max number of boomboxes shown at once (closest first).");
            _gradientEnabled = Config.Bind("Gradient", "GradientEnabled", true,
                "Karaoke gradient: played words are tinted, upcoming words stay the unplayed color.");
            _playedColor = Config.Bind("Gradient", "PlayedColor", "FF0000",
                "Color of already-played words (hex RGB, e.g. FF0000).");
            _unplayedColor = Config.Bind("Gradient", "UnplayedColor", "FFFFFF",
                "Color of not-yet-played words (hex RGB, e.g. FFFFFF).");
            // Copied into BoomboxBatteryFix.Enabled below, both now and on every change. The
            // Update postfix itself is patched in regardless of this value.
            _fixLowBatteryPitch = Config.Bind("Fixes", "FixLowBatteryPitchAfterRecharge", false,
                "After a low battery recharges above 5%, restore the boombox pitch to normal. "
                + "Vanilla keeps the lowered pitch until the music stops.");
            _verboseLogging = Config.Bind("Diagnostics", "VerboseLogging", false,
                "Re-print the low-level tracking diagnostics even while nothing changes (at most one "
                + "line per topic every 30s). Enable only while troubleshooting.");

            // Native HUD lyrics
            _useNativeHudLyrics = Config.Bind("Display", "UseNativeHudLyrics", true,
                "Draw the lyrics with the game's own HUD and the Chinese glyphs the session already "
                + "has loaded: a TextMeshPro label inside the HUD hierarchy the game builds, drawn "
                + "with the HUD's own font asset, so installed Chinese localization / font packs "
                + "are picked up automatically. Off: the bundled / system font and this mod's own "
                + "renderers instead. This is the default renderer.");
            _showUiLyrics = Config.Bind("Display", "UseUiLyrics", false,
                "Draw the lyrics on this mod's own screen space overlay canvas with a TextMeshPro label "
                + "(the UI version). Off by default, because the game's own HUD text is the default renderer. "
                + "Enable this to draw with the UI label instead, for example while the native HUD text is "
                + "switched off or unavailable. With both this and the native HUD text switched off nothing is drawn at all; when an enabled renderer fails, the IMGUI "
                + "overlay is used as the last resort so the lyrics stay visible.");

            // Preload the music folders before the online / LAN mode is chosen. Off by default.
            _preloadMusicFolders = Config.Bind("General", "PreloadMusicFolders", false,
                "[Warning] Do not use this feature unless you know what you are doing. "
                + "Preload the music folders before the mode is chosen: with this on, the music "
                + "folders are read while the main menu is still up - before the player picks the "
                + "online or the LAN mode - instead of waiting for the first boombox to play. Meant "
                + "only for troubleshooting folder / index problems, because it loads the folders "
                + "earlier than the game would and costs loading time and memory for a session that "
                + "may never touch a boombox. Every session with this switch on logs the warning "
                + "above as well.");

            // Everything after this point is skipped, leaving the library, tracker and renderers
            // null. Update and OnGUI then stop early once the first refresh copies false into
            // _cfgEnabled.
            if (!_enabled.Value)
            {
                // Checked before any patching so disabling the mod really means it stays inactive.
                Log.LogInfo("LyricDisplay is disabled in the config; the mod stays inactive (no hooks, no lyric tracking, no HUD text).");
                return;
            }

            // Lyric and font folders are resolved next to the plugin DLL. If no directory name can
            // be taken from the assembly location, the current directory is used.
            var dir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? ".";
            // Uses "Lyrics", or "Lyric" when only that exists.
            _library = new LyricLibrary(ResolveLyricsFolder(dir));
            _tracker = new SongTracker();
            _renderer = new LyricHudRenderer(Path.Combine(dir, "Fonts"), _useNativeHudLyrics.Value);
            _tmpOverlay = new TmpLyricOverlay();
            // The session-glyph flag is set here from the load-time value and kept in step by
            // RefreshConfigCache afterwards.
            _tmpOverlay.UseSessionGlyphs = _useNativeHudLyrics.Value;
            _nativeLyric = new NativeLyricText();
            _nativeLyric.UseSessionGlyphs = _useNativeHudLyrics.Value;

            // Also index the lyric folders under the plugins root (for example CustomBoomboxMusic).
            _library.AddPluginLyricFolders(Paths.PluginPath, PluginLyricFolderTokens);

            // Using the plugin GUID as the Harmony id keeps these patches grouped under this
            // plugin.
            var harmony = new Harmony(PluginInfo.PLUGIN_GUID);

            // Hook BoomboxItem.StartMusic so we know exactly which AudioSource just started playing a song.
            var boomboxType = AccessTools.TypeByName("BoomboxItem");
            // AccessTools returns null for a missing type or method. Each patch is then skipped
            // with a warning instead of throwing and stopping the rest of Awake.
            var startMusicMethod = boomboxType != null ? AccessTools.Method(boomboxType, "StartMusic") : null;
            if (startMusicMethod != null)
            {
                // The postfix runs after the game's StartMusic returns, so the tracker sees the
                // source once it has been set up to play.
                harmony.Patch(startMusicMethod,
                    postfix: new HarmonyMethod(typeof(SongTracker), nameof(SongTracker.StartMusicPostfix)));
                Log.LogInfo("Hooked BoomboxItem.StartMusic for lyric tracking");
            }
            else
            {
                Log.LogWarning("BoomboxItem.StartMusic not found - lyric tracking unavailable");
            }

            // Optional fix: after a low battery recharges above 5%, restore the boombox pitch.
            // Toggled by the "FixLowBatteryPitchAfterRecharge" config entry (off by default).
            var updateMethod = boomboxType != null ? AccessTools.Method(boomboxType, "Update") : null;
            if (updateMethod != null)
            {
                // This postfix runs on every boombox Update. Whether it changes anything depends
                // on BoomboxBatteryFix.Enabled.
                harmony.Patch(updateMethod,
                    postfix: new HarmonyMethod(typeof(BoomboxBatteryFix), nameof(BoomboxBatteryFix.UpdatePostfix)));
                Log.LogInfo("Hooked BoomboxItem.Update for low-battery pitch recovery fix");
            }
            else
            {
                Log.LogWarning("BoomboxItem.Update not found - low-battery pitch recovery unavailable");
            }

            // Attach the native HUD lyric text as soon as the game's HUD starts.
            var hudManagerType = AccessTools.TypeByName("HUDManager");
            var hudStartMethod = hudManagerType != null
                ? AccessTools.Method(hudManagerType, "Start")
                : null;
            var hudStartPatch = AccessTools.Method(typeof(NativeLyricText), nameof(NativeLyricText.HudStartPostfix));
            // Both the game method and this mod's postfix must resolve. Otherwise attachment is
            // left to EnsureNativeLyricAttached, which Update calls every frame.
            if (hudStartMethod != null && hudStartPatch != null)
            {
                harmony.Patch(hudStartMethod, postfix: new HarmonyMethod(hudStartPatch));
                Log.LogInfo("Hooked HUDManager.Start for the native HUD lyric text");
            }
            else
            {
                Log.LogWarning("HUDManager.Start not found - the native HUD lyric text is attached lazily instead");
            }

            Log.LogInfo($"LyricDisplay v{PluginInfo.PLUGIN_VERSION} loaded; {_library.Count} lyric file(s) indexed from {_library.Folder} (plus {_library.ExternalCount} from CustomBoomboxMusic / lyric folders under the plugins root)");
            // Counts both the main lyric folder and the external folders. The warning only appears
            // when neither found a file.
            if (_library.Count + _library.ExternalCount == 0)
            {
                Log.LogWarning(
                    $"No .lrc lyric file was found. Put the lyric files in '{Path.Combine(dir, "Lyrics")}' (a folder named 'Lyric' works too), or next to the music inside a 'CustomBoomboxMusic' folder, and name every file exactly like its audio track.");
            }

            // The hotkey is parsed again on each change. ParseToggleKey also runs once below so
            // the setting is valid before the first OnGUI.
            _toggleKey.SettingChanged += (s, e) => ParseToggleKey();
            _fixLowBatteryPitch.SettingChanged += (s, e) => BoomboxBatteryFix.Enabled = _fixLowBatteryPitch.Value;
            BoomboxBatteryFix.Enabled = _fixLowBatteryPitch.Value;
            ParseToggleKey();
            // Clearing both scene fields makes the next GameSceneSkipReason and IsInGameScene
            // calls read the new scene's name.
            SceneManager.activeSceneChanged += (previous, next) => { _sceneCacheValid = false; _gameSceneSkipReason = null; };
            _verboseLogging.SettingChanged += (s, e) => Diag.Verbose = _verboseLogging.Value;
            Diag.Verbose = _verboseLogging.Value;

            // Toggling the setting either way resets the retry window. Switching it back on after
            // a finished or abandoned preload starts a full new 30-second attempt.
            _preloadMusicFolders.SettingChanged += (s, e) =>
            {
                _preloadFirstTryTime = -1f;
                _lastPreloadTry = float.MinValue;
                _preloadDone = false;
                if (_preloadMusicFolders.Value)
                {
                    LogPreloadWarning();
                }
            };
            if (_preloadMusicFolders.Value)
            {
                LogPreloadWarning();
            }

            // Each watched entry marks the cache dirty, so the next Update refreshes it at once.
            // Entries not listed here, such as the TrackDetails switches, reach the cache through
            // the 2-second periodic refresh.
            WatchConfig(_enabled);
            WatchConfig(_toggleKey);
            WatchConfig(_verticalOffset);
            WatchConfig(_horizontalOffset);
            WatchConfig(_fontSize);
            WatchConfig(_showNextLine);
            WatchConfig(_backgroundAlpha);
            WatchConfig(_holdAfterEnd);
            WatchConfig(_textAlign);
            WatchConfig(_showHeader);
            WatchConfig(_showInSpectate);
            WatchConfig(_maxAudioDistance);
            WatchConfig(_maxSimultaneousSources);
            WatchConfig(_gradientEnabled);
            WatchConfig(_playedColor);
            WatchConfig(_unplayedColor);
            WatchConfig(_fixLowBatteryPitch);
            WatchConfig(_verboseLogging);
            WatchConfig(_useNativeHudLyrics);
            WatchConfig(_showUiLyrics);
        }

        /// <summary>
        /// Subscribes a handler that only raises _configDirty. The actual read happens in
        /// RefreshConfigCache on the next Update.
        /// </summary>
        private void WatchConfig<T>(ConfigEntry<T> entry)
        {
            entry.SettingChanged += (s, e) => _configDirty = true;
        }

        // --- Track polling (every frame) ---
        private void Update()
        {
            // Runs before the library check, so it is called even when Awake returned early.
            LyriclibBridge.Poll(Log);
            if (_library != null)
            {
                // Both need the library, which is null when the mod was disabled at load.
                PumpPreload();
                LethalConfigBridge.Poll(Log);
            }

            // Re-read + pre-parse config entries only when something actually changed, or
            // every 2 seconds.
            if (_configDirty || Time.unscaledTime - _lastConfigRefresh > 2.0f)
            {
                // Must run before the _cfgEnabled check below, or a change to Enabled would never
                // be seen.
                RefreshConfigCache();
            }

            // Early-out for the "disabled in config" state: skip all scene/spectate/distance
            // reflection + tracker polling.
            if (!_cfgEnabled)
            {
                // The ?. calls inside tolerate the renderers being null when Awake returned early.
                HideNativeOverlay();
                return;
            }

            EnsureNativeLyricAttached();
            // Reasons are checked in order: hotkey, then scene, then spectating. The first one
            // found wins, and the spectate reflection only runs when ShowInSpectate is false and
            // the earlier checks passed.
            var skipReason = _displayToggled ? null : "display toggled off";
            if (skipReason == null)
                skipReason = GameSceneSkipReason();
            if (skipReason == null && !_cfgShowInSpectate && IsSpectating())
                skipReason = "spectating (player dead)";
            _cachedSkipReason = skipReason;

            if (skipReason != null)
            {
                // Zeroing the countdown makes the first frame after the skip ends poll the tracker
                // right away instead of waiting out an idle interval.
                _activeTracks = EmptyTracks;
                _idlePollCountdown = 0;
                Diag.State(Diag.HudSkip, skipReason);
            }
            else
            {
                // A frame with active tracks always polls. An idle frame polls only once the
                // countdown reaches zero.
                if (_activeTracks.Count > 0 || _idlePollCountdown <= 0)
                {
                    Vector3? playerPos = null;
                    // The position is only looked up while the tracker has sources. Otherwise Poll
                    // receives null.
                    if (_tracker.HasTrackedSources)
                    {
                        _playerPosition = GetLocalPlayerPosition();
                        playerPos = _playerPosition;
                    }

                    _activeTracks = _tracker.Poll(playerPos, _cfgMaxAudioDistance, _cfgMaxSimultaneousSources,
                        _cfgHoldAfterEnd);
                    // A non-empty result keeps polling every frame. An empty one starts the idle
                    // countdown of IdlePollInterval frames.
                    _idlePollCountdown = _activeTracks.Count > 0 ? 0 : IdlePollInterval;
                }
                else
                {
                    _idlePollCountdown--;
                    _activeTracks = EmptyTracks;
                }

                // Rebuilds the external lyric index when the tracker reports that its music
                // folders changed.
                if (_tracker.ConsumeExternalFoldersChanged())
                {
                    IndexExternalLyricFolders();
                }

                _activeSourceIds.Clear();

                bool anyRenderable = false;
                int writeIndex = 0;

                // Builds one render track for each active source that has a non-null source, a
                // timeline and a current line with text. Any other source is skipped, though its
                // id still counts as active for the cache cleanup below.
                for (int i = 0; i < _activeTracks.Count; i++)
                {
                    var active = _activeTracks[i];
                    if (active.Source == null)
                    {
                        continue;
                    }

                    int sourceId = active.SourceId;
                    _activeSourceIds.Add(sourceId);

                    // Reloads when no timeline is cached, when no version is stored, or when the
                    // version differs. A null timeline is cached too, so a song without lyrics is
                    // not looked up again each frame until its version changes.
                    if (!_timelineBySource.TryGetValue(sourceId, out var timeline) ||
                        !_timelineVersionBySource.TryGetValue(sourceId, out var cachedVersion) ||
                        cachedVersion != active.Version)
                    {
                        timeline = _library.Load(active.SongName, active.FileBaseName);
                        _timelineBySource[sourceId] = timeline;
                        _timelineVersionBySource[sourceId] = active.Version;
                        if (timeline != null)
                        {
                            Diag.Message(Diag.Library, "loaded:" + active.SongName,
                                $"Lyrics loaded for '{active.SongName}' ({timeline.Count} lines; external index {_library.ExternalCount})");
                        }
                        else if (!string.IsNullOrEmpty(active.SongName) || !string.IsNullOrEmpty(active.FileBaseName))
                        {
                            // The message key falls back to the file base name when the song name
                            // is null.
                            Diag.Message(Diag.Library, "missing:" + (active.SongName ?? active.FileBaseName),
                                $"No lyrics found for '{active.SongName}'");
                        }
                    }

                    if (timeline == null)
                    {
                        continue;
                    }

                    // The timeline only moves while the source plays with a known, non-negative
                    // time. A paused or stopped source keeps its last line during the hold period.
                    if (active.IsPlaying && active.TimeSeconds >= 0)
                    {
                        timeline.Advance(active.TimeSeconds);
                    }

                    var current = timeline.Current;
                    if (current == null || string.IsNullOrEmpty(current.Text))
                    {
                        continue;
                    }

                    anyRenderable = true;
                    LyricRenderTrack t;
                    // writeIndex counts the slots filled this frame. For example, with three
                    // tracks last frame and one now, slot 0 is rewritten and the RemoveRange below
                    // drops the other two.
                    if (writeIndex < _renderTracks.Count)
                    {
                        t = _renderTracks[writeIndex];
                    }
                    else
                    {
                        t = new LyricRenderTrack();
                        _renderTracks.Add(t);
                    }
                    writeIndex++;

                    // Every field is reassigned because the object may still hold last frame's
                    // text for another source.
                    t.HeaderText = null;
                    t.CurrentText = current.Text;
                    // When ShowNextLine is off, null is passed as the next line, leaving
                    // ResolveSecondLine only the current line to work from.
                    t.SecondText = LyricHudRenderer.ResolveSecondLine(current,
                        _cfgShowNextLine ? timeline.Next : null);
                    t.CurrentTextRich = null;
                    // The karaoke text needs word timings and a live playback time. Without them
                    // CurrentTextRich stays null.
                    if (_cfgGradientEnabled && current.Words != null && current.Words.Count > 0
                        && active.IsPlaying && active.TimeSeconds >= 0)
                    {
                        t.CurrentTextRich = LyricHudRenderer.BuildGradientText(
                            current, active.TimeSeconds, _cfgPlayedColor, _cfgUnplayedColor,
                            t.Gradient);
                        // Logged once per session, for the first line that gets a gradient.
                        if (!_diagGradientLogged)
                        {
                            _diagGradientLogged = true;
                            Log.LogInfo($"[Gradient] building karaoke text: line='{current.Text}' words={current.Words.Count} songTime={active.TimeSeconds:0.000}s lineStart={current.TimeSeconds:0.000}s played=#{ColorUtility.ToHtmlStringRGB(_cfgPlayedColor)}");
                        }
                    }
                    else if (_cfgGradientEnabled && active.IsPlaying && active.TimeSeconds >= 0
                             && current.Words == null && !_diagNoWordTagsLogged)
                    {
                        _diagNoWordTagsLogged = true;
                        Log.LogWarning($"[Gradient] current line has NO word tags - karaoke skipped (line='{current.Text}')");
                    }

                    if (_cfgShowDetails)
                    {
                        var metadata = active.Metadata;
                        // Without metadata, a placeholder of three "unknown" parts is shown rather
                        // than an empty header.
                        t.HeaderText = metadata != null
                            ? metadata.ToDisplayString(_cfgShowTitle, _cfgShowArtist, _cfgShowAlbum, _cfgShowOtherInfo)
                            : "unknown - unknown - unknown";
                    }
                    else
                    {
                        t.HeaderText = null;
                    }

                }

                // Drops the slots left over from frames that had more renderable sources.
                if (_renderTracks.Count > writeIndex)
                {
                    _renderTracks.RemoveRange(writeIndex, _renderTracks.Count - writeIndex);
                }

                // Every id added to _activeSourceIds also got a _timelineBySource entry in the
                // loop, so the dictionary holds all active ids. Equal counts therefore mean
                // nothing is stale, and the scan is skipped.
                if (_timelineBySource.Count != _activeSourceIds.Count)
                {
                    _staleSourceIds.Clear();
                    foreach (var key in _timelineBySource.Keys)
                    {
                        if (!_activeSourceIds.Contains(key))
                        {
                            _staleSourceIds.Add(key);
                        }
                    }

                    // Removal happens in a second pass because changing a Dictionary while
                    // enumerating its Keys throws.
                    for (int i = 0; i < _staleSourceIds.Count; ++i)
                    {
                        _timelineBySource.Remove(_staleSourceIds[i]);
                        _timelineVersionBySource.Remove(_staleSourceIds[i]);
                    }
                }

                // Logs on the first frame and whenever the active-track count changes between zero
                // and non-zero.
                if (!_diagInitialized || _diagPlaying != (_activeTracks.Count > 0))
                {
                    _diagInitialized = true;
                    _diagPlaying = _activeTracks.Count > 0;
                    string current = writeIndex > 0 ? _renderTracks[0].CurrentText : "null";
                    Diag.State(Diag.Hud,
                        $"active sources={_activeTracks.Count} song='{(_activeTracks.Count > 0 ? _activeTracks[0].SongName : string.Empty)}' time={(_activeTracks.Count > 0 ? _activeTracks[0].TimeSeconds : 0):0.000}s current='{current}'");
                }
                // These reasons are set after the render tracks are built. They make OnGUI hide
                // the overlays when nothing is in range or no nearby source has a line to show.
                if (_activeTracks.Count == 0)
                {
                    _cachedSkipReason = "no audio source within range";
                }
                else if (!anyRenderable)
                {
                    _cachedSkipReason = "no renderable lyrics for nearby sources";
                }

                Diag.State(Diag.HudSkip, _cachedSkipReason);
            }
        }

        /// <summary>Re-read every ConfigEntry value the renderer uses and pre-parse the two
        /// color strings into Unity Colors. Called every 2 seconds (or immediately when a
        /// SettingChanged event dirties the cache) so the per-frame render path works off
        /// primitive locals.</summary>
        private void RefreshConfigCache()
        {
            // Clearing the flag and stamping the time first means a SettingChanged event raised
            // during the copy still triggers another refresh.
            _configDirty = false;
            _lastConfigRefresh = Time.unscaledTime;

            _cfgEnabled = _enabled.Value;
            _cfgShowHeader = _showHeader.Value;
            _cfgShowDetails = _showDetails.Value;
            _cfgShowTitle = _showTitle.Value;
            _cfgShowArtist = _showArtist.Value;
            _cfgShowAlbum = _showAlbum.Value;
            _cfgShowOtherInfo = _showOtherInfo.Value;
            _cfgShowNextLine = _showNextLine.Value;
            _cfgVerticalOffset = _verticalOffset.Value;
            _cfgHorizontalOffset = _horizontalOffset.Value;
            _cfgFontSize = _fontSize.Value;
            _cfgBackgroundAlpha = _backgroundAlpha.Value;
            _cfgTextAlign = _textAlign.Value;
            _cfgGradientEnabled = _gradientEnabled.Value;
            // True only for an off-to-on change of UseNativeHudLyrics, because the cached value
            // still holds the previous setting.
            if (!_cfgUseNativeHudLyrics && _useNativeHudLyrics.Value)
            {
                // Re-enabling the game-HUD renderer after a disable / fallback cycle makes the
                // mod eligible to try it again this session instead of staying locked off.
                _nativeLyricFailed = false;
            }

            _cfgUseNativeHudLyrics = _useNativeHudLyrics.Value;
            _cfgShowUiLyrics = _showUiLyrics.Value;
            // The renderers are null when Awake returned early, yet this refresh still runs then.
            if (_renderer != null)
            {
                // Keep each renderer's session-font support aligned with the mode.
                _renderer.UseSessionGlyphs = _cfgUseNativeHudLyrics;
            }
            if (_tmpOverlay != null)
            {
                _tmpOverlay.UseSessionGlyphs = _cfgUseNativeHudLyrics;
            }

            if (_nativeLyric != null)
            {
                _nativeLyric.UseSessionGlyphs = _cfgUseNativeHudLyrics;
            }
            _cfgShowInSpectate = _showInSpectate.Value;
            _cfgMaxAudioDistance = _maxAudioDistance.Value;
            _cfgMaxSimultaneousSources = _maxSimultaneousSources.Value;
            _cfgHoldAfterEnd = _holdAfterEnd.Value;

            // Parse hex colors only when the config string actually changed since last refresh.
            string playedStr = _playedColor.Value;
            // The comparison is ordinal and exact, so "ff0000" and "FF0000" count as a change and
            // are parsed again, even though they give the same color.
            if (!string.Equals(_lastPlayedColorStr, playedStr, StringComparison.Ordinal))
            {
                _lastPlayedColorStr = playedStr;
                _cfgPlayedColor = ParseHexColor(playedStr, Color.red);
            }
            string unplayedStr = _unplayedColor.Value;
            if (!string.Equals(_lastUnplayedColorStr, unplayedStr, StringComparison.Ordinal))
            {
                _lastUnplayedColorStr = unplayedStr;
                _cfgUnplayedColor = ParseHexColor(unplayedStr, Color.white);
            }
        }

        /// <summary>
        /// Runs from OnGUI on every event, before the Repaint filter, so KeyDown events are seen.
        /// Each matching KeyDown flips the display state.
        /// </summary>
        private void HandleToggleKey()
        {
            if (!_toggleKeyParsed) return;
            var e = Event.current;
            if (e == null || e.type != EventType.KeyDown || e.keyCode != _toggleKeyCode) return;
            _displayToggled = !_displayToggled;
        }

        /// <summary>
        /// Case is ignored, so "f9" parses to F9. On failure _toggleKeyParsed is false and
        /// HandleToggleKey ignores all keys.
        /// </summary>
        private void ParseToggleKey()
        {
            var raw = _toggleKey.Value;
            _toggleKeyParsed = !string.IsNullOrEmpty(raw) && Enum.TryParse(raw, true, out _toggleKeyCode);
        }

        /// <summary>
        /// Prefers "Lyrics", accepts "Lyric", and falls back to "Lyrics" even when it does not
        /// exist, so a folder created later under that name is used.
        /// </summary>
        private static string ResolveLyricsFolder(string pluginDirectory)
        {
            var preferred = Path.Combine(pluginDirectory, "Lyrics");
            if (Directory.Exists(preferred))
            {
                return preferred;
            }

            var fallback = Path.Combine(pluginDirectory, "Lyric");
            if (Directory.Exists(fallback))
            {
                return fallback;
            }

            // No lyric folder yet: default to the preferred name.
            return preferred;
        }

        /// <summary>
        /// Unity calls OnGUI several times per frame, once per event. Only Repaint draws, and at
        /// most one renderer shows lyrics in a pass.
        /// </summary>
        private void OnGUI()
        {
            if (!_cfgEnabled)
            {
                HideNativeOverlay();
                return;
            }

            HandleToggleKey();
            // Only the Repaint event ever draws.
            var current = Event.current;
            if (current.type != EventType.Repaint)
            {
                return;
            }

            if (_cachedSkipReason != null)
            {
                HideNativeOverlay();
                return;
            }

            // A failing renderer latches its failed flag and falls through to the next enabled one
            // in the same pass. For example, if the HUD text returns false and the UI overlay is
            // off, the IMGUI renderer draws in that pass and in every later one.
            bool useNativeHudLyrics = _cfgUseNativeHudLyrics;
            bool showUiLyrics = _cfgShowUiLyrics;

            if (useNativeHudLyrics && _nativeLyric != null && !_nativeLyricFailed)
            {
                bool drew;
                try
                {
                    drew = _nativeLyric.Render(_renderTracks, _cfgVerticalOffset, _cfgHorizontalOffset,
                        _cfgFontSize, _cfgTextAlign, _cfgShowDetails && _cfgShowHeader);
                }
                catch (Exception ex)
                {
                    drew = false;
                    Log.LogError($"[HUD][Native] draw error: {ex}");
                }

                // The other renderer is hidden so a line it drew before a switch does not stay
                // beside this one.
                if (drew)
                {
                    _tmpOverlay?.Hide();
                    return;
                }

                // Latched until RefreshConfigCache sees UseNativeHudLyrics turned off and on
                // again.
                _nativeLyricFailed = true;
                Log.LogWarning("[HUD][Native] the game HUD lyric text is unavailable; using the next enabled renderer instead.");
            }

            // The UI overlay is only tried when it is enabled. Its failed flag is cleared nowhere
            // in this class.
            if (showUiLyrics && !_tmpOverlayFailed && _tmpOverlay != null)
            {
                bool drew;
                try
                {
                    drew = _tmpOverlay.Render(_renderTracks, _cfgVerticalOffset, _cfgHorizontalOffset,
                        _cfgFontSize, _cfgBackgroundAlpha, _cfgTextAlign,
                        _cfgShowDetails && _cfgShowHeader);
                }
                catch (Exception ex)
                {
                    drew = false;
                    Log.LogError($"[HUD][TMP] draw error: {ex}");
                }

                if (drew)
                {
                    // Hidden for the same reason: a game-HUD text drawn before a switch keeps no
                    // stale line beside the overlay.
                    _nativeLyric?.Hide();
                    return;
                }

                _tmpOverlayFailed = true;
                Log.LogWarning("[HUD][TMP] the UI lyric overlay is unavailable; using the next enabled renderer instead.");
            }

            // With both renderers switched off, nothing is drawn, not even through IMGUI.
            if (!useNativeHudLyrics && !showUiLyrics)
            {
                HideNativeOverlay();
                return;
            }

            // Reached only after an enabled renderer failed. The IMGUI renderer then draws the
            // tracks and its exceptions are just logged.
            try
            {
                _renderer.DrawTracks(_renderTracks, _cfgVerticalOffset, _cfgHorizontalOffset, _cfgFontSize,
                    _cfgBackgroundAlpha, _cfgTextAlign, _cfgShowDetails && _cfgShowHeader);
            }
            catch (Exception ex)
            {
                Log.LogError($"[HUD] draw error: {ex}");
            }
        }

        /// <summary>
        /// Hides the two retained overlays. The IMGUI renderer needs no hiding because it draws
        /// only when called during a Repaint.
        /// </summary>
        private void HideNativeOverlay()
        {
            _tmpOverlay?.Hide();
            _nativeLyric?.Hide();
        }

        /// <summary>
        /// Called every active Update. It attaches once HUDManager.Instance and its weightCounter
        /// both exist, and returns immediately while the mod is disabled at load or the text is
        /// already attached.
        /// </summary>
        private void EnsureNativeLyricAttached()
        {
            // Attach lazily once the HUD exists; skipped once NativeLyricText reports it is attached.
            if (_nativeLyric == null || _nativeLyric.IsAttached)
            {
                return;
            }

            var hud = HUDManager.Instance;
            if (hud == null || hud.weightCounter == null)
            {
                return;
            }

            _nativeLyric.Attach(hud);
        }

        /// <summary>
        /// Entry point for the HUDManager.Start path. It skips attaching while the mod is disabled
        /// or the renderer was never built.
        /// </summary>
        internal void OnHudManagerStarted(HUDManager hud)
        {
            if (!_cfgEnabled || _nativeLyric == null || hud == null)
                return;
            _nativeLyric.Attach(hud);
        }

        /// <summary>
        /// Trims the value and adds a leading '#' before Unity parses it. "FF0000" becomes
        /// "#FF0000", which is red; null, blank or unparsable text returns the fallback.
        /// </summary>
        private static Color ParseHexColor(string value, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return fallback;
            }

            string normalized = value.Trim();
            if (!normalized.StartsWith("#", StringComparison.Ordinal))
            {
                normalized = "#" + normalized;
            }

            if (ColorUtility.TryParseHtmlString(normalized, out var color))
            {
                return color;
            }

            return fallback;
        }

        /// <summary>The user switched the preload on. The music folders are read ahead of the
        /// mode selection. Logged when the setting is loaded or changed on.</summary>
        private void LogPreloadWarning()
        {
            Log.LogWarning("[Preload] PreloadMusicFolders is ON. Unless you know what you are "
                + "doing, do not use this feature. The music folders are read before the online / "
                + "LAN mode is chosen, which costs loading time and memory for a session that may "
                + "never play a boombox.");
        }

        /// <summary>Continuous preload poll (PreloadMusicFolders on): retries the folder index
        /// every PreloadRetryInterval seconds until the game scene appears, the scan succeeds,
        /// or PreloadGiveUpAfterSeconds elapse.</summary>
        private void PumpPreload()
        {
            if (_preloadDone || !_preloadMusicFolders.Value)
            {
                return;
            }

            // Entering a game scene ends the preload for good. Only a change of the setting resets
            // _preloadDone.
            if (IsInGameScene())
            {
                // Too late for a preload: the lazy paths take over.
                _preloadDone = true;
                return;
            }

            // realtimeSinceStartup ignores the time scale, so the retry timing does not depend on
            // it.
            float now = Time.realtimeSinceStartup;
            if (_preloadFirstTryTime < 0f)
            {
                _preloadFirstTryTime = now;
            }

            if (now - _lastPreloadTry < PreloadRetryInterval)
            {
                return;
            }

            _lastPreloadTry = now;
            int count = ReloadIndexes("preload");
            // Only a library read failure returns -1 and leads to a retry. A music catalogue
            // failure still counts as success.
            if (count < 0)
            {
                if (now - _preloadFirstTryTime >= PreloadGiveUpAfterSeconds)
                {
                    _preloadDone = true;
                    Log.LogWarning("[Preload] the music folders could not be read in time; "
                        + "they are indexed lazily when the first boombox plays, as usual. "
                        + "Check the message above for the folder that failed.");
                }
                return;
            }

            _preloadDone = true;
            Log.LogInfo($"[Preload] {count} lyric file(s) indexed ahead of the mode selection; the music folders were read before the online / LAN mode was chosen.");
            if (count == 0)
            {
                Log.LogWarning("[Preload] no lyric file was indexed - check that the music folders exist and that every .lrc is named exactly like its audio track.");
            }
        }

        /// <summary>Re-reads the lyric library folders and clears the song-to-file and
        /// timeline caches. Returns the lyric file count after the re-scan, or -1 when the
        /// lyric folders could not be read.</summary>
        internal int ReloadIndexes(string reason)
        {
            int lyricCount;
            try
            {
                _library.Reload();
                lyricCount = _library.Count;
            }
            catch (Exception ex)
            {
                Log.LogWarning($"[Reload] the lyric folders could not be read ({reason}): {ex.Message}");
                return -1;
            }

            int musicCount;
            try
            {
                musicCount = _tracker.ReloadCatalog();
            }
            catch (Exception ex)
            {
                musicCount = 0;
                Log.LogWarning($"[Reload] the boombox music folders could not be read ({reason}): {ex.Message}");
            }

            // The folders beside the music are read again even when the catalogue kept the same
            // folders, so .lrc files added next to the songs are found.
            _tracker.ConsumeExternalFoldersChanged();
            IndexExternalLyricFolders();

            _timelineBySource.Clear();
            _timelineVersionBySource.Clear();
            Log.LogInfo($"[Reload] {lyricCount} lyric file(s) and {musicCount} music track(s) indexed ({reason}).");
            return lyricCount;
        }

        /// <summary>Rebuilds the external lyric index from the folders beside the music, then
        /// merges the lyric folders under the plugins root back in, since SetExternalFolders
        /// drops them.</summary>
        private void IndexExternalLyricFolders()
        {
            _library.SetExternalFolders(_tracker.ExternalFolders);
            _library.AddPluginLyricFolders(Paths.PluginPath, PluginLyricFolderTokens);
        }

        /// <summary>Probed every frame; the result is cached per scene and reset when the
        /// active scene changes.</summary>
        private static string GameSceneSkipReason()
        {
            if (_sceneCacheValid && _gameSceneSkipReason != null)
            {
                return _gameSceneSkipReason;
            }

            if (IsInGameScene())
            {
                _gameSceneSkipReason = null;
                return null;
            }

            _gameSceneSkipReason = "not in game scene (scene='" + SceneManager.GetActiveScene().name + "')";
            return _gameSceneSkipReason;
        }

        /// <summary>Game-scene probe. Scene transitions reset the cache through the handler
        /// registered in Awake.</summary>
        private static bool IsInGameScene()
        {
            if (_sceneCacheValid)
            {
                return _sceneIsGame;
            }

            var scene = SceneManager.GetActiveScene().name;
            _sceneIsGame = !string.IsNullOrEmpty(scene)
                           && !scene.Equals("MainMenu", StringComparison.Ordinal)
                           && !scene.StartsWith("Init", StringComparison.Ordinal);
            _sceneCacheValid = true;
            return _sceneIsGame;
        }

        /// <summary>
        /// Resolves StartOfRound members by name on its first call and caches them. A missing type
        /// or member, or any exception, sets _spectateReflectFailed, after which the answer is
        /// always false.
        /// </summary>
        private static bool IsSpectating()
        {
            if (_spectateReflectFailed) return false;
            try
            {
                if (_startOfRoundType == null)
                {
                    _startOfRoundType = AccessTools.TypeByName("StartOfRound");
                    if (_startOfRoundType == null)
                    {
                        _spectateReflectFailed = true;
                        return false;
                    }

                    _instanceProperty = _startOfRoundType.GetProperty("Instance",
                        BindingFlags.Public | BindingFlags.Static);
                    _localPlayerProperty = _startOfRoundType.GetProperty("localPlayerController",
                        BindingFlags.Public | BindingFlags.Instance);
                    _spectateUiField = _startOfRoundType.GetField("spectateUI",
                        BindingFlags.Public | BindingFlags.Instance);
                    // spectateUI is optional here. Without Instance or localPlayerController,
                    // however, nothing can be checked.
                    if (_instanceProperty == null || _localPlayerProperty == null)
                    {
                        _spectateReflectFailed = true;
                        return false;
                    }
                }

                // Instance is static, so no target object is passed.
                var round = _instanceProperty.GetValue(null, null);
                if (round == null) return false;

                // Primary signal: the spectate UI is active and enabled.
                if (_spectateUiField != null)
                {
                    // An active and enabled spectate UI counts as spectating before the dead flag
                    // is looked at.
                    var ui = _spectateUiField.GetValue(round) as Behaviour;
                    if (ui != null && ui.isActiveAndEnabled) return true;
                }

                var local = _localPlayerProperty.GetValue(round, null);
                if (local == null) return false;

                if (_isDeadProperty == null)
                {
                    // Resolved from the runtime type of the first local player object seen, then
                    // reused for later calls.
                    _isDeadProperty = local.GetType().GetProperty("isPlayerDead",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_isDeadProperty == null)
                    {
                        _spectateReflectFailed = true;
                        return false;
                    }
                }

                var isDead = _isDeadProperty.GetValue(local, null);
                // Only a boxed bool true counts. Any other value reads as alive.
                return isDead is bool b && b;
            }
            catch
            {
                _spectateReflectFailed = true;
                return false;
            }
        }

        /// <summary>
        /// Returns the main camera position when available, and otherwise the local player's
        /// transform position through reflection. Vector3.zero is returned when neither can be
        /// read.
        /// </summary>
        private static Vector3 GetLocalPlayerPosition()
        {
            // Fast path: cache a single main camera reference and avoid StartOfRound reflection.
            try
            {
                // Unity's overloaded == treats a destroyed camera as null, so a camera lost on a
                // scene change is looked up again through Camera.main.
                if (_mainCamera == null)
                {
                    _mainCamera = Camera.main;
                    _mainCameraTransform = _mainCamera != null ? _mainCamera.transform : null;
                }
                else if (_mainCameraTransform == null)
                {
                    _mainCameraTransform = _mainCamera.transform;
                }

                if (_mainCameraTransform != null)
                    return _mainCameraTransform.position;
            }
            catch (Exception)
            {
                // ignored
            }

            // Fallback: keep the old player transform lookup only when the camera is unavailable.
            try
            {
                if (_startOfRoundType == null)
                {
                    _startOfRoundType = AccessTools.TypeByName("StartOfRound");
                }

                // _instanceProperty and _localPlayerProperty are only filled by IsSpectating.
                // Until that has run, this path returns Vector3.zero.
                if (_startOfRoundType == null || _instanceProperty == null || _localPlayerProperty == null)
                    return Vector3.zero;

                var round = _instanceProperty.GetValue(null, null);
                if (round == null) return Vector3.zero;

                var local = _localPlayerProperty.GetValue(round, null);
                if (local == null) return Vector3.zero;

                if (_playerTransformProperty == null)
                {
                    // Resolved from the runtime type of the local player object and cached for
                    // later calls.
                    _playerTransformProperty = local.GetType().GetProperty("transform",
                        BindingFlags.Public | BindingFlags.Instance);
                    if (_playerTransformProperty == null)
                    {
                        return Vector3.zero;
                    }
                }

                var transform = _playerTransformProperty.GetValue(local, null) as Transform;
                return transform != null ? transform.position : Vector3.zero;
            }
            catch (Exception)
            {
                return Vector3.zero;
            }
        }
    }
}
