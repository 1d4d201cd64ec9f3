/*
 * Runs a simulated game through GameFolder and checks the log text for the jobs that depend on
 * three optional mods: one hosting a Reload button, one providing flac playback, and a
 * music-folder mod. Each test builds one game folder with everything present and, where needed, a
 * second one given a mod's name so that mod's folder is absent. It then inspects the Run output or
 * the screens GameFolder.Screens splits out of it. Helpers such as Song, Actions, PlayOne and
 * Lyrics come in statically from JobTests.
 */
using Xunit;
using static LyricDisplay.Tests.JobTests;

namespace LyricDisplay.Tests
{
    /// <summary>
    /// The jobs that rest on the three mods the plug-in finds at run time, each with the mod present
    /// and with its folder deleted.
    /// </summary>
    public class ModTests
    {
        /// <summary>
        /// Music files for the boombox go under this path, and lyric files placed beside them are
        /// found too.
        /// </summary>
        private const string Music = "BepInEx/plugins/MySongs/CustomBoomboxMusic/";

        // True when the line comes only after the screen printed at that time.
        private static bool LoggedAfter(string output, string line, string time)
        {
            // IndexOf returns -1 for a missing time marker, in which case any occurrence of the
            // line counts as after it.
            int logged = output.IndexOf(line);
            return logged >= 0 && logged > output.IndexOf("-- " + time + " s --");
        }

        [Fact]
        public void TheReloadButtonIsOnLethalConfigsPageOrItsAbsenceIsNotedAfterTwentySeconds()
        {
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", Song);
            using var without = new GameFolder("LethalConfig");

            string output = game.Run("wait 1", "click Reload");
            // Waiting 19.9 s and then 0.5 s puts the 20-second mark between two screens.
            // LoggedAfter then shows the absence is reported only after 19.9 s, not at start-up.
            string absent = without.Run("wait 19.9", "click Reload", "wait 0.5");

            Assert.Contains("[Reload] added the Reload button to the LethalConfig page of this mod.", output);
            Assert.Contains("[Info   :LethalConfig] pressed [General] Reload (Reload) on the page of LyricDisplay", output);
            // At the press, the index holds the one lyric file written by game.Lyric and no music
            // tracks.
            Assert.Contains("[Reload] 1 lyric file(s) and 0 music track(s) indexed (LethalConfig).", output);
            Assert.True(LoggedAfter(absent, "[Info   :LyricDisplay] [Reload] LethalConfig was not found, so no Reload button was added.", "19.90"));
            Assert.Contains("? click Reload: LethalConfig is not installed", absent);
        }

        [Fact]
        public void TheLyriclibNoticeReportsItsFlacSwitchOrItsAbsenceAfterTenSeconds()
        {
            using var game = new GameFolder();
            using var without = new GameFolder("Lyriclib");

            string on = game.Run("wait 0.5");
            // Rewriting the config between runs switches flac support off, and the second run's
            // notice must reflect the file's new value.
            game.Write("BepInEx/config/Lyriclib.cfg", "[General]\nEnableFlacSupport = false\n");
            string off = game.Run("wait 0.5");
            // This is the same split as the Reload test: the notice must come after the 9.9 s
            // screen, around the ten-second mark.
            string absent = without.Run("wait 9.9", "wait 0.5");

            Assert.Contains("[FLAC] playback is provided by Lyriclib 1.0.0; LyricDisplay no longer decodes flac itself. Its flac support is on.", on);
            Assert.Contains("Its flac support is switched off in Lyriclib.cfg, so flac tracks stay silent.", off);
            Assert.True(LoggedAfter(absent, "[Warning:LyricDisplay] [FLAC] Lyriclib was not found, so the .flac tracks", "9.90"));
        }

        [Fact]
        public void MusicModSongsShowTheirTagsAndTheLyricsBesideThem()
        {
            using var game = new GameFolder();
            // The file name carries artist Band, title Alpha and album Record, while the tags give
            // the real title and artist, so only the album should come from the name.
            game.WriteBytes(Music + "Band - Alpha (Record).mp3", Tags.Id3(3, Tags.Text(3, "TIT2", "Real Title"), Tags.Text(3, "TPE1", "Real Artist")));
            game.Write(Music + "Band - Alpha (Record).lrc", "[00:00.50]Beside the music\n");
            // A second lyric file of the same name sits in the own folder. Screen 0 shows the file
            // beside the music wins.
            game.Lyric("Band - Alpha (Record)", "[00:00.50]From the own folder\n");
            game.WriteBytes(Music + "Beta.flac", Tags.Flac("TITLE=Flac Title", "ALBUM=Flac Album", "GENRE=Jazz"));
            game.Lyric("Beta", "[00:00.50]Beta line\n");
            using var without = new GameFolder("baer1.CustomBoomboxMusic");
            without.Lyric("BoomboxTrack1", Song);

            var screens = GameFolder.Screens(game.Run("scene GameScene", "boombox 1 0 0 3",
                "play 1 Band - Alpha (Record)", "wait 1", "play 1 Beta", "wait 1"));
            // Without the music mod, the ordinary track still plays with its lyrics shown.
            var absent = GameFolder.Screens(without.Run(Actions(PlayOne, "wait 1")));

            Assert.Contains("boombox 1: Band - Alpha (Record).mp3 at 1.0 s", screens[0]);
            // The display order is title, artist, album, other. The mp3 has no genre or comment,
            // so other shows unknown.
            Assert.EndsWith(">Real Title - Real Artist - Record - unknown</color></size> / Beside the music", Lyrics(screens[0]));
            // The flac tags lack an artist, and GENRE becomes the other part.
            Assert.EndsWith(">Flac Title - unknown - Flac Album - Jazz</color></size> / Beta line", Lyrics(screens[1]));
            Assert.Contains(" / First line / ", Lyrics(absent[0]));
        }

        [Fact]
        public void ReloadReadsTheLyricAndMusicFoldersAgainWhileTheGameRuns()
        {
            using var game = new GameFolder();
            game.WriteBytes(Music + "Alpha.mp3", new byte[1]);
            // Alpha's lyrics come from another plugin's Lyrics folder, which must still be found
            // after Reload, as screen 3 checks.
            game.Write("BepInEx/plugins/OtherPack/Lyrics/Alpha.lrc", "[00:00.50]Alpha from a lyric pack\n");

            string output = game.Run(new[]
            {
                "scene GameScene", "boombox 1 0 0 3", "play 1 Alpha", "wait 1", "click Reload",
                "play 1 Beta", "wait 1", "play 1 Delta", "wait 1", "play 1 Alpha", "wait 1"
            }, () =>
            {
                // The callback adds a music file with a lyric beside it, a wav track and an
                // own-folder lyric. The later screens show each of them found after Reload.
                game.WriteBytes(Music + "Beta.mp3", new byte[1]);
                game.Write(Music + "Beta.lrc", "[00:00.50]Beta beside the music\n");
                game.WriteBytes(Music + "Delta.wav", new byte[1]);
                game.Lyric("Delta", "[00:00.50]Delta in the own folder\n");
            });

            var screens = GameFolder.Screens(output);
            // There are three tracks now: Alpha, Beta and Delta.
            Assert.Contains("[Reload] 1 lyric file(s) and 3 music track(s) indexed (LethalConfig).", output);
            Assert.EndsWith(" / Alpha from a lyric pack", Lyrics(screens[0]));
            Assert.EndsWith(" / Beta beside the music", Lyrics(screens[1]));
            Assert.EndsWith(" / Delta in the own folder", Lyrics(screens[2]));
            Assert.EndsWith(" / Alpha from a lyric pack", Lyrics(screens[3]));
        }

        [Fact]
        public void LyricsBesideANewMusicFolderAreFoundAndWinOverTheOwnFolder()
        {
            using var game = new GameFolder();
            game.WriteBytes(Music + "Alpha.mp3", new byte[1]);
            game.Lyric("Gamma", "[00:00.50]Gamma in the own folder\n");

            string output = game.Run(new[] { "scene GameScene", "boombox 1 0 0 3", "play 1 Alpha", "wait 1", "click Reload", "play 1 Gamma", "wait 1" }, () =>
            {
                // The new folder holds music and lyrics together, and its Gamma.lrc wins over the
                // own-folder Gamma written before the run.
                game.WriteBytes("BepInEx/plugins/NewPack/CustomBoomboxMusic/Gamma.ogg", new byte[1]);
                game.Write("BepInEx/plugins/NewPack/CustomBoomboxMusic/Gamma.lrc", "[00:00.50]Gamma in a new music folder\n");
            });

            Assert.EndsWith(" / Gamma in a new music folder", Lyrics(GameFolder.Screens(output)[1]));
        }
    }
}
