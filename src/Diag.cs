using System;
using BepInEx.Logging;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    // Deduplicates the mod's diagnostic lines: each call site hands Diag a short key that
    // names its current condition, and the line is written only when that key changes on
    // its channel. With Verbose set, an unchanged line is re-written at most every 30
    // realtime seconds.
    internal static class Diag
    {
        public const int Hud = 0;
        public const int HudSkip = 1;
        public const int Library = 2;

        private const int ChannelCount = 3;

        // A heartbeat interval only applies while Verbose is set (see ShouldSkip).
        private const float VerboseHeartbeatSeconds = 30f;
        private static readonly string[] Prefixes = { "[HUD] ", "[HUD] skip: ", string.Empty };
        private static readonly string[] LastKeys = new string[ChannelCount];
        private static readonly float[] LastTimes = new float[ChannelCount];

        // When true, an unchanged channel line repeats every VerboseHeartbeatSeconds instead
        // of being written once.
        public static bool Verbose;

        /// <summary>
        /// Writes the channel prefix plus the key, and only when ShouldSkip lets the key through.
        /// </summary>
        public static void State(int channel, string key)
        {
            if (key == null)
            {
                return;
            }

            if (ShouldSkip(channel, key))
            {
                return;
            }

            ManualLogSource log = LyricDisplayPlugin.Log;
            if (log == null)
            {
                return;
            }

            log.LogInfo(Prefixes[channel] + key);
        }

        /// <summary>
        /// Deduplicates on key but logs the separate message text without a prefix, so the key can
        /// be short while the message carries detail.
        /// </summary>
        public static void Message(int channel, string key, string message, bool warning = false)
        {
            if (key == null)
            {
                return;
            }

            if (ShouldSkip(channel, key))
            {
                return;
            }

            ManualLogSource log = LyricDisplayPlugin.Log;
            if (log == null)
            {
                return;
            }

            if (warning)
            {
                log.LogWarning(message);
            }
            else
            {
                log.LogInfo(message);
            }
        }

        /// <summary>
        /// A new key is recorded and always written. A repeated key is skipped unless Verbose is
        /// set and at least 30 unscaled seconds have passed since the key was last written; a
        /// heartbeat write restarts that time, so the line repeats once every 30 seconds.
        /// </summary>
        private static bool ShouldSkip(int channel, string key)
        {
            if (string.Equals(key, LastKeys[channel], StringComparison.Ordinal))
            {
                if (!Verbose || Time.unscaledTime - LastTimes[channel] < VerboseHeartbeatSeconds)
                {
                    return true;
                }
                LastTimes[channel] = Time.unscaledTime;
                return false;
            }

            LastKeys[channel] = key;
            LastTimes[channel] = Time.unscaledTime;
            return false;
        }
    }
}
