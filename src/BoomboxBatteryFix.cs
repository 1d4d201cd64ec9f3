/*
 * Keeps a playing object's audio from running below normal pitch. When enabled, the object reports
 * it is playing, and its inserted battery holds at least 0.05 charge, the audio source's pitch is
 * raised back to 1. Members are found by name through reflection and cached per runtime type.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    public static class BoomboxBatteryFix
    {
        /// <summary>
        /// Off by default; while false the method returns before any reflection.
        /// </summary>
        public static bool Enabled;

        private static Type _boomboxType;
        private static FieldInfo _batteryField;
        private static FieldInfo _playingField;
        private static FieldInfo _audioField;
        private static FieldInfo _chargeField;

        public static void UpdatePostfix(object __instance)
        {
            if (!Enabled || __instance == null)
            {
                return;
            }

            try
            {
                Type type = __instance.GetType();
                // Re-resolves all four fields when a different runtime type arrives or the battery
                // field was not found last time; the charge field is looked up on the battery
                // field's declared type.
                if (_boomboxType != type || _batteryField == null)
                {
                    _boomboxType = type;
                    _batteryField = type.GetField("insertedBattery", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _playingField = type.GetField("isPlayingMusic", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _audioField = type.GetField("boomboxAudio", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                    _chargeField = _batteryField?.FieldType.GetField("charge", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                }

                if (_batteryField == null || _playingField == null || _audioField == null || _chargeField == null)
                {
                    return;
                }

                object playing = _playingField.GetValue(__instance);
                if (!(playing is bool) || !(bool)playing)
                {
                    return;
                }

                object battery = _batteryField.GetValue(__instance);
                if (battery == null)
                {
                    return;
                }

                object charge = _chargeField.GetValue(battery);
                // A non-float charge, or one below 0.05 such as 0.04, leaves the pitch untouched.
                if (!(charge is float) || (float)charge < 0.05f)
                {
                    return;
                }

                AudioSource source = _audioField.GetValue(__instance) as AudioSource;
                // Only pitches below 1 are raised; 1.2 is left alone. Any exception inside the try
                // is swallowed.
                if (source != null && source.pitch < 1f)
                {
                    source.pitch = 1f;
                }
            }
            catch (Exception)
            {
            }
        }
    }
}
