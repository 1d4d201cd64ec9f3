/*
 * Draws composed lyric text on a screen-space overlay canvas: a black translucent panel with a
 * TextMeshPro label on top. Render composes the rich text first and hides the overlay when it is
 * empty. Otherwise it builds the canvas and font lazily through EnsureReady and EnsureFont. Font
 * size, alignment, panel alpha, text and position are each cached, and a Unity component is
 * written only when its input changed. A fresh build resets these caches so everything is pushed
 * again, and the layout size is recomputed only when the dirty flag was raised by a style,
 * screen-width, text or font change.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Screen-space TextMeshPro overlay that shows the lyric tracks on a translucent panel.
    /// </summary>
    internal sealed class TmpLyricOverlay
    {
        /// <summary>
        /// Selects whether the lyric font is resolved with session glyphs.
        /// Flipping the value forces the lyric font to be re-resolved on next use.
        /// </summary>
        public bool UseSessionGlyphs
        {
            get => _useSessionGlyphs;
            set
            {
                // Setting the same value returns early, so the already resolved font asset is kept
                // instead of being resolved again.
                if (_useSessionGlyphs == value) return;
                _useSessionGlyphs = value;
                _fontResolved = false;   // rebind on next EnsureReady
                _fontAsset = null;
            }
        }

        /// <summary>
        /// Starts true, so the first resolve asks for session glyphs unless the setter is called
        /// before the first Render.
        /// </summary>
        private bool _useSessionGlyphs = true;

        /// <summary>
        /// RebuildLayout sizes the panel from these values. It is at least 320 wide and at most 85%
        /// of the screen width, but never less than the minimum. The text gets 24 units of padding
        /// on each side and 20 above and below.
        /// </summary>
        private const float PanelMinWidth = 320f;
        private const float PanelPaddingX = 24f;
        private const float PanelPaddingY = 20f;
        private const float MaxScreenWidthRatio = 0.85f;
        /// <summary>
        /// Screen-space overlay canvases with a higher sorting order draw on top, so this value
        /// puts the lyrics above canvases that use lower orders.
        /// </summary>
        private const int SortingOrder = 32000;

        /// <summary>
        /// All of these stay null until BuildHierarchy runs. EnsureReady treats a non-null _root as
        /// meaning the overlay is built.
        /// </summary>
        private GameObject _root;
        private RectTransform _rootRect;
        private Image _panel;
        private TextMeshProUGUI _text;
        private RectTransform _textRect;
        private TMP_FontAsset _fontAsset;

        /// <summary>
        /// Becomes true once a resolve has been attempted, whether or not it produced a font, so a
        /// failed resolve is not retried every frame. Only a UseSessionGlyphs change clears it.
        /// </summary>
        private bool _fontResolved;

        /// <summary>
        /// Reused by LyricRichText.Compose on every Render so that composing does not allocate a
        /// new builder each frame.
        /// </summary>
        private readonly StringBuilder _builder = new StringBuilder(512);
        /// <summary>
        /// Passed to Compose and read through GlyphsUnchanged to decide whether a new text also
        /// needs a new layout. A fresh build invalidates it.
        /// </summary>
        private readonly RichTextCache _richCache = new RichTextCache();

        // Styling cache: re-applied only when font size / alignment changes.
        private int _cachedFontSize = -1;
        /// <summary>
        /// -1 is not a defined LyricAlign and -1 is not a valid font size, so the first Render
        /// always applies the style.
        /// </summary>
        private LyricAlign _cachedAlign = (LyricAlign)(-1);
        /// <summary>
        /// A clamped alpha is never -1, so the first UpdatePanelAlpha call always writes the
        /// colour.
        /// </summary>
        private float _cachedPanelAlpha = -1f;
        private string _cachedRich;
        private Vector2 _cachedPosition;
        /// <summary>
        /// False until the first Place and again after each fresh build, so the position is written
        /// even when the target equals the stale cached value.
        /// </summary>
        private bool _hasCachedPosition;

        // Layout (sizeDelta) only depends on text/font-size/screen-width, so it's
        // recomputed solely when those actually change.
        private bool _layoutDirty = true;
        /// <summary>
        /// Screen.width is never -1, so the first Render always marks the layout dirty.
        /// </summary>
        private float _cachedScreenWidth = -1f;

        /// <summary>
        /// Returns false only when the overlay cannot be created or is missing after EnsureReady.
        /// Returns true both when text is shown and when there is nothing to show. The offsets are
        /// fractions of the screen size.
        /// </summary>
        public bool Render(IReadOnlyList<LyricRenderTrack> tracks,
                           float verticalOffset,
                           float horizontalOffset,
                           int fontSize,
                           float backgroundAlpha,
                           LyricAlign align,
                           bool showHeader)
        {
            // The text is composed before EnsureReady, so an empty result hides the overlay
            // without building any GameObject or resolving a font.
            var rich = BuildRichText(tracks, fontSize, showHeader);
            if (string.IsNullOrEmpty(rich))
            {
                Hide();
                return true;     // nothing to show isn't a failure
            }

            // On an already built overlay this also picks up a font that was resolved again after
            // UseSessionGlyphs changed.
            if (!EnsureReady()) return false;

            if (_root == null) { Hide(); return false; }

            if (!_root.activeSelf) _root.SetActive(true);

            // A style change can change the measured text size, so it also forces a layout
            // rebuild.
            if (_cachedFontSize != fontSize || _cachedAlign != align)
            {
                ApplyTextStyle(fontSize, align);
                _layoutDirty = true;
            }
            // The maximum panel width follows the screen width, so a resize needs a new layout
            // even when the text is the same.
            if (!Mathf.Approximately(_cachedScreenWidth, Screen.width))
            {
                _cachedScreenWidth = Screen.width;
                _layoutDirty = true;
            }
            // Compares by reference, not content. Assigning _text.text is skipped only when
            // Compose handed back the same string instance as last time.
            if (!ReferenceEquals(_cachedRich, rich))
            {
                _text.text = rich;
                _cachedRich = rich;
                // A new string whose glyphs the cache reports as unchanged keeps the current panel
                // size. Any other new string forces a re-measure.
                if (!_richCache.GlyphsUnchanged) _layoutDirty = true;
            }

            UpdatePanelAlpha(backgroundAlpha);

            // The flag is cleared before the rebuild. If RebuildLayout returns early because a
            // component is null, the layout is not retried until another change raises the flag.
            if (_layoutDirty)
            {
                _layoutDirty = false;
                RebuildLayout(rich);
            }

            // Runs every call, but Place itself writes the transform only when the target moved.
            Place(verticalOffset, horizontalOffset);
            return true;
        }

        public void Hide()
        {
            // Only deactivates. The built hierarchy and all caches are kept, so showing the
            // overlay again does not rebuild it.
            if (_root != null && _root.activeSelf) _root.SetActive(false);
        }

        private string BuildRichText(IReadOnlyList<LyricRenderTrack> tracks, int fontSize, bool showHeader)
        {
            return LyricRichText.Compose(_builder, tracks, fontSize, showHeader, _richCache);
        }

        private void ApplyTextStyle(int fontSize, LyricAlign align)
        {
            // When there is no text object the caches are left untouched, so the style is still
            // treated as changed on the next call.
            if (_text == null) return;
            _cachedFontSize = fontSize;
            _cachedAlign = align;
            _text.fontSize = fontSize;
            // Any value other than Left or Right, including out-of-range casts, maps to centred
            // text.
            _text.alignment = align switch
            {
                LyricAlign.Right => TextAlignmentOptions.Right,
                LyricAlign.Left => TextAlignmentOptions.Left,
                _ => TextAlignmentOptions.Center
            };
        }

        private void RebuildLayout(string rich)
        {
            if (_text == null || _rootRect == null) return;

            // Example: at screen width 1920, max(320, 1632) - 48 = 1584 for text. At width 300,
            // max(320, 255) - 48 = 272, which equals minWidth, so the text width is fixed at 272.
            var maxWidth = Mathf.Max(PanelMinWidth, Screen.width * MaxScreenWidthRatio) - PanelPaddingX * 2f;
            var minWidth = PanelMinWidth - PanelPaddingX * 2f;
            // First measures with width and height 0, then clamps that width to the allowed range,
            // and measures again at the clamped width to get the height for that width.
            var width = Mathf.Clamp(_text.GetPreferredValues(rich, 0f, 0f).x, minWidth, maxWidth);
            // Keeps at least one font size of height, so the panel never collapses below a single
            // line.
            var height = Mathf.Max(_text.fontSize, _text.GetPreferredValues(rich, width, 0f).y);

            // The panel is the text box plus padding. Example: a text of 272 by 60 gives a root of
            // 320 by 100.
            _rootRect.sizeDelta = new Vector2(width + PanelPaddingX * 2f, height + PanelPaddingY * 2f);
            if (_textRect != null)
            {
                _textRect.sizeDelta = new Vector2(width, height);
                // The text stays centred in the root, so the padding is equal on both sides.
                _textRect.anchoredPosition = Vector2.zero;
            }
        }

        private void Place(float verticalOffset, float horizontalOffset)
        {
            if (_rootRect == null) return;

            // Offsets are fractions of the screen measured from the centre anchor. Example: on a
            // 1920x1080 screen, horizontal 0.1 and vertical 0.9 give (192, 972 - 540) = (192,
            // 432), above and to the right of centre.
            var target = new Vector2(
                Screen.width * horizontalOffset,
                Screen.height * verticalOffset - Screen.height * 0.5f);

            // Only touch the transform when the position actually moved.
            if (!_hasCachedPosition ||
                !Mathf.Approximately(_cachedPosition.x, target.x) ||
                !Mathf.Approximately(_cachedPosition.y, target.y))
            {
                _hasCachedPosition = true;
                _cachedPosition = target;
                _rootRect.anchoredPosition = target;
            }
        }

        private void UpdatePanelAlpha(float alpha)
        {
            if (_panel == null) return;
            // Example: 1.4 becomes 1 and -0.2 becomes 0.
            var clamped = Mathf.Clamp01(alpha);

            // At zero alpha the Image is disabled rather than drawn fully transparent.
            var visible = clamped > 0f;
            if (_panel.enabled != visible) _panel.enabled = visible;

            // Approximate comparison avoids rewriting the UI colour for negligible alpha changes.
            if (Mathf.Approximately(_cachedPanelAlpha, clamped)) return;

            // The panel is always black; only its alpha follows the setting.
            _cachedPanelAlpha = clamped;
            _panel.color = new Color(0f, 0f, 0f, clamped);
        }

        /// <summary>
        /// Builds once while _root exists. Every build resets the caches, so the new text object
        /// gets text, layout and position pushed again. A built overlay takes the font resolved
        /// again after UseSessionGlyphs flips, and keeps its old one if that resolve fails.
        /// </summary>
        private bool EnsureReady()
        {
            if (_root != null)
            {
                // Only reaches EnsureFont when a resolve is pending. The text font is swapped and
                // the layout marked dirty only when that resolve succeeds, because glyph metrics
                // differ between fonts.
                if (!_fontResolved && EnsureFont())
                {
                    _text.font = _fontAsset;
                    _layoutDirty = true;
                }
                return true;
            }

            // Fresh build: forget cached refs so a partial failure doesn't keep stale handles.
            _root = null;
            _rootRect = null;
            _panel = null;
            _text = null;
            _textRect = null;
            _cachedRich = null;
            _layoutDirty = true;
            _richCache.Invalidate();
            _hasCachedPosition = false;

            // The font is resolved before any GameObject is created, so a missing font leaves
            // nothing half-built in the scene.
            if (!EnsureFont()) return false;

            try
            {
                BuildHierarchy();
            }
            catch (Exception ex)
            {
                // Whatever BuildHierarchy had already created before the exception is not
                // destroyed here. Clearing _root means the next Render starts a new build.
                LyricDisplayPlugin.Log?.LogError($"[HUD][TMP] overlay creation failed: {ex}");
                _root = null;
                return false;
            }

            // Returns the built state rather than true, so a build that ended without a root
            // reports failure.
            return _root != null;
        }

        private void BuildHierarchy()
        {
            _root = new GameObject("TORLEMEX_LyricDisplay_TMP", typeof(RectTransform), typeof(Canvas));
            // Keeps the overlay alive across scene loads, so one instance serves the whole
            // session.
            UnityEngine.Object.DontDestroyOnLoad(_root);

            _rootRect = _root.GetComponent<RectTransform>();
            _rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            _rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            _rootRect.pivot = new Vector2(0.5f, 0.5f);
            // A placeholder size until the first RebuildLayout, which always follows a fresh build
            // because _layoutDirty was set.
            _rootRect.sizeDelta = new Vector2(PanelMinWidth, 100f);

            var canvas = _root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = SortingOrder;

            var panelGO = new GameObject("Panel", typeof(RectTransform), typeof(Image));
            panelGO.transform.SetParent(_root.transform, false);
            var panelRect = panelGO.GetComponent<RectTransform>();
            panelRect.anchorMin = Vector2.zero;
            // The panel stretches to the root with zero offsets, so RebuildLayout only needs to
            // resize the root for the background to follow.
            panelRect.anchorMax = Vector2.one;
            panelRect.pivot = new Vector2(0.5f, 0.5f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;
            _panel = panelGO.GetComponent<Image>();
            _panel.color = new Color(0f, 0f, 0f, 0.55f);
            // Neither the panel nor the text takes raycasts, so the overlay never blocks clicks on
            // the game UI underneath.
            _panel.raycastTarget = false;
            // Matches the colour written just above, so UpdatePanelAlpha skips rewriting it when
            // the requested alpha is also 0.55.
            _cachedPanelAlpha = 0.55f;

            var textGO = new GameObject("Lyrics", typeof(RectTransform), typeof(TextMeshProUGUI));
            textGO.transform.SetParent(_root.transform, false);
            _textRect = textGO.GetComponent<RectTransform>();
            _textRect.anchorMin = new Vector2(0.5f, 0.5f);
            _textRect.anchorMax = new Vector2(0.5f, 0.5f);
            _textRect.pivot = new Vector2(0.5f, 0.5f);
            _textRect.anchoredPosition = Vector2.zero;
            // A placeholder size; RebuildLayout replaces it with the measured size.
            _textRect.sizeDelta = new Vector2(PanelMinWidth - PanelPaddingX * 2f, PanelPaddingY);

            _text = textGO.GetComponent<TextMeshProUGUI>();
            _text.raycastTarget = false;
            _text.richText = true;
            _text.color = Color.white;
            // Overflow lets glyphs draw past the rect instead of being cut off or shrunk when the
            // rect is smaller than the text.
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.alignment = TextAlignmentOptions.Center;
            _text.font = _fontAsset;

            ApplyOutline(_text);

            // Resetting these makes the next Render call ApplyTextStyle on the new text object,
            // even if the requested size and alignment are unchanged.
            _cachedFontSize = -1;
            _cachedAlign = (LyricAlign)(-1);
        }

        private static void ApplyOutline(TextMeshProUGUI text)
        {
            // Any exception while setting up the outline is ignored, so the overlay still works
            // without an outline.
            try
            {
                // Reading fontMaterial gives this text its own material instance, so the outline
                // does not change other text that shares the font asset.
                var mat = text.fontMaterial;
                if (mat == null) return;
                mat.EnableKeyword("OUTLINE_ON");
                mat.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, 0.85f));
                mat.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.15f);
            }
            catch (Exception) { }
        }

        private bool EnsureFont()
        {
            // After one attempt the result is reported from the stored asset without resolving
            // again.
            if (_fontResolved) return _fontAsset != null;
            // Set before the resolve, so a failing resolve counts as done and is not repeated on
            // later frames.
            _fontResolved = true;

            // The first argument is null. desc receives a description of the outcome, which is
            // logged both on success and on failure.
            _fontAsset = TmpGlyphSource.Resolve(null, _useSessionGlyphs, out var desc);
            if (_fontAsset != null)
            {
                LyricDisplayPlugin.Log?.LogInfo($"[HUD][TMP] lyric font = {desc}");
                return true;
            }

            LyricDisplayPlugin.Log?.LogWarning(
                $"[HUD][TMP] no Chinese capable TextMeshPro font could be built ({desc}); the TextMeshPro overlay will not be used");
            return false;
        }
    }
}
