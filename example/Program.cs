// The host's part: starts the game stand-in in its main menu, loads the plug-ins as BepInEx does,
// then reads one host action a line from standard input and runs the frames in between as the engine
// does. After each `wait` it prints what the screen shows and what each boombox plays.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;

internal static class Program
{
    /// <summary>
    /// Each wait runs fixed steps of this length: wait 1 gives Math.Round(1 / (1/30)) = 30 frames,
    /// and wait 0.01 rounds to 0 frames, so only the screen is printed.
    /// </summary>
    private const float FrameSeconds = 1f / 30f;
    /// <summary>
    /// Maps the host's name to a spawned boombox. Every scene action empties it, so later play,
    /// stop and battery actions and the printout see only boomboxes spawned since then.
    /// </summary>
    private static readonly Dictionary<string, BoomboxItem> Boomboxes = new Dictionary<string, BoomboxItem>();

    private static void Main(string[] args)
    {
        // The game root is set first because the plug-in and config folders are derived from it.
        // The menu scene is already open when the chainloader adds the plug-ins.
        Paths.SetGameRootPath(args.Length > 0 ? args[0] : AppContext.BaseDirectory);
        Game.Boot();
        Chainloader.Start();

        string line;
        // The program ends when standard input is exhausted.
        while ((line = Console.ReadLine()) != null)
        {
            // A line starting with #, or the part of a line after " # ", is a comment.
            string action = Regex.Replace(line, @"^\s*#.*|\s+#(\s.*)?$", string.Empty).Trim();
            // For example "wait 2 # settle" becomes "wait 2", while "a#b" is kept because the #
            // needs whitespace before it. Lines left empty are skipped.
            if (action.Length == 0)
            {
                continue;
            }

            // Bad input is reported as a "?" line and reading goes on: a missing argument gives
            // IndexOutOfRangeException, a bad number FormatException, an unknown boombox
            // KeyNotFoundException, and an unknown key or action ArgumentException. Any other
            // exception ends the program.
            try
            {
                Run(action);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException || ex is IndexOutOfRangeException || ex is KeyNotFoundException)
            {
                Console.WriteLine($"? {action}: {ex.Message}");
            }
        }
    }

    private static void Run(string action)
    {
        // "boombox a 1 2 3" gives words [boombox, a 1 2 3] and args [a, 1, 2, 3]. An action of one
        // word leaves both rest and args empty.
        string[] words = action.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        string rest = words.Length > 1 ? words[1] : string.Empty;
        string[] args = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "scene":
                Game.LoadScene(rest);
                Boomboxes.Clear();
                break;
            case "boombox":
                var position = new Vector3(Number(args[1]), Number(args[2]), Number(args[3]));
                // Naming an existing boombox again moves it instead of spawning a second one.
                if (Boomboxes.TryGetValue(args[0], out BoomboxItem existing))
                {
                    existing.transform.position = position;
                }
                else
                {
                    Boomboxes[args[0]] = Game.SpawnBoombox(position);
                }
                break;
            case "play":
                // The split stops at two parts, so a song name keeps its spaces: "play a My Song"
                // asks boombox a for "My Song".
                string[] idAndSong = rest.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
                BoomboxItem boombox = Boomboxes[idAndSong[0]];
                // StartMusic reads requestedClip to pick the clip. When no clip matches it falls
                // back to a random one, which the check below reports.
                boombox.requestedClip = idAndSong[1];
                boombox.StartMusic(true, false);
                if (!BoomboxItem.IsNamed(boombox.boomboxAudio.clip, idAndSong[1]))
                {
                    Console.WriteLine($"? boombox {idAndSong[0]} has no clip named {idAndSong[1]}; it plays {boombox.boomboxAudio.clip.name}");
                }
                break;
            case "stop":
                Boomboxes[args[0]].StartMusic(false, false);
                break;
            case "battery":
                // The charge is set as given, with no range check.
                Boomboxes[args[0]].insertedBattery.charge = Number(args[1]);
                break;
            case "player":
                // Round throws when the scene has no round, so this is reported as bad input
                // rather than failing on a null reference.
                Round().localPlayerController.transform.position = new Vector3(Number(args[0]), Number(args[1]), Number(args[2]));
                break;
            case "die":
            case "revive":
                // Called only for its check that a round exists.
                Round();
                Game.SetPlayerDead(words[0] == "die");
                break;
            case "key":
                // The parse ignores letter case, so "key f1" works. The press is only queued and
                // reaches the plug-ins during the next wait.
                Engine.PressKey(Enum.Parse<KeyCode>(rest, true));
                break;
            case "set":
                // The split allows up to three parts, so the value may hold spaces. "set General
                // Enabled" with no value sets the empty string.
                string[] setting = rest.Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
                // The first loaded plug-in whose config has that section and key takes the value;
                // the remaining plug-ins are not searched.
                ConfigEntryBase entry = Chainloader.PluginInfos.Values.Select(p => p.Instance.Config[setting[0], setting[1]]).FirstOrDefault(e => e != null)
                    ?? throw new ArgumentException($"no setting {setting[0]}.{setting[1]}");
                entry.SetSerializedValue(setting.Length > 2 ? setting[2] : string.Empty);
                break;
            case "click":
                Click(rest);
                break;
            case "wait":
                // Seconds become whole frames, and the screen is printed once after all of them,
                // not after each frame.
                int frames = (int)Math.Round(Number(rest) / FrameSeconds);
                for (int i = 0; i < frames; i++)
                {
                    Engine.RunFrame(FrameSeconds);
                }
                PrintScreen();
                break;
            default:
                throw new ArgumentException("unknown action");
        }
    }

    private static float Number(string text)
    {
        // Invariant culture, so 0.5 reads the same whatever the machine's locale.
        return float.Parse(text, CultureInfo.InvariantCulture);
    }

    private static StartOfRound Round()
    {
        return StartOfRound.Instance != null ? StartOfRound.Instance : throw new ArgumentException("no player in this scene");
    }

    // LethalConfig is found at run time, as a player finds its menu only when the mod is installed.
    private static void Click(string button)
    {
        // Looks the manager type up by full name in every loaded assembly. It then calls the
        // static Press by reflection, whose bool tells whether a button of that name was found.
        Type manager = AppDomain.CurrentDomain.GetAssemblies()
            .Select(a => a.GetType("LethalConfig.LethalConfigManager", false)).FirstOrDefault(t => t != null)
            ?? throw new ArgumentException("LethalConfig is not installed");
        if (!(bool)manager.GetMethod("Press").Invoke(null, new object[] { button }))
        {
            throw new ArgumentException($"no button named {button}");
        }
    }

    private static void PrintScreen()
    {
        // Each printout is headed by the clock that RunFrame advances.
        Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "-- {0:0.00} s --", Time.realtimeSinceStartup));
        // FindObjectsOfTypeAll also returns inactive objects, so only active, enabled texts that
        // hold text are printed. Newlines become " / " to keep each text on one line.
        foreach (TMP_Text text in Resources.FindObjectsOfTypeAll(typeof(TMP_Text)).Cast<TMP_Text>())
        {
            if (text.isActiveAndEnabled && !string.IsNullOrEmpty(text.text))
            {
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "screen {0}/{1} [{2:0.#} {3}]: {4}",
                    text.canvas?.name, text.name, text.fontSize, text.alignment, text.text.Replace("\n", " / ")));
            }
        }
        // The plug-in draws each label twice, its shadow first.
        foreach (var label in GUI.DrawnLabels.GroupBy(l => l.text).Select(g => g.Last()))
        {
            // Grouping by text keeps the last draw of each text, so two different labels with the
            // same text are printed only once.
            Console.WriteLine($"screen IMGUI [{label.fontSize} {label.alignment}]: {label.text.Replace("\n", " / ")}");
        }
        foreach (KeyValuePair<string, BoomboxItem> pair in Boomboxes)
        {
            AudioSource audio = pair.Value.boomboxAudio;
            // A playing boombox shows its clip, play position and pitch; the pitch falls below 1
            // while its battery is low.
            Console.WriteLine(audio.isPlaying
                ? string.Format(CultureInfo.InvariantCulture, "boombox {0}: {1} at {2:0.0} s, pitch {3:0.00}", pair.Key, audio.clip.name, audio.time, audio.pitch)
                : $"boombox {pair.Key}: stopped");
        }
    }
}
