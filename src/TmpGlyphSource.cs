/*
 * Picks a TextMeshPro font asset that can draw Chinese text for the lyric overlay, trying sources
 * in a fixed order and reporting the choice as readable text. Resolve first tries the native HUD
 * font. When session glyphs are allowed, it next tries a loaded TextMeshPro asset, then one built
 * from a native session font. After that it tries a list of operating-system font families, and
 * last the HUD font without Chinese coverage. Each candidate must contain both probe characters,
 * and assets built here carry a name that makes the probe reject them if they are later met as
 * loaded assets.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    // Decides which TextMeshPro font asset the overlay renders Chinese text with.
    internal static class TmpGlyphSource
    {
        /// <summary>
        /// A font counts as covering Chinese only when both characters are present.
        /// </summary>
        public const string ProbeChars = "中乐";
        private const string OwnAssetName = "TORLEMEX_LyricDisplay_TMP_Font";

        /// <summary>
        /// Tried in order; the first family that yields a validated asset wins.
        /// </summary>
        private static readonly string[] PreferredFamilies =
        {
            "Source Han Sans SC", "Source Han Sans SC VF", "SourceHanSansSC-VF",
            "SourceHanSansSC", "Source Han Sans CN", "Source Han Sans",
            "Noto Sans SC", "Noto Sans CJK SC", "Microsoft YaHei",
            "Microsoft YaHei UI", "SimHei", "SimSun", "DengXian",
        };

        /// <summary>
        /// A match on any one hint adds two points to a loaded asset's name score.
        /// </summary>
        private static readonly string[] NameHints =
        {
            "sourcehan", "source han", "notosans", "noto sans", "noto", "cjk",
            "yahei", "msyh", "simhei", "simsun", "heiti", "songti", "kaiti",
            "fangsong", "jhenghei", "uniface", "han", "chinese",
        };

        /// <summary>
        /// Returns null only when every source fails and no HUD font was given; detail then joins
        /// the notes from all failed steps. Built assets are not cached here, so each call that
        /// reaches a build step creates a new asset.
        /// </summary>
        public static TMP_FontAsset Resolve(TMP_FontAsset preferred, bool useSessionGlyphs, out string detail)
        {
            List<string> notes = null;

            if (preferred != null)
            {
                if (HasChineseGlyphs(preferred))
                {
                    detail = "\"" + preferred.name + "\" (native HUD font)";
                    return preferred;
                }
                Note(ref notes, "\"" + preferred.name + "\" (native HUD font) lacks the probe glyphs");
            }
            else
            {
                Note(ref notes, "no native HUD font available");
            }

            if (useSessionGlyphs)
            {
                string owner;
                TMP_FontAsset session = TryBorrowSessionFontAsset(out owner);
                if (session != null)
                {
                    detail = owner;
                    return session;
                }
                Note(ref notes, "no loaded TextMeshPro glyph asset covers Chinese");

                Font nativeFont;
                string nativeNote;
                // A native font is used only if TextMeshPro can actually add the probe characters
                // from it.
                if (FontFixBridge.TryGetChineseFont(out nativeFont, out nativeNote))
                {
                    string validateNote;
                    TMP_FontAsset built = CreateValidatedAsset(nativeFont, out validateNote);
                    if (built != null)
                    {
                        detail = "\"" + built.name + "\" built from the native session font " + nativeNote;
                        return built;
                    }
                    Note(ref notes, "native session font cannot be rasterised by TextMeshPro (" + validateNote + ")");
                }
                else
                {
                    Note(ref notes, "no native session font available (" + nativeNote + ")");
                }
            }

            for (int i = 0; i < PreferredFamilies.Length; i++)
            {
                Font font = TryCreateOsFont(PreferredFamilies[i]);
                string validateNote;
                TMP_FontAsset asset = CreateValidatedAsset(font, out validateNote);
                if (asset != null)
                {
                    detail = "\"" + asset.name + "\" built from the system family " + PreferredFamilies[i];
                    return asset;
                }
                // Only families that produced a Font but failed validation are noted.
                if (font != null)
                {
                    Note(ref notes, "system family " + PreferredFamilies[i] + " unusable (" + validateNote + ")");
                }
            }

            // With a HUD font available, missing glyphs are preferred over returning no font.
            if (preferred != null)
            {
                Note(ref notes, "falling back to the native HUD font without Chinese coverage");
                detail = "\"" + preferred.name + "\" (native HUD font, Chinese glyphs missing)";
                return preferred;
            }

            detail = notes != null && notes.Count > 0 ? string.Join("; ", notes.ToArray()) : "no font source";
            return null;
        }

        /// <summary>
        /// The list is created on the first note, so a first-step success allocates nothing.
        /// </summary>
        private static void Note(ref List<string> notes, string text)
        {
            if (notes == null)
            {
                notes = new List<string>(4);
            }
            notes.Add(text);
        }

        /// <summary>
        /// HasCharacter is called without searching fallbacks or adding characters, so only glyphs
        /// the asset already holds count. Names containing "torlemex" or "lyric" are rejected
        /// outright, and that includes every asset CreateValidatedAsset names.
        /// </summary>
        public static bool HasChineseGlyphs(TMP_FontAsset asset)
        {
            if (asset == null || IsOwnAsset(asset.name))
            {
                return false;
            }

            try
            {
                return asset.HasCharacter(ProbeChars[0], false, false) &&
                       asset.HasCharacter(ProbeChars[1], false, false);
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static bool IsOwnAsset(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            return name.IndexOf("torlemex", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   name.IndexOf("lyric", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Scores two points for the first hint found, plus one if any character lies above U+2E80,
        /// where the CJK ranges begin, so the maximum is 3. Example: "NotoSansSC-Regular"
        /// lowercased contains "notosans" and has no CJK character, so it scores 2.
        /// </summary>
        private static int NameScore(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return 0;
            }

            string lower = name.ToLowerInvariant();
            int score = 0;
            for (int i = 0; i < NameHints.Length; i++)
            {
                if (lower.IndexOf(NameHints[i], StringComparison.Ordinal) >= 0)
                {
                    score += 2;
                    break;
                }
            }
            for (int i = 0; i < name.Length; i++)
            {
                if (name[i] > 0x2E80)
                {
                    score += 1;
                    break;
                }
            }
            return score;
        }

        private static TMP_FontAsset TryBorrowSessionFontAsset(out string detail)
        {
            detail = null;

            try
            {
                // The session default asset wins without scoring whenever it has the probe glyphs.
                TMP_FontAsset fallbackDefault = TMP_Settings.defaultFontAsset;
                if (HasChineseGlyphs(fallbackDefault))
                {
                    detail = "\"" + fallbackDefault.name + "\" (session TextMeshPro default)";
                    return fallbackDefault;
                }
            }
            catch (Exception)
            {
            }

            UnityEngine.Object[] all;
            try
            {
                all = Resources.FindObjectsOfTypeAll(typeof(TMP_FontAsset));
            }
            catch (Exception)
            {
                return null;
            }

            if (all == null)
            {
                return null;
            }

            TMP_FontAsset best = null;
            // Starting at int.MinValue accepts a match that scores zero, and the strict comparison
            // keeps the earliest asset among equal scores.
            int bestScore = int.MinValue;
            for (int i = 0; i < all.Length; i++)
            {
                TMP_FontAsset candidate = all[i] as TMP_FontAsset;
                if (!HasChineseGlyphs(candidate))
                {
                    continue;
                }
                int score = NameScore(candidate.name);
                if (score > bestScore)
                {
                    best = candidate;
                    bestScore = score;
                }
            }

            if (best == null)
            {
                return null;
            }

            detail = "\"" + best.name + "\" (session glyph asset)";
            return best;
        }

        private static Font TryCreateOsFont(string family)
        {
            try
            {
                return Font.CreateDynamicFontFromOSFont(family, 90);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a dynamic TextMeshPro asset from a Unity Font and keeps it only if the probe
        /// characters can be added to its atlas; the caller owns a returned asset. Any failure,
        /// including an exception, returns null with the reason in detail.
        /// </summary>
        public static TMP_FontAsset CreateValidatedAsset(Font font, out string detail)
        {
            detail = null;
            if (font == null)
            {
                detail = "no source font";
                return null;
            }

            try
            {
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(font);
                if (asset == null)
                {
                    detail = "CreateFontAsset returned null";
                    return null;
                }
                // This fixed name is what makes HasChineseGlyphs skip the asset.
                asset.name = OwnAssetName;

                Material material = asset.material;
                // If creation left no usable material, one is built from a TextMeshPro shader and
                // the atlas texture, because the asset cannot render without it.
                if (material == null || material.shader == null)
                {
                    Shader shader = FindTmpShader();
                    if (shader == null)
                    {
                        detail = "no TextMeshPro shader available";
                        return null;
                    }
                    Material created = new Material(shader);
                    created.SetTexture(ShaderUtilities.ID_MainTex, asset.atlasTexture);
                    asset.material = created;
                }

                string missing;
                // Adding the characters both proves the font has them and places them in the atlas
                // before first use.
                asset.TryAddCharacters(ProbeChars, out missing, false);
                if (!string.IsNullOrEmpty(missing))
                {
                    detail = "source font misses glyphs: " + missing;
                    // The rejected asset, its atlas and its material are destroyed, so each
                    // rejected family leaves nothing behind.
                    UnityEngine.Object.Destroy(asset.atlasTexture);
                    UnityEngine.Object.Destroy(asset.material);
                    UnityEngine.Object.Destroy(asset);
                    return null;
                }

                return asset;
            }
            catch (Exception ex)
            {
                detail = ex.Message;
                return null;
            }
        }

        /// <summary>
        /// Takes the shader of the default TextMeshPro asset's material first, then the two
        /// distance-field shaders by name, and returns null if none is found.
        /// </summary>
        private static Shader FindTmpShader()
        {
            Shader shader = null;
            try
            {
                TMP_FontAsset fallback = TMP_Settings.defaultFontAsset;
                if (fallback != null && fallback.material != null)
                {
                    shader = fallback.material.shader;
                }
            }
            catch (Exception)
            {
                shader = null;
            }

            if (shader == null)
            {
                shader = Shader.Find("TextMeshPro/Distance Field");
            }
            if (shader == null)
            {
                shader = Shader.Find("TextMeshPro/Mobile/Distance Field");
            }
            return shader;
        }
    }
}
