/*
 * Draws lyric text on the game's HUD by building a centred root RectTransform with a
 * TextMeshProUGUI child on the same canvas as the weight counter. A Harmony postfix on
 * HUDManager.Start passes the HUD to the plugin, and Attach builds the objects and clears every
 * cache so a new HUD starts clean. Each Render call composes rich text, resolves the font once and
 * sizes the text relative to the weight counter. It writes TMP properties, the measured rect size
 * and the position only when they differ from cached values. Hide deactivates the root but keeps
 * it for the next Render.
 */
using System;
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// The lyric renderer that draws through the game HUD's own rendering path. The lyric text is
    /// parented to the same Canvas as the weight counter, so it reaches the screen in whatever
    /// display-mode setup the user has.
    /// </summary>
    internal sealed class NativeLyricText
    {
        private const string RootName = "MOXL_LyricDisplay_NativeLyric";
        private const string TextName = "Lyrics";
        private const float MaxWidthRatio = 0.85f;
        private const float MinWidthRatio = 0.25f;
        /// <summary>
        /// The counter font size that maps to a scale of 1 in ResolveFontScale, and the fallback
        /// when there is no counter or its size is near zero; a counter at 44 gives a factor of 2.
        /// </summary>
        private const float ReferenceFontSize = 22f;

        private readonly StringBuilder _builder = new StringBuilder(512);
        private readonly RichTextCache _richCache = new RichTextCache();
        private TextMeshProUGUI _counter;
        private RectTransform _hostRect;
        private RectTransform _rootRect;
        private TextMeshProUGUI _text;
        private TMP_FontAsset _fontAsset;
        /// <summary>
        /// Set before the lookup runs, so a failed lookup is not retried on every Render. Only
        /// Attach or a change of UseSessionGlyphs clears it.
        /// </summary>
        private bool _fontResolved;
        private bool _useSessionGlyphs = true;

        /// <summary>
        /// See <see cref="TmpLyricOverlay.UseSessionGlyphs"/> — <c>true</c> routes the font through
        /// the game font's dynamic atlas, <c>false</c> keeps it a pure embedded-static render.
        /// </summary>
        public bool UseSessionGlyphs
        {
            get { return _useSessionGlyphs; }
            set
            {
                // Reassigning the same value returns here, so the resolved font is kept and not
                // looked up again.
                if (_useSessionGlyphs == value)
                {
                    return;
                }
                _useSessionGlyphs = value;
                // The same target-font source the UI overlay uses, re-resolved once.
                _fontResolved = false;
                _fontAsset = null;
            }
        }

        // The TMP text and its font are cached because `Render` runs every frame.
        // `GetPreferredValues` for the width is the heaviest per-string call TMP exposes, so it
        // is only re-run when the text, the size or the host width changed.
        private string _cachedRich;
        /// <summary>
        /// A font size or width of -1 never matches a real measured value, so the first Render
        /// after a reset applies the size and measures the layout.
        /// </summary>
        private float _cachedFontSize = -1f;
        private float _cachedWidth = -1f;
        private LyricAlign _cachedAlign = (LyricAlign)(-1);
        // The rect position is only written when it actually moved, so the layout is not
        // dirtied every frame.
        private Vector2 _cachedPosition;
        /// <summary>
        /// Needed because the default zero vector could equal the first real position and skip its
        /// write.
        /// </summary>
        private bool _hasCachedPosition = false;

        public bool IsAttached
        {
            // Both must be set; the failure path in Attach and DestroyRoot null both, so Render
            // then returns false.
            get { return _rootRect != null && _text != null; }
        }

        /// <summary>
        /// Harmony postfix for HUDManager.Start; hands the HUD to the plugin so the lyric text
        /// can be attached.
        /// </summary>
        public static void HudStartPostfix(HUDManager __instance)
        {
            // Any exception is caught and logged here rather than thrown out of the postfix.
            try
            {
                var plugin = LyricDisplayPlugin.Instance;
                if (plugin != null)
                {
                    plugin.OnHudManagerStarted(__instance);
                }
            }
            catch (Exception ex)
            {
                var log = LyricDisplayPlugin.Log;
                if (log != null)
                {
                    log.LogError(string.Format("[HUD][Native] attaching the lyric text failed: {0}", ex));
                }
            }
        }

        /// <summary>
        /// Parents the lyric text as a sibling of the weight counter on the HUD canvas they share.
        /// </summary>
        public void Attach(HUDManager hud)
        {
            // Removes a root left from an earlier HUD before building a new one. DestroyRoot
            // already clears the layout caches, and the lines below also drop the counter font so
            // it is resolved again from the new counter.
            DestroyRoot();
            _counter = hud != null ? hud.weightCounter : null;
            _fontResolved = false;
            _fontAsset = null;
            _cachedRich = null;
            _cachedFontSize = -1f;
            _cachedWidth = -1f;
            _cachedAlign = (LyricAlign)(-1);
            _richCache.Invalidate();
            _hasCachedPosition = false;
            // _counter is already assigned above, so on these early returns it is null or stale
            // with no root, and Render returns false.
            if (hud == null)
            {
                LyricDisplayPlugin.Log?.LogWarning("[HUD][Native] HUDManager is null, nothing to attach to");
                return;
            }
            if (_counter == null)
            {
                LyricDisplayPlugin.Log?.LogWarning("[HUD][Native] weightCounter is null, nothing to attach to");
                return;
            }
            var canvas = _counter.canvas;
            if (canvas == null)
            {
                LyricDisplayPlugin.Log?.LogWarning("[HUD][Native] the HUD canvas was not found, nothing to attach to");
                return;
            }

            var host = canvas.transform;
            // This is null when the canvas transform is not a RectTransform; TryGetHostSize then
            // falls back to the canvas pixel rect or the screen.
            _hostRect = host as RectTransform;
            try
            {
                // BuildHierarchy also assigns _text, so on failure both are cleared together and
                // IsAttached stays false.
                _rootRect = BuildHierarchy(host);
            }
            catch (Exception ex)
            {
                LyricDisplayPlugin.Log?.LogError(string.Format("[HUD][Native] lyric text creation failed: {0}", ex));
                _rootRect = null;
                _text = null;
            }

            if (_rootRect != null)
            {
                LyricDisplayPlugin.Log?.LogInfo(string.Concat(
                    "[HUD][Native] lyric text attached to the game HUD: host=\"", host.name,
                    "\" hostScale=", _rootRect.lossyScale.y.ToString(),
                    " weightCounterFontSize=", _counter.fontSize.ToString(),
                    " weightCounterScale=", _counter.rectTransform.lossyScale.y.ToString(),
                    " layer=", host.gameObject.layer.ToString()));
            }
        }

        private RectTransform BuildHierarchy(Transform host)
        {
            // The root is anchored and pivoted at the canvas centre, so the anchoredPosition
            // written in Render is measured from the centre of the host. The 320x60 size is only a
            // start value that RebuildLayout replaces.
            GameObject rootObj = new GameObject(RootName, typeof(RectTransform));
            // The layer is copied from the host so cameras that cull by layer treat the lyrics
            // like the rest of the HUD.
            rootObj.layer = host.gameObject.layer;
            RectTransform rootRect = rootObj.GetComponent<RectTransform>();
            rootRect.SetParent(host, false);
            rootRect.anchorMin = new Vector2(0.5f, 0.5f);
            rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            rootRect.pivot = new Vector2(0.5f, 0.5f);
            rootRect.localScale = Vector3.one;
            rootRect.localRotation = Quaternion.identity;
            rootRect.anchoredPosition = Vector2.zero;
            rootRect.sizeDelta = new Vector2(320f, 60f);

            GameObject textObj = new GameObject(TextName, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObj.layer = host.gameObject.layer;
            textObj.transform.SetParent(rootRect, false);

            RectTransform textRect = textObj.GetComponent<RectTransform>();
            // The text stretches to fill the root, so the root size set in RebuildLayout is the
            // width the text wraps at.
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.pivot = new Vector2(0.5f, 0.5f);
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            _text = textObj.GetComponent<TextMeshProUGUI>();
            // With raycastTarget off, the lyrics do not catch pointer events meant for the UI
            // underneath.
            _text.raycastTarget = false;
            _text.richText = true;
            _text.color = Color.white;
            // Overflow lets wrapped lines beyond the root height still draw instead of being cut
            // off.
            _text.overflowMode = TextOverflowModes.Overflow;
            _text.enableWordWrapping = true;
            _text.alignment = TextAlignmentOptions.Center;
            ApplyOutline(_text);

            return rootRect;
        }

        private static void ApplyOutline(TextMeshProUGUI text)
        {
            // A failure here only loses the outline; the text is still built.
            try
            {
                Material material = text.fontMaterial;
                if (material == null)
                {
                    return;
                }
                material.EnableKeyword("OUTLINE_ON");
                material.SetColor(ShaderUtilities.ID_OutlineColor, new Color(0f, 0f, 0f, MaxWidthRatio));
                material.SetFloat(ShaderUtilities.ID_OutlineWidth, 0.15f);
            }
            catch (Exception)
            {
                // The outline is optional; leave the defaults.
            }
        }

        /// <summary>
        /// Returns false when not attached, when no font resolves or when no host size is found.
        /// Returns true when the text was drawn, or when it was hidden because the composed text is
        /// empty.
        /// </summary>
        public bool Render(
            IReadOnlyList<LyricRenderTrack> tracks,
            float verticalOffset,
            float horizontalOffset,
            int fontSize,
            LyricAlign align,
            bool showHeader)
        {
            if (!IsAttached)
            {
                return false;
            }
            if (!EnsureFont())
            {
                return false;
            }

            // The builder and rich-text cache are reused across calls. The change check below
            // compares references, so a new string with equal content still counts as changed and
            // is reassigned.
            string rich = LyricRichText.Compose(_builder, tracks, fontSize, showHeader, _richCache);
            if (string.IsNullOrEmpty(rich))
            {
                Hide();
                return true;
            }

            float hostWidth;
            float hostHeight;
            if (!TryGetHostSize(out hostWidth, out hostHeight))
            {
                return false;
            }

            // Reactivation comes after the empty-text and host-size checks, so a hidden root only
            // reappears when there is something to draw at a known size.
            if (!_rootRect.gameObject.activeSelf)
            {
                _rootRect.gameObject.SetActive(true);
            }

            if (_text.font != _fontAsset)
            {
                _text.font = _fontAsset;
                // The new font measures differently, so the layout below is rebuilt.
                _cachedWidth = -1f;
            }

            // Everything below only changes when the song, the lyric position, or the displayed
            // size changes — not once per frame.
            float pixelSize = Mathf.Max(6f, fontSize * ResolveFontScale());
            // Example: fontSize 20, counter font 44 and a canvas scale of 1 give 20 * 2 = 40. A
            // result below 6 is raised to 6.
            bool styleChanged = !Mathf.Approximately(_cachedFontSize, pixelSize) || _cachedAlign != align;
            if (styleChanged)
            {
                _cachedFontSize = pixelSize;
                _cachedAlign = align;
                _text.fontSize = pixelSize;
                // Any value other than Right or Left, including unknown ones, centres the text.
                _text.alignment = align == LyricAlign.Right
                    ? TextAlignmentOptions.Right
                    : (align == LyricAlign.Left ? TextAlignmentOptions.Left : TextAlignmentOptions.Center);
            }

            bool textChanged = !ReferenceEquals(_cachedRich, rich);
            if (textChanged)
            {
                _text.text = rich;
                _cachedRich = rich;
            }

            // The width is only remeasured when the style or host width changed, or when the
            // text changed and its glyphs did too.
            if (styleChanged || !Mathf.Approximately(_cachedWidth, hostWidth) || (textChanged && !_richCache.GlyphsUnchanged))
            {
                RebuildLayout(hostWidth, rich);
            }

            // horizontalOffset shifts the root centre by a fraction of host width from the middle.
            // verticalOffset 0 puts it on the bottom edge, 0.5 at the centre and 1 at the top.
            // Example: height 1080 and offset 0.1 give 108 - 540 = -432.
            Vector2 position = new Vector2(
                hostWidth * horizontalOffset,
                hostHeight * verticalOffset - hostHeight * 0.5f);
            if (!_hasCachedPosition
                || !Mathf.Approximately(_cachedPosition.x, position.x)
                || !Mathf.Approximately(_cachedPosition.y, position.y))
            {
                _hasCachedPosition = true;
                _cachedPosition = position;
                _rootRect.anchoredPosition = position;
            }
            return true;
        }

        public void Hide()
        {
            if (_rootRect != null && _rootRect.gameObject.activeSelf)
            {
                _rootRect.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Measures the composed text with zero bounds, clamps that width between 25% and 85% of
        /// the host width, then measures the height at that width. Example: host 1920 gives a range
        /// of 480 to 1632, so a preferred 300 becomes 480.
        /// </summary>
        private void RebuildLayout(float hostWidth, string rich)
        {
            // Stored before the null check, so the host width counts as handled even if nothing
            // was measured.
            _cachedWidth = hostWidth;
            if (_rootRect == null || _text == null)
            {
                return;
            }
            float maxWidth = hostWidth * MaxWidthRatio;
            // Min keeps the lower bound no higher than the upper one, so the Clamp range stays
            // ordered.
            float minWidth = Mathf.Min(hostWidth * MinWidthRatio, maxWidth);
            Vector2 preferred = _text.GetPreferredValues(rich, 0f, 0f);
            float width = Mathf.Clamp(preferred.x, minWidth, maxWidth);

            Vector2 wrapped = _text.GetPreferredValues(rich, width, 0f);
            // The height is never less than one font size, so an empty measure still leaves one
            // line of room.
            float height = Mathf.Max(_text.fontSize, wrapped.y);
            _rootRect.sizeDelta = new Vector2(width, height);
        }

        /// <summary>
        /// Tries the host rect, then the canvas pixel rect, then the screen. It moves on whenever
        /// either dimension is 1 or less, for example before the first layout pass, and fails only
        /// if the screen size is also too small.
        /// </summary>
        private bool TryGetHostSize(out float width, out float height)
        {
            width = 0f;
            height = 0f;
            if (_hostRect != null)
            {
                Rect rect = _hostRect.rect;
                width = rect.width;
                height = rect.height;
            }
            if (width <= 1f || height <= 1f)
            {
                var canvas = _counter != null ? _counter.canvas : null;
                if (canvas != null)
                {
                    width = canvas.pixelRect.width;
                    height = canvas.pixelRect.height;
                }
            }
            if (width <= 1f || height <= 1f)
            {
                width = Screen.width;
                height = Screen.height;
            }
            return width > 1f && height > 1f;
        }

        private float ResolveFontScale()
        {
            // A counter that was destroyed or reports a near-zero size falls back to the reference
            // size.
            float referenceFontSize = _counter != null ? _counter.fontSize : ReferenceFontSize;
            if (referenceFontSize <= 0.01f)
            {
                referenceFontSize = ReferenceFontSize;
            }
            // The weight counter's lossy scale folds the display mode's difference in
            // automatically — no guessed constant for it.
            float canvasScale = 1f;
            if (_counter != null && _rootRect != null)
            {
                float counterScale = _counter.rectTransform.lossyScale.y;
                float rootScale = _rootRect.lossyScale.y;
                // Near-zero scales would make the ratio blow up, so the scale then stays 1.
                if (rootScale > 0.0001f && counterScale > 0.0001f)
                {
                    // Example: counter font 44, counter lossy scale 1 and root lossy scale 0.5
                    // give 44 / 22 * 2 = 4.
                    canvasScale = counterScale / rootScale;
                }
            }
            return referenceFontSize / ReferenceFontSize * canvasScale;
        }

        /// <summary>
        /// Resolves the lyric font from the weight counter's own asset.
        /// </summary>
        private bool EnsureFont()
        {
            // A failed lookup is cached too, so Render returns false on every call until Attach or
            // UseSessionGlyphs resets it.
            if (_fontResolved)
            {
                return _fontAsset != null;
            }
            _fontResolved = true;

            // Same target-font source as the UI overlay.
            TMP_FontAsset hudFont = _counter != null ? _counter.font : null;
            string reason;
            // reason describes the outcome and is logged whether or not a font was found.
            _fontAsset = TmpGlyphSource.Resolve(hudFont, _useSessionGlyphs, out reason);
            if (_fontAsset != null)
            {
                LyricDisplayPlugin.Log?.LogInfo("[HUD][Native] lyric font = " + reason);
                return true;
            }

            LyricDisplayPlugin.Log?.LogWarning("[HUD][Native] no usable TextMeshPro font (" + reason +
                                              "); the native HUD text will not be used");
            return false;
        }

        /// <summary>
        /// Object.Destroy runs at the end of the frame, but the references are cleared at once, so
        /// IsAttached is false straight away. The counter and the resolved font are left as they
        /// are.
        /// </summary>
        private void DestroyRoot()
        {
            if (_rootRect != null)
            {
                Object.Destroy(_rootRect.gameObject);
            }
            _rootRect = null;
            _text = null;
            _hostRect = null;
            _cachedRich = null;
            _cachedFontSize = -1f;
            _cachedWidth = -1f;
            _cachedAlign = (LyricAlign)(-1);
            _richCache.Invalidate();
            _hasCachedPosition = false;
        }
    }
}
