/*
 * Polls for the Lyriclib plugin among BepInEx's loaded plugins and logs one message about flac
 * playback. That is either an info line with its version and, where readable, its flac switch, or
 * a warning once 10 seconds of real time pass after the first unsuccessful poll. Poll must be
 * called repeatedly, and _resolved turns every call after the message into a no-op.
 */
using BepInEx.Bootstrap;
using BepInEx.Logging;
using System;
using System.Reflection;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Waits a short while for Lyriclib to show up and logs whether flac playback is
    /// available through it.
    /// </summary>
    internal static class LyriclibBridge
    {
        private const string LibraryGuid = "Lyriclib";
        private const string ApiTypeName = "Lyriclib.LyriclibApi";
        private const float GiveUpAfterSeconds = 10f;

        private static bool _resolved;
        /// <summary>
        /// -1 marks that no unsuccessful poll has happened yet.
        /// </summary>
        private static float _firstPollTime = -1f;

        internal static void Poll(ManualLogSource log)
        {
            if (_resolved)
            {
                return;
            }

            if (Chainloader.PluginInfos.TryGetValue(LibraryGuid, out BepInEx.PluginInfo info))
            {
                _resolved = true;
                log.LogInfo("[FLAC] playback is provided by Lyriclib " + info.Metadata.Version?.ToString()
                    + "; LyricDisplay no longer decodes flac itself." + DescribeSwitch());
                return;
            }

            // The first miss only starts the clock; started at 3.2 s, the warning comes on the
            // first poll at or after 13.2 s.
            if (_firstPollTime < 0f)
            {
                _firstPollTime = Time.realtimeSinceStartup;
                return;
            }

            if (Time.realtimeSinceStartup - _firstPollTime >= GiveUpAfterSeconds)
            {
                _resolved = true;
                log.LogWarning(
                    "[FLAC] Lyriclib was not found, so the .flac tracks in the CustomBoomboxMusic folders will not play."
                        + " Install SampleAuthor-Lyriclib to bring flac playback back; every other format is loaded by"
                        + " CustomBoomboxMusic as before.");
            }
        }

        private static string DescribeSwitch()
        {
            try
            {
                Type apiType = null;
                // The type is found by name across loaded assemblies, so no compile-time reference
                // to Lyriclib is needed.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    apiType = assembly.GetType(ApiTypeName, false);
                    if (apiType != null)
                    {
                        break;
                    }
                }

                if (apiType == null)
                {
                    return string.Empty;
                }

                PropertyInfo property = apiType.GetProperty("IsFlacSupportEnabled", BindingFlags.Public | BindingFlags.Static);
                // Only a public static bool is read; anything else, or any exception, leaves the
                // info message without a switch description.
                if (property == null || property.PropertyType != typeof(bool))
                {
                    return string.Empty;
                }

                return (bool)property.GetValue(null, null)
                    ? " Its flac support is on."
                    : " Its flac support is switched off in Lyriclib.cfg, so flac tracks stay silent.";
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
