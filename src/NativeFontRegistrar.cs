using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Windows-only native font registrar. Loads a font file into the process
    /// through AddFontResourceEx.
    ///
    /// Idempotent: dedupes repeated Register(path) calls so repeated loads don't
    /// leak font-table entries.
    /// </summary>
    internal static class NativeFontRegistrar
    {
        /// <summary>
        /// The font is private to this process. Other programs do not see it.
        /// </summary>
        private const uint FR_PRIVATE = 0x10; // FR_PRIVATE: not enumerated by other apps.
        private const uint WM_FONTCHANGE = 0x001D;
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xFFFF);
        private const uint SMTO_ABORTIFHUNG = 0x0002;

        private static readonly HashSet<string> Registered =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the font at <paramref name="path"/> into the GDI font table and
        /// broadcasts WM_FONTCHANGE. Returns true when the registration call
        /// succeeded (or was already registered).
        /// </summary>
        public static bool Register(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            lock (Registered)
            {
                // Paths are deduped by exact text, ignoring case, so two spellings of the same
                // file register twice.
                if (Registered.Contains(path)) return true;
                try
                {
                    int added = AddFontResourceEx(path, FR_PRIVATE, IntPtr.Zero);
                    // The broadcast is sent even when the add failed; SMTO_ABORTIFHUNG with 1000
                    // ms keeps a hung window from blocking the caller.
                    SendMessageTimeout(
                        HWND_BROADCAST, WM_FONTCHANGE, IntPtr.Zero, IntPtr.Zero,
                        SMTO_ABORTIFHUNG, 1000, out _);
                    // The return value is the number of fonts added, so 0 means failure.
                    if (added <= 0)
                    {
                        LyricDisplayPlugin.Log?.LogWarning("[HUD] AddFontResourceEx rejected \"" + path + "\"");
                        return false;
                    }
                    // Only successes are recorded, so a rejected path is retried on the next call.
                    Registered.Add(path);
                    return true;
                }
                catch (Exception ex)
                {
                    LyricDisplayPlugin.Log?.LogWarning("[HUD] AddFontResourceEx failed for \"" + path + "\": " + ex.Message);
                    return false;
                }
            }
        }

        [DllImport("gdi32.dll", EntryPoint = "AddFontResourceExW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int AddFontResourceEx(
            string fileName, uint flags, IntPtr reserved);

        [DllImport("user32.dll", EntryPoint = "SendMessageTimeoutW", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr SendMessageTimeout(
            IntPtr hWnd, uint msg, IntPtr wParam, IntPtr lParam,
            uint flags, uint timeout, out IntPtr result);
    }
}
