// Stand-in for the CustomBoomboxMusic mod: it makes a clip of every audio file in the folders named
// CustomBoomboxMusic under the plug-ins folder and has the boomboxes play those clips. It does not
// decode audio: each clip is taken to be ten minutes long.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace CustomBoomboxMusic
{
    [BepInPlugin("baer1.CustomBoomboxMusic", "CustomBoomboxMusic", "1.0.0")]
    public sealed class CustomBoomboxMusicPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            AudioManager.Reload();
            new Harmony("baer1.CustomBoomboxMusic").Patch(AccessTools.Method(typeof(BoomboxItem), nameof(BoomboxItem.StartMusic)),
                prefix: new HarmonyMethod(typeof(CustomBoomboxMusicPlugin), nameof(UseCustomClips)));
            Logger.LogInfo($"{AudioManager.AudioClips.Count} song(s) found in the CustomBoomboxMusic folders");
        }

        // The boombox picks its song among the clips of the catalogue as it stands when the music starts.
        private static void UseCustomClips(BoomboxItem __instance)
        {
            if (AudioManager.AudioClips.Count > 0)
            {
                __instance.musicAudios = AudioManager.AudioClips.Select(f => f.AudioClip).ToArray();
            }
        }
    }

    public sealed class AudioFile
    {
        internal AudioFile(AudioClip audioClip, string name, string filePath)
        {
            AudioClip = audioClip;
            Name = name;
            FilePath = filePath;
        }

        public AudioClip AudioClip { get; }

        public string Name { get; }

        public string FilePath { get; }
    }

    public static class AudioManager
    {
        private const int Frequency = 44100;
        private static readonly string[] Extensions = { ".mp3", ".ogg", ".wav", ".flac" };

        public static IReadOnlyList<AudioFile> AudioClips { get; private set; } = new AudioFile[0];

        // Finds the audio files again, so files added or removed while the game runs are picked up.
        public static void Reload()
        {
            var files = new List<AudioFile>();
            if (Directory.Exists(Paths.PluginPath))
            {
                foreach (string folder in Directory.GetDirectories(Paths.PluginPath, "CustomBoomboxMusic", SearchOption.AllDirectories))
                {
                    foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
                    {
                        if (Extensions.Contains(Path.GetExtension(path).ToLowerInvariant()))
                        {
                            AudioClip clip = AudioClip.Create(Path.GetFileName(path), 600 * Frequency, 2, Frequency, false);
                            files.Add(new AudioFile(clip, Path.GetFileNameWithoutExtension(path), path));
                        }
                    }
                }
            }
            AudioClips = files;
        }
    }
}
