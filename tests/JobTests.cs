/*
 * Each test builds a game folder with lyric files and config text, runs a list of host actions
 * through it and checks the printed output. Actions are plain strings such as scene, boombox,
 * play, wait, stop, key, set, die and battery. GameFolder.Screens cuts the output into the screens
 * it printed, indexed in order, and Lyrics picks the lyric line out of one screen. The shared Song
 * and PlayOne give a short lyric and the steps that start boombox 1 on BoomboxTrack1, and most
 * tests extend them through Actions.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace LyricDisplay.Tests
{
    /// <summary>
    /// One test a job of the plug-in, each run through the example as a user runs it: the plug-in is
    /// loaded by the chainloader from the game folder and driven by host actions.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// Two lines share 00:02.00; the tests expect the second to appear as a smaller line under
        /// the first, not as a line of its own, as screens[1] of the boombox test shows with Zweite
        /// Zeile after Second line.
        /// </summary>
        internal const string Song = "[ti:Song]\n[00:00.50]First line\n[00:02.00]Second line\n[00:02.00]Zweite Zeile\n[00:04.00]Third line\n";
        internal static readonly string[] PlayOne = { "scene GameScene", "boombox 1 0 0 3", "play 1 BoomboxTrack1" };

        // The lyric text the screen shows, whichever renderer drew it, or null.
        internal static string Lyrics(string screen)
        {
            // A lyric line is found either by a '/Lyrics [' object path, as the HUD and TMP
            // renderers print it, or by a line starting 'screen IMGUI'; FirstOrDefault gives null
            // when neither is there, which the tests read as no lyrics drawn.
            return screen.Split('\n').FirstOrDefault(l => l.Contains("/Lyrics [") || l.StartsWith("screen IMGUI"));
        }

        internal static string[] Actions(params object[] parts)
        {
            // Flattens single actions and action arrays into one list in the given order, so a
            // shared prefix such as PlayOne can lead a test's own steps; a part that is neither a
            // string nor a string array throws InvalidCastException at the cast.
            return parts.SelectMany(p => p as string[] ?? new[] { (string)p }).ToArray();
        }

        [Fact]
        public void LoadWritesEveryConfigEntryHooksTheGameAndCountsTheLyricFiles()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);
            // A lyric file under another plug-in's CustomBoomboxMusic folder is counted apart from
            // the plug-in's own, as the 'plus 1' line checks.
            game.Write("BepInEx/plugins/Pack/CustomBoomboxMusic/Other.lrc", Song);

            string output = game.Run("wait 0.1");

            string config = File.ReadAllText(Path.Combine(game.Root, "BepInEx/config/LyricDisplay.cfg"));
            string[] keys =
            {
                "Enabled", "ToggleDisplayKey", "PreloadMusicFolders", "VerticalOffset", "HorizontalOffset", "FontSize", "ShowNextLine",
                "BackgroundAlpha", "HoldAfterEnd", "TextAlign", "ShowHeader", "ShowInSpectate", "UseNativeHudLyrics", "UseUiLyrics",
                "ShowTitle", "ShowArtist", "ShowAlbum", "ShowOtherInfo", "MaxAudioDistance", "MaxSimultaneousSources", "GradientEnabled",
                "PlayedColor", "UnplayedColor", "FixLowBatteryPitchAfterRecharge", "VerboseLogging"
            };
            Assert.All(keys, key => Assert.Contains("\n" + key + " = ", config));
            // The list above names 25 keys but 26 lines of the form 'key = ' are expected, so one
            // entry in the file is not checked by name.
            Assert.Equal(26, Regex.Matches(config, "^\\w+ = ", RegexOptions.Multiline).Count);
            Assert.Contains("Hooked BoomboxItem.StartMusic for lyric tracking", output);
            Assert.Contains("Hooked BoomboxItem.Update for low-battery pitch recovery fix", output);
            Assert.Contains("Hooked HUDManager.Start for the native HUD lyric text", output);
            Assert.Contains("LyricDisplay v1.0.4 loaded; 1 lyric file(s) indexed from", output);
            Assert.Contains("(plus 1 from CustomBoomboxMusic / lyric folders under the plugins root)", output);
            Assert.DoesNotContain("No .lrc lyric file was found", output);
        }

        [Fact]
        public void LoadWarnsWhenNoLyricFileExists()
        {
            using var game = new GameFolder();

            string output = game.Run("wait 0.1");

            Assert.Contains("[Warning:LyricDisplay] No .lrc lyric file was found. Put the lyric files in '"
                + Path.Combine(game.Root, "BepInEx", "plugins", "LyricDisplay", "Lyrics") + "'", output);
        }

        [Fact]
        public void DisabledInTheConfigThePluginStaysInactive()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);
            game.Config("[General]\nEnabled = false\n");

            string output = game.Run(Actions(PlayOne, "wait 2"));

            Assert.Contains("LyricDisplay is disabled in the config", output);
            Assert.DoesNotContain("Hooked", output);
            Assert.Null(Lyrics(GameFolder.Screens(output)[0]));
        }

        [Fact]
        public void APlayingBoomboxShowsItsLineTheNextOrTranslationAndHoldsTheLastAfterStopping()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);

            // The screens fall at 1.0 s (First line, with Second line as the next line), 2.5 s
            // (Second line with its translation), 3 s after the stop at 2.5 s (the last line still
            // held) and 5 s after it (nothing). Third line at 4.00 never shows because playback
            // stopped first.
            var screens = GameFolder.Screens(game.Run(Actions(PlayOne, "wait 1", "wait 1.5", "stop 1", "wait 3", "wait 2")));

            // 22 Center is the font size and alignment; the header size follows the font size, 12
            // here and 20 at font size 30 in the settings test, and each missing detail prints as
            // 'unknown'.
            Assert.Contains("[22 Center]: <size=12><color=#FFFFFF73>BoomboxTrack1 - unknown - unknown - unknown</color></size> / First line / "
                + "<size=16><color=#FFFFFFA6>Second line</color></size>", Lyrics(screens[0]));
            Assert.EndsWith(" / Second line / <size=16><color=#FFFFFFA6>Zweite Zeile</color></size>", Lyrics(screens[1]));
            Assert.Contains(" / Second line / ", Lyrics(screens[2]));
            Assert.Contains("boombox 1: stopped", screens[2]);
            Assert.Null(Lyrics(screens[3]));
        }

        [Fact]
        public void ASongWithoutLyricsLogsItAndDrawsNothing()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);

            // BoomboxTrack2 has no lyric file, so the plug-in logs the miss and draws nothing.
            string output = game.Run("scene GameScene", "boombox 1 0 0 3", "play 1 BoomboxTrack2", "wait 1");

            Assert.Contains("No lyrics found for 'BoomboxTrack2'", output);
            Assert.Null(Lyrics(GameFolder.Screens(output)[0]));
        }

        [Fact]
        public void SeveralBoomboxesShowPlayingFirstThenNearestWithinRangeAndCount()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", "[00:00.00]Lyric of one");
            game.Lyric("BoomboxTrack2", "[00:00.00]Lyric of two");
            game.Lyric("BoomboxTrack3", "[00:00.00]Lyric of three");
            game.Config("[Distance]\nMaxSimultaneousSources = 2\n");

            // The boombox numbers are positions: boomboxes sit at z 20, 5, 50 and 10. From the
            // start the two nearest are 2 and 4, so screen 0 shows two then three and leaves out
            // one. After 2 stops, 4 and 1 are nearest. After the player moves to z 50, boombox 3
            // is at distance 0 and 1 at 30, so 4 is dropped by the limit of two.
            var screens = GameFolder.Screens(game.Run("scene GameScene",
                "boombox 1 0 0 20", "boombox 2 0 0 5", "boombox 3 0 0 50", "boombox 4 0 0 10",
                "play 1 BoomboxTrack1", "play 2 BoomboxTrack2", "play 3 BoomboxTrack3", "play 4 BoomboxTrack3", "wait 1",
                "stop 2", "wait 1", "player 0 0 50", "wait 1"));

            Assert.Matches("Lyric of two.*Lyric of three", Lyrics(screens[0]));
            Assert.DoesNotContain("Lyric of one", Lyrics(screens[0]));
            Assert.Matches("Lyric of three.*Lyric of one", Lyrics(screens[1]));
            Assert.DoesNotContain("Lyric of two", Lyrics(screens[1]));
            Assert.Matches("Lyric of three.*Lyric of one", Lyrics(screens[2]));
            // Boomboxes 3 and 4 both play BoomboxTrack3, so a single match shows that the farther
            // one is left out and the track is not drawn twice.
            Assert.Single(Regex.Matches(Lyrics(screens[2]), "Lyric of three"));
        }

        [Fact]
        public void KaraokeLinesColourPlayedAndUnplayedLettersInTheConfiguredColours()
        {
            using var game = new GameFolder();
            // The line starts at 1.00 s and each word carries two millisecond values in angle
            // brackets. At 1.6 s the line is 0.6 s in, and the test expects three of the four
            // letters of Sing as played and all of along as unplayed.
            game.Lyric("BoomboxTrack1", "[00:01.00]<0,1000>Sing<1000,1000>along\n");
            // PlayedColor is given without '#' and UnplayedColor with it, yet both come out as
            // #RRGGBB, so the plug-in takes either form.
            game.Config("[Gradient]\nPlayedColor = 00FF00\nUnplayedColor = #808080\n");

            var screens = GameFolder.Screens(game.Run(Actions(PlayOne, "wait 1.6")));

            Assert.EndsWith("<color=#00FF00>Sin</color><color=#808080>g</color> <color=#808080>along</color>", Lyrics(screens[0]));
        }

        [Fact]
        public void TheGameHudTextIsTheDefaultRendererAndBothOffDrawNothing()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);

            // The screens fall at 1 s with the defaults (the HUD text), after switching to the
            // overlay only, and after turning both off.
            var screens = GameFolder.Screens(game.Run(Actions(PlayOne, "wait 1",
                "set Display UseNativeHudLyrics false", "set Display UseUiLyrics true", "wait 1", "set Display UseUiLyrics false", "wait 1")));

            Assert.StartsWith("screen HUDCanvas/Lyrics", Lyrics(screens[0]));
            // After the switch only the overlay shows lyrics, at the current line.
            Assert.Single(screens[1].Split('\n'), l => l.Contains("/Lyrics ["));
            Assert.StartsWith("screen TORLEMEX_LyricDisplay_TMP/Lyrics [22 Center]", Lyrics(screens[1]));
            Assert.Contains("Second line", Lyrics(screens[1]));
            Assert.Null(Lyrics(screens[2]));

            // In a scene without the HUD the game-HUD text fails, so the overlay keeps drawing
            // after the switch, with the font resolved again for the new setting.
            using var noHud = new GameFolder();
            noHud.Lyric("BoomboxTrack1", Song);
            // The scene Other has no game HUD, so the test starts on the overlay and then asks for
            // the HUD text.
            noHud.Config("[Display]\nUseUiLyrics = true\nUseNativeHudLyrics = false\n");
            string output = noHud.Run("scene Other", "boombox 1 0 0 3", "play 1 BoomboxTrack1", "wait 1",
                "set Display UseNativeHudLyrics true", "wait 1");
            // Cuts the output at the marker for the 1.00 s point, so the font message counts only
            // if it is printed after the switch.
            string afterSwitch = output.Substring(output.IndexOf("-- 1.00 s --"));
            Assert.Contains("[HUD][TMP] lyric font = ", afterSwitch);
            Assert.StartsWith("screen TORLEMEX_LyricDisplay_TMP/Lyrics", Lyrics(GameFolder.Screens(output)[1]));
        }

        [Fact]
        public void TheToggleKeyHidesAndShowsTheLyrics()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);

            // The screens show lyrics after 1 s, hidden after one End press, shown after a second
            // press, still shown when End is pressed with an unknown key name set (so End no
            // longer toggles), and hidden after F9 once 'f9' is set, so a lower-case key name is
            // accepted.
            var screens = GameFolder.Screens(game.Run(Actions(PlayOne, "wait 1", "key End", "wait 0.5", "key End", "wait 0.5",
                "set General ToggleDisplayKey NoSuchKey", "key End", "wait 0.5", "set General ToggleDisplayKey f9", "key F9", "wait 0.5")));

            Assert.NotNull(Lyrics(screens[0]));
            Assert.Null(Lyrics(screens[1]));
            Assert.NotNull(Lyrics(screens[2]));
            Assert.NotNull(Lyrics(screens[3]));
            Assert.Null(Lyrics(screens[4]));
        }

        [Fact]
        public void LyricsHideOutsideGameScenesAndWhileSpectatingWhenAsked()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);
            game.Config("[Display]\nShowInSpectate = false\n");

            // Dying hides the lyrics because ShowInSpectate is off, reviving shows them again, and
            // in MainMenu they stay hidden although screens[3] shows the boombox still playing.
            string output = game.Run(Actions(PlayOne, "wait 1", "die", "wait 0.5", "revive", "wait 0.5",
                "scene MainMenu", "boombox 1 0 0 3", "play 1 BoomboxTrack1", "wait 1"));

            var screens = GameFolder.Screens(output);
            Assert.NotNull(Lyrics(screens[0]));
            Assert.Null(Lyrics(screens[1]));
            Assert.NotNull(Lyrics(screens[2]));
            Assert.Null(Lyrics(screens[3]));
            Assert.Contains("boombox 1: BoomboxTrack1", screens[3]);
            Assert.Contains("[HUD] skip: spectating (player dead)", output);
            Assert.Contains("[HUD] skip: not in game scene (scene='MainMenu')", output);
        }

        [Fact]
        public void TheLowBatteryPitchComesBackAfterRechargeOnlyWithTheFix()
        {
            using var game = new GameFolder();

            // A battery level of 0.04 drops the pitch into 0.8 to 0.9, and recharging to 1 keeps
            // it there. Turning the fix on while running brings it back to 1.00 by the next
            // screen.
            var screens = GameFolder.Screens(game.Run("scene GameScene", "boombox 1 0 0 3", "play 1 BoomboxTrack1",
                "battery 1 0.04", "wait 0.5", "battery 1 1", "wait 0.5", "set Fixes FixLowBatteryPitchAfterRecharge true", "wait 0.5"));

            Assert.Matches(", pitch 0\\.[89]", screens[0]);
            Assert.Matches(", pitch 0\\.[89]", screens[1]);
            Assert.Contains(", pitch 1.00", screens[2]);
        }

        [Fact]
        public void PreloadIndexesTheFoldersAtTheMainMenuWithItsWarning()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);
            game.Config("[General]\nPreloadMusicFolders = true\n");
            // A second folder with no lyric file checks the preload message for the empty case.
            using var empty = new GameFolder();
            empty.Config("[General]\nPreloadMusicFolders = true\n");

            string output = game.Run("wait 1");
            string emptyOutput = empty.Run("wait 1");

            Assert.Contains("[Warning:LyricDisplay] [Preload] PreloadMusicFolders is ON.", output);
            Assert.Contains("[Reload] 1 lyric file(s) and 0 music track(s) indexed (preload).", output);
            Assert.Contains("[Preload] 1 lyric file(s) indexed ahead of the mode selection", output);
            Assert.Contains("[Preload] no lyric file was indexed", emptyOutput);
        }

        [Fact]
        public void SettingsChangedWhileRunningTakeEffect()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", "[00:00.50]<0,1000>Sing<1000,1000>along\n");

            // Screen 0 at 1 s uses the defaults. Screen 1 at 3.5 s shows size 30, left alignment,
            // header size 20, the artist dropped and the whole first word in the new green. An
            // unreadable PlayedColor then gives red on screen 2. The 35 s wait in MainMenu with
            // verbose logging on is expected to log the skip message exactly twice.
            string output = game.Run(Actions(PlayOne, "wait 1",
                "set Display FontSize 30", "set Display TextAlign Left", "set Gradient PlayedColor 00FF00", "set TrackDetails ShowArtist false",
                "wait 2.5", "set Gradient PlayedColor not-a-colour", "wait 0.5", "set Diagnostics VerboseLogging true", "scene MainMenu", "wait 35"));

            var screens = GameFolder.Screens(output);
            Assert.Contains("[22 Center]: <size=12><color=#FFFFFF73>BoomboxTrack1 - unknown - unknown - unknown</color></size>", Lyrics(screens[0]));
            Assert.Contains("[30 Left]: <size=20><color=#FFFFFF73>BoomboxTrack1 - unknown - unknown</color></size> / <color=#00FF00>Sing", Lyrics(screens[1]));
            Assert.Contains("<color=#FF0000>Sing", Lyrics(screens[2]));
            Assert.Equal(2, Regex.Matches(output, "skip: not in game scene").Count);
        }
    }
}
