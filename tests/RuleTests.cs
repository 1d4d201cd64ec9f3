/*
 * Checks three behaviours. The renderer fallback runs end to end in the example process through
 * GameFolder, and its output is read back per wait. The boombox tracker's ordering, limits and
 * hold-then-drop timing are driven by spawning boomboxes and advancing the clock with
 * Engine.RunFrame. Diag's de-duplicated logging is captured from the console. Diag and the plug-in
 * log keep static state, so each Diag test uses fresh keys and resets what it sets.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using Melderel.LyricDisplay;
using UnityEngine;
using Xunit;

namespace LyricDisplay.Tests
{
    public class RendererFallbackTests
    {
        [Fact]
        public void AFailedRendererHandsOverToTheNextEnabledOneUntilItIsSwitchedBackOn()
        {
            // GameFolder copies the example's plug-in build into a temporary folder that is
            // deleted on dispose, and Lyric writes the song's .lrc file into it.
            using var game = new GameFolder();
            game.Lyric("BoomboxTrack1", JobTests.Song);

            // A scene with no game HUD: the HUD text cannot attach, so it fails.
            string output = game.Run("scene Elsewhere", "boombox 1 0 0 3", "play 1 BoomboxTrack1", "wait 1",
                "set Display UseUiLyrics true", "wait 0.5",
                "scene GameScene", "boombox 1 0 0 3", "play 1 BoomboxTrack1", "wait 1",
                "set Display UseNativeHudLyrics false", "wait 0.1", "set Display UseNativeHudLyrics true", "wait 1");

            // Screens gives one block per wait: 0 is the first wait in Elsewhere, 1 follows
            // UseUiLyrics, 2 is the first wait in GameScene, 3 is the unchecked 0.1 s wait while
            // the native HUD is off, and 4 is the last.
            var screens = GameFolder.Screens(output);
            Assert.Contains("[HUD][Native] the game HUD lyric text is unavailable; using the next enabled renderer instead.", output);
            // With the native HUD failed and UI lyrics not yet on, the lyric shows through IMGUI.
            Assert.Contains("screen IMGUI [22 MiddleCenter]: First line", screens[0]);
            // Once UseUiLyrics is set, the TMP object shows the lyric and the IMGUI line is gone.
            Assert.StartsWith("screen TORLEMEX_LyricDisplay_TMP/Lyrics", JobTests.Lyrics(screens[1]));
            Assert.DoesNotContain("screen IMGUI", screens[1]);
            // It is still TMP in GameScene, where the HUD exists, so the failure outlasts the
            // scene change.
            Assert.StartsWith("screen TORLEMEX_LyricDisplay_TMP/Lyrics", JobTests.Lyrics(screens[2]));
            // Turning UseNativeHudLyrics off and on again clears the failure, so the HUD text is
            // used and the TMP object no longer shows.
            Assert.StartsWith("screen HUDCanvas/Lyrics", JobTests.Lyrics(screens[4]));
            Assert.DoesNotContain("TORLEMEX", screens[4]);
        }
    }

    public class SongTrackerTests
    {
        private static readonly Vector3 Player = Vector3.zero;

        /// <summary>
        /// Spawns a boombox the given distance along z from the player at the origin and starts
        /// BoomboxTrack1. It calls StartMusicPostfix by hand so the tracker sees the start.
        /// </summary>
        private static BoomboxItem Play(float distance)
        {
            BoomboxItem boombox = Game.SpawnBoombox(new Vector3(0f, 0f, distance));
            boombox.requestedClip = "BoomboxTrack1";
            boombox.StartMusic(true, false);
            SongTracker.StartMusicPostfix(boombox);
            return boombox;
        }

        /// <summary>
        /// Makes the same call pair with StartMusic(false, false), so the tracker records the stop.
        /// </summary>
        private static void Stop(BoomboxItem boombox)
        {
            boombox.StartMusic(false, false);
            SongTracker.StartMusicPostfix(boombox);
        }

        /// <summary>
        /// Rounds to whole units so that float positions compare exactly.
        /// </summary>
        private static float[] Distances(List<ActiveTrackState> tracks)
        {
            return tracks.Select(t => (float)Math.Round(t.Distance)).ToArray();
        }

        [Fact]
        public void PollListsPlayingFirstThenNearestWithinTheDistanceAndCountLimits()
        {
            var tracker = new SongTracker();
            BoomboxItem stopped = Play(1f);
            Play(20f);
            Play(5f);
            Play(10f);
            Play(50f);
            // This poll sees all five playing before the boombox at 1 unit is stopped.
            tracker.Poll(Player, 0f, 0, 4f);
            Stop(stopped);

            // A distance limit of 0 and a count of 0 keep all five. Playing tracks come first,
            // nearest to farthest, and the stopped one is last even though it is nearest.
            Assert.Equal(new[] { 5f, 10f, 20f, 50f, 1f }, Distances(tracker.Poll(Player, 0f, 0, 4f)));
            // A limit of 35 units drops the boombox at 50.
            Assert.Equal(new[] { 5f, 10f, 20f, 1f }, Distances(tracker.Poll(Player, 35f, 0, 4f)));
            // A count of 2 keeps the first two of that order.
            Assert.Equal(new[] { 5f, 10f }, Distances(tracker.Poll(Player, 35f, 2, 4f)));
            // With no player position, every distance is -1 and the 35-unit limit no longer
            // removes the boombox at 50.
            List<ActiveTrackState> unplaced = tracker.Poll(null, 35f, 0, 4f);
            Assert.Equal(5, unplaced.Count);
            Assert.All(unplaced, t => Assert.Equal(-1f, t.Distance));
        }

        [Fact]
        public void AStoppedTrackIsHeldThenHiddenThenDroppedAndARestartKeepsItsVersion()
        {
            var tracker = new SongTracker();
            BoomboxItem boombox = Play(3f);
            Engine.RunFrame(1f);
            // After RunFrame(1) the playing track reports 1.0 s of playback. Its Version is kept
            // for comparison after the restarts.
            ActiveTrackState playing = Assert.Single(tracker.Poll(Player, 35f, 3, 2f));
            Assert.Equal((true, 1.0), (playing.IsPlaying, Math.Round(playing.TimeSeconds, 3)));
            int version = playing.Version;

            Stop(boombox);
            // Right after the stop the track is still listed, with IsPlaying false and time -1.
            ActiveTrackState held = Assert.Single(tracker.Poll(Player, 35f, 3, 2f));
            Assert.Equal((false, -1.0), (held.IsPlaying, held.TimeSeconds));
            // 3 s is past the 2 passed as the last Poll argument, so the track is hidden while the
            // tracker still holds its source.
            Engine.RunFrame(3f);
            Assert.Empty(tracker.Poll(Player, 35f, 3, 2f));
            Assert.True(tracker.HasTrackedSources);

            // Restarting the same clip brings the track back with its old Version.
            boombox.StartMusic(true, false);
            SongTracker.StartMusicPostfix(boombox);
            Assert.Equal(version, Assert.Single(tracker.Poll(Player, 35f, 3, 2f)).Version);

            // A different clip is reported as a new song with a new Version.
            boombox.requestedClip = "BoomboxTrack2";
            boombox.StartMusic(true, false);
            SongTracker.StartMusicPostfix(boombox);
            ActiveTrackState next = Assert.Single(tracker.Poll(Player, 35f, 3, 2f));
            Assert.Equal("BoomboxTrack2", next.SongName);
            Assert.NotEqual(version, next.Version);

            Stop(boombox);
            tracker.Poll(Player, 35f, 3, 2f);
            // After 10.5 s stopped, the source is dropped altogether.
            Engine.RunFrame(10.5f);
            Assert.Empty(tracker.Poll(Player, 35f, 3, 2f));
            Assert.False(tracker.HasTrackedSources);
        }
    }

    public class DiagTests
    {
        /// <summary>
        /// Runs the action with Console.Out redirected and a fresh plug-in log, then returns what
        /// was written. The finally restores the console and resets Log and Verbose so later tests
        /// begin from defaults.
        /// </summary>
        private static string Log(Action action)
        {
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            LyricDisplayPlugin.Log = new ManualLogSource("LyricDisplay");
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
                LyricDisplayPlugin.Log = null;
                Diag.Verbose = false;
            }
            return captured.ToString();
        }

        [Fact]
        public void ALineIsWrittenOnlyWhenItsKeyChangesOnItsChannel()
        {
            // A fresh GUID keeps a key logged by an earlier test on the same channel from
            // suppressing this first line.
            string key = Guid.NewGuid().ToString("N");

            string log = Log(() =>
            {
                Diag.State(Diag.HudSkip, key);
                // The same key on the same channel writes nothing.
                Diag.State(Diag.HudSkip, key);
                // Hud is another channel, so the same key is written there.
                Diag.State(Diag.Hud, key);
                // A null key writes nothing.
                Diag.State(Diag.HudSkip, null);
                Diag.Message(Diag.Library, "missing:" + key, "No lyrics found for " + key, warning: true);
                // A repeated message key suppresses the second warning.
                Diag.Message(Diag.Library, "missing:" + key, "No lyrics found for " + key, warning: true);
                Diag.State(Diag.HudSkip, key + "-other");
                // This key differs from the last one on HudSkip, the -other key, so it is written
                // again.
                Diag.State(Diag.HudSkip, key);
            });

            Assert.Equal(new[]
            {
                "[Info   :LyricDisplay] [HUD] skip: " + key,
                "[Info   :LyricDisplay] [HUD] " + key,
                "[Warning:LyricDisplay] No lyrics found for " + key,
                "[Info   :LyricDisplay] [HUD] skip: " + key + "-other",
                "[Info   :LyricDisplay] [HUD] skip: " + key
            }, log.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        }

        [Fact]
        public void VerboseRepeatsAnUnchangedLineAtMostEveryThirtySeconds()
        {
            string quietKey = Guid.NewGuid().ToString("N");
            // A separate key keeps the verbose run from being suppressed by the quiet run.
            string key = Guid.NewGuid().ToString("N");

            string quiet = Log(() =>
            {
                Diag.State(Diag.HudSkip, quietKey);
                // Without Verbose, an unchanged key is not repeated even 31 s later.
                Engine.RunFrame(31f);
                Diag.State(Diag.HudSkip, quietKey);
            });
            string verbose = Log(() =>
            {
                Diag.Verbose = true;
                // The clock totals are 0, 20, 31, 31, 60 and 62 s. A line repeats once 30 s have
                // passed since it was last written, so 31 counts, the second 31 and 60 (29 s on)
                // do not, and 62 does.
                foreach (float seconds in new[] { 0f, 20f, 11f, 0f, 29f, 2f })
                {
                    Engine.RunFrame(seconds);
                    Diag.State(Diag.HudSkip, key);
                }
            });

            Assert.Single(quiet.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
            // Written at 0 s, 31 s and 62 s.
            Assert.Equal(3, verbose.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries).Length);
        }
    }
}
