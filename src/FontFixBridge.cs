/*
 * Finds a dynamic font already loaded in the game that can draw both probe characters, for use as
 * a native glyph source, and caches the outcome until Reset. Resolve tries three sources in order:
 * the source font file of the TextMeshPro default font asset, then the best-scoring source font
 * file among all loaded TMP font assets, then the best-scoring of all loaded Font objects.
 * TextMeshPro types are reached only by name, so when they are absent FindType returns null and
 * those steps yield nothing. Each candidate must pass IsUsableCandidate and is ranked by
 * NameScore. A short description of the choice or the failure is kept for callers to report.
 */
using System;
using System.Reflection;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    internal static class FontFixBridge
    {
        private static bool _resolved;
        private static Font _font;
        private static string _detail = "not resolved yet";
        /// <summary>
        /// A candidate font must report both characters to be accepted.
        /// </summary>
        private static readonly char[] ProbeChars = { '\u4E2D', '\u4E50' };
        /// <summary>
        /// Lowercase substrings matched against lowercased names; any number of matches adds 2 to
        /// the score in total.
        /// </summary>
        private static readonly string[] PreferredNameHints =
        {
            "sourcehan", "source han", "notosans", "noto sans", "noto", "cjk", "yahei",
            "msyh", "simhei", "simsun", "heiti", "songti", "kaiti", "fangsong",
            "jhenghei", "unifont", "wenkai", "han"
        };

        /// <summary>
        /// Resolves on the first call and then returns the cached font and detail on every later
        /// call, including a cached null. Returns true only when a font was found.
        /// </summary>
        internal static bool TryGetChineseFont(out Font font, out string detail)
        {
            if (!_resolved)
            {
                Resolve();
                _resolved = true;
            }

            font = _font;
            detail = _detail;
            return font != null;
        }

        /// <summary>
        /// Clears the cache so the next TryGetChineseFont call searches again.
        /// </summary>
        internal static void Reset()
        {
            _resolved = false;
            _font = null;
            _detail = "not resolved yet";
        }

        /// <summary>
        /// Sets _font and _detail from the first source that yields a font. An exception anywhere
        /// leaves a null font and puts the exception message into the detail.
        /// </summary>
        private static void Resolve()
        {
            try
            {
                Font tmpFont;
                string tmpSource;
                if (TryGetTmpSourceFont(out tmpFont, out tmpSource))
                {
                    _font = tmpFont;
                    _detail = "TMP glyph asset (" + tmpSource + ")";
                    return;
                }

                Font runtimeFont;
                string runtimeSource;
                if (TryGetLoadedCjkFont(out runtimeFont, out runtimeSource))
                {
                    _font = runtimeFont;
                    _detail = "font loaded at runtime (" + runtimeSource + ")";
                    return;
                }

                _font = null;
                _detail = "no native Chinese glyph source is loaded";
            }
            catch (Exception exception)
            {
                _font = null;
                _detail = "native glyph lookup failed: " + exception.Message;
            }
        }

        /// <summary>
        /// A usable default asset wins outright without scoring. Otherwise each loaded TMP font
        /// asset with a usable sourceFontFile is scored by face name plus asset name, so scores run
        /// from 0 to 6.
        /// </summary>
        private static bool TryGetTmpSourceFont(out Font font, out string description)
        {
            font = null;
            description = null;

            string defaultSource;
            Font defaultFont = ReadDefaultTmpSourceFont(out defaultSource);
            if (defaultFont != null)
            {
                font = defaultFont;
                description = defaultSource;
                return true;
            }

            Type assetType = FindType("TMPro.TMP_FontAsset");
            if (assetType == null)
            {
                return false;
            }

            UnityEngine.Object[] loadedAssets;
            try
            {
                loadedAssets = Resources.FindObjectsOfTypeAll(assetType);
            }
            catch (Exception)
            {
                return false;
            }

            if (loadedAssets == null)
            {
                return false;
            }

            Font bestFont = null;
            string bestDescription = null;
            // Starting at int.MinValue lets the first usable candidate win even with score 0; the
            // strict comparison keeps the earliest of equally scored candidates.
            int bestScore = int.MinValue;
            for (int i = 0; i < loadedAssets.Length; i++)
            {
                UnityEngine.Object candidate = loadedAssets[i];
                if (candidate == null)
                {
                    continue;
                }

                Font inner = ReadFontMember(candidate, "sourceFontFile");
                if (!IsUsableCandidate(inner))
                {
                    continue;
                }

                // Example: asset "NotoSans SDF" with face "NotoSansCJK" scores 2 + 2 = 4, while a
                // face with no hint and no character above U+2E80 scores 0.
                int score = NameScore(inner.name) + NameScore(candidate.name);
                if (score > bestScore)
                {
                    bestFont = inner;
                    bestDescription = Describe(candidate.name, inner.name);
                    bestScore = score;
                }
            }

            if (bestFont == null)
            {
                return false;
            }

            font = bestFont;
            description = bestDescription;
            return true;
        }

        /// <summary>
        /// Reads defaultFontAsset as a static member first. When that is null, it reads
        /// defaultFontAsset, then m_defaultFontAsset, on the static instance. A null asset passes
        /// into ReadFontMember, which returns null.
        /// </summary>
        private static Font ReadDefaultTmpSourceFont(out string description)
        {
            description = null;

            Type settingsType = FindType("TMPro.TMP_Settings");
            if (settingsType == null)
            {
                return null;
            }

            UnityEngine.Object asset = GetStaticMember(settingsType, "defaultFontAsset") as UnityEngine.Object;
            if (asset == null)
            {
                object instance = GetStaticMember(settingsType, "instance");
                if (instance != null)
                {
                    asset = GetMember(instance, "defaultFontAsset") as UnityEngine.Object;
                    if (asset == null)
                    {
                        asset = GetMember(instance, "m_defaultFontAsset") as UnityEngine.Object;
                    }
                }
            }

            Font font = ReadFontMember(asset, "sourceFontFile");
            if (!IsUsableCandidate(font))
            {
                return null;
            }

            description = Describe(asset == null ? null : asset.name, font.name);
            return font;
        }

        /// <summary>
        /// Last resort: scores every loaded Font by its own name alone, so scores run from 0 to 3,
        /// and describes the winner by face name only.
        /// </summary>
        private static bool TryGetLoadedCjkFont(out Font font, out string description)
        {
            font = null;
            description = null;

            UnityEngine.Object[] loadedFonts;
            try
            {
                loadedFonts = Resources.FindObjectsOfTypeAll(typeof(Font));
            }
            catch (Exception)
            {
                return false;
            }

            if (loadedFonts == null)
            {
                return false;
            }

            Font bestFont = null;
            int bestScore = int.MinValue;
            for (int i = 0; i < loadedFonts.Length; i++)
            {
                Font candidate = loadedFonts[i] as Font;
                if (!IsUsableCandidate(candidate))
                {
                    continue;
                }

                int score = NameScore(candidate.name);
                if (score > bestScore)
                {
                    bestFont = candidate;
                    bestScore = score;
                }
            }

            if (bestFont == null)
            {
                return false;
            }

            font = bestFont;
            description = Describe(null, bestFont.name);
            return true;
        }

        /// <summary>
        /// Accepts only dynamic fonts that report both probe characters and whose name does not
        /// contain "lyric". A font whose checks throw is rejected without ending the search.
        /// </summary>
        private static bool IsUsableCandidate(Font font)
        {
            if (font == null)
            {
                return false;
            }

            try
            {
                if (!font.dynamic)
                {
                    return false;
                }

                if (!font.HasCharacter(ProbeChars[0]) || !font.HasCharacter(ProbeChars[1]))
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }

            return !IsOwnFont(font.name);
        }

        private static bool IsOwnFont(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }

            // Case-insensitive, so "LyricFont" and "my_LYRIC" are both excluded; a null or empty
            // name is not.
            return name.IndexOf("lyric", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Adds 2 for the first hint found in the lowercased name and 1 for the first character
        /// above U+2E80, so a name scores 0, 1, 2 or 3. Example: "Microsoft YaHei" contains "yahei"
        /// and has only Latin letters, scoring 2.
        /// </summary>
        private static int NameScore(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            string lower = name.ToLowerInvariant();
            int score = 0;
            for (int i = 0; i < PreferredNameHints.Length; i++)
            {
                if (lower.IndexOf(PreferredNameHints[i], StringComparison.Ordinal) >= 0)
                {
                    score += 2;
                    break;
                }
            }

            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] > '\u2E80')
                {
                    score += 1;
                    break;
                }
            }

            return score;
        }

        /// <summary>
        /// Example: ("Noto SDF", "Noto") gives "Noto SDF" -&gt; "Noto" with quotes. A null or
        /// case-insensitively equal asset name gives just the quoted face name; an empty face name
        /// gives unnamed.
        /// </summary>
        private static string Describe(string assetName, string faceName)
        {
            if (string.IsNullOrEmpty(faceName))
            {
                return "unnamed";
            }

            if (string.IsNullOrEmpty(assetName) || string.Equals(assetName, faceName, StringComparison.OrdinalIgnoreCase))
            {
                return "\"" + faceName + "\"";
            }

            return "\"" + assetName + "\" -> \"" + faceName + "\"";
        }

        private static Font ReadFontMember(object owner, string name)
        {
            return GetMember(owner, name) as Font;
        }

        /// <summary>
        /// Returns the type from the first assembly in the current domain that defines it;
        /// assemblies that throw while searched are skipped.
        /// </summary>
        private static Type FindType(string fullName)
        {
            try
            {
                Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < assemblies.Length; i++)
                {
                    try
                    {
                        Type type = assemblies[i].GetType(fullName, false);
                        if (type != null)
                        {
                            return type;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// A static property, public or not, takes precedence over a static field of the same name;
        /// any reflection error yields null.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            try
            {
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property != null)
                {
                    return property.GetValue(null, null);
                }

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null)
                {
                    return field.GetValue(null);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }

        /// <summary>
        /// Same lookup on an instance: property before field. Returns null for a null target, a
        /// missing member or a thrown getter.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            try
            {
                Type type = target.GetType();
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null)
                {
                    return property.GetValue(target, null);
                }

                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            catch (Exception)
            {
            }

            return null;
        }
    }
}
