/*
 * Draws a lyric HUD with Unity's immediate-mode GUI: a translucent panel placed by screen
 * fractions, holding either one track's header, current line and second line, or a stack of
 * several tracks' headers and current lines. DrawTracks is the entry point. It first runs
 * EnsureStyles, which resolves a font once (session glyphs, then a bundled file, then named and
 * scanned OS families) and builds three label styles. Only then does it measure and draw, because
 * every layout is computed with those styles. Measured sizes are cached per distinct text, font
 * size and alignment, so repeated frames skip CalcSize and CalcHeight. BuildGradientText
 * separately turns a timed line into colour-tagged rich text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Font, style and layout state belong to one instance, while the colour-to-hex memo and
    /// SharedGradientCache are static and shared by every instance.
    /// </summary>
    public sealed class LyricHudRenderer
    {
        /// <summary>
        /// Panels never shrink below this width: a line measuring 100 px would need 100 + 2 × 24 =
        /// 148 px, so it still gets 320.
        /// </summary>
        private const float PanelMinWidth = 320f;
        private const float PanelPaddingX = 24f;
        /// <summary>
        /// Offsets the first row from the panel top; the fixed 40 added to every panel height is
        /// twice this value, covering top and bottom.
        /// </summary>
        private const float PanelPaddingY = 20f;
        private const float LineGap = 6f;
        private const float HeaderGap = 4f;
        /// <summary>
        /// Vertical space between consecutive tracks in the multi-track panel, never added after
        /// the last one.
        /// </summary>
        private const float SourceGap = 10f;

        /// <summary>
        /// May be null or point nowhere; LoadBundledFont then reports that and the font search
        /// moves on to OS families.
        /// </summary>
        private readonly string _fontsFolder;

        // The font the HUD uses is resolved once and reused for every lyric line.
        private bool _useSessionGlyphs;
        private LyricAlign _currentAlign = LyricAlign.Center;
        private GUIStyle _currentStyle;
        private GUIStyle _nextStyle;
        private GUIStyle _headerStyle;
        private Texture2D _panelTexture;
        private Font _dynamicFont;
        /// <summary>
        /// Set as soon as a resolve starts, so a failed search is not repeated each frame; only
        /// ResetResolvedFont clears it.
        /// </summary>
        private bool _fontReady;
        private string _bundledFontPath;

        // The laid out size of the panel only changes when the text does, so it is measured once
        // per distinct string instead of every frame.
        private int _cachedFontSize = -1;
        /// <summary>
        /// These keys are compared in LayoutChanged; the -1 in _cachedFontSize never matches a real
        /// size, so the first frame always measures.
        /// </summary>
        private LyricAlign _cachedAlign = LyricAlign.Center;
        private string _cachedCurrentText;
        private string _cachedSecondLine;
        private string _cachedHeaderText;
        /// <summary>
        /// Results of ComputeLayout, read by DrawSingle; they stay valid until one of the keys
        /// above changes.
        /// </summary>
        private float _layoutPanelWidth;
        private float _layoutContentWidth;
        private float _layoutHeaderHeight;
        private float _layoutCurrentHeight;
        private float _layoutNextHeight;

        /// <summary>
        /// Defaults to trying the session glyphs before any bundled or OS font.
        /// </summary>
        public LyricHudRenderer(string fontsFolder)
            : this(fontsFolder, useSessionGlyphs: true)
        {
        }

        public LyricHudRenderer(string fontsFolder, bool useSessionGlyphs)
        {
            _fontsFolder = fontsFolder;
            _useSessionGlyphs = useSessionGlyphs;
        }

        public bool UseSessionGlyphs
        {
            get { return _useSessionGlyphs; }
            set
            {
                // Assigning the current value leaves the resolved font and the built styles
                // untouched.
                if (_useSessionGlyphs == value)
                {
                    return;
                }

                _useSessionGlyphs = value;
                // Dropped before the font below is rebuilt, so the previous resolve's records
                // cannot describe the freshly requested one.
                if (value)
                {
                    FontFixBridge.Reset();
                }

                // Runs in both directions, so switching off also drops a session font and lets the
                // next frame fall back to the bundled and OS search.
                ResetResolvedFont();
            }
        }

        /// <summary>
        /// Forces the next frame to resolve the font again and rebuild the styles. Used when the
        /// session font source is switched while an overlay is already on screen.
        /// </summary>
        private void ResetResolvedFont()
        {
            // Clearing _fontReady lets EnsureFont run again, and nulling _currentStyle is what
            // makes EnsureStyles rebuild even when size and alignment are unchanged.
            _fontReady = false;
            _dynamicFont = null;
            _currentStyle = null;
            _nextStyle = null;
            _headerStyle = null;
            // Both -1 sentinels force the single and multi-track layouts to be re-measured with
            // the new font.
            _cachedFontSize = -1;
            _multiCacheCount = -1;
        }

        /// <summary>
        /// Draws with GUI.Label and GUI.DrawTexture, so it has to be called during OnGUI;
        /// verticalOffset and horizontalOffset are fractions of screen height and width.
        /// </summary>
        public void DrawTracks(
            IReadOnlyList<LyricRenderTrack> tracks,
            float verticalOffset,
            float horizontalOffset,
            int fontSize,
            float backgroundAlpha,
            LyricAlign align,
            bool showHeader)
        {
            // With no tracks nothing is drawn and no font or style work happens.
            if (tracks == null || tracks.Count == 0)
            {
                return;
            }

            // Styles must exist before either layout path, since both measure text with them.
            EnsureStyles(fontSize, align);

            // A single track also shows its second line; with several tracks only headers and
            // current lines are stacked.
            if (tracks.Count == 1)
            {
                DrawSingle(tracks[0], verticalOffset, horizontalOffset, backgroundAlpha, showHeader);
            }
            else
            {
                DrawMulti(tracks, verticalOffset, horizontalOffset, backgroundAlpha, showHeader);
            }
        }

        private void DrawSingle(
            LyricRenderTrack track,
            float verticalOffset,
            float horizontalOffset,
            float backgroundAlpha,
            bool showHeader)
        {
            string current = track.CurrentText;
            string next = track.SecondText;
            // The header is treated as absent both when showHeader is off and when its text is
            // null or empty, and that null feeds the layout key and the height sum.
            string header = showHeader && !string.IsNullOrEmpty(track.HeaderText)
                ? track.HeaderText
                : null;

            // GUI y grows downward, so a verticalOffset of 0.15 on a 1080 px screen puts the panel
            // centre at 1080 × 0.85 = 918, near the bottom.
            float centerY = Screen.height * (1f - verticalOffset);
            // The style's font size is passed rather than a separate argument, so the cache key
            // always matches what EnsureStyles built.
            if (LayoutChanged(current, next, header, _currentStyle.fontSize, _currentAlign))
            {
                ComputeLayout(current, next, header, _currentStyle.fontSize, _currentAlign);
            }

            float panelWidth = _layoutPanelWidth;
            float contentWidth = _layoutContentWidth;
            float currentHeight = _layoutCurrentHeight;
            float nextHeight = _layoutNextHeight;
            float headerHeight = _layoutHeaderHeight;

            // The 40 is top and bottom padding, and each gap is added only with its row. With
            // header 14, current 30 and next 22 px: 40 + (14 + 4) + 30 + (22 + 6) = 116.
            float panelHeight = 40f
                + (headerHeight > 0f ? (headerHeight + HeaderGap) : 0f)
                + currentHeight
                + ((nextHeight > 0f) ? (nextHeight + LineGap) : 0f);
            float panelLeft = Screen.width * horizontalOffset;
            // Centres the panel horizontally, then shifts it by a fraction of the screen width: on
            // 1920 px with a 548 px panel and offset 0.1, x = 960 − 274 + 192 = 878.
            float x = (Screen.width * 0.5f) - (panelWidth * 0.5f) + panelLeft;
            Rect panelRect = new Rect(x, centerY - (panelHeight * 0.5f), panelWidth, panelHeight);
            DrawPanel(panelRect, backgroundAlpha);

            float y = panelRect.y + PanelPaddingY;

            if (header != null)
            {
                Rect headerRect = new Rect(panelRect.x + PanelPaddingX, y, contentWidth, headerHeight);
                DrawOutlined(headerRect, header, _headerStyle);
                y += headerHeight + HeaderGap;
            }

            Rect currentRect = new Rect(panelRect.x + PanelPaddingX, y, contentWidth, currentHeight);
            // The rich variant carries colour markup when present; layout was measured from the
            // plain CurrentText, so changing tags alone never force a re-measure.
            DrawOutlined(currentRect, track.CurrentTextRich ?? current, _currentStyle);

            // Uses the same emptiness test that set the next height to 0, so this row and its gap
            // in the panel height appear together.
            if (!string.IsNullOrEmpty(next))
            {
                Rect nextRect = new Rect(panelRect.x + PanelPaddingX, currentRect.yMax + LineGap, contentWidth, nextHeight);
                DrawOutlined(nextRect, next, _nextStyle);
            }
        }

        /// <summary>
        /// Multi-track cache: the flat list of shown header and current texts in draw order, and
        /// its length, where -1 means nothing is cached.
        /// </summary>
        private readonly List<string> _multiCacheTexts = new List<string>();
        private int _multiCacheCount = -1;
        private float _multiPanelWidth;
        private float _multiContentWidth;
        private float _multiTotalHeight;
        /// <summary>
        /// Per-track heights indexed like tracks; a header height of 0 means that track shows no
        /// header and gets no HeaderGap.
        /// </summary>
        private float[] _multiHeaderHeights;
        private float[] _multiCurrentHeights;

        private void DrawMulti(
            IReadOnlyList<LyricRenderTrack> tracks,
            float verticalOffset,
            float horizontalOffset,
            float backgroundAlpha,
            bool showHeader)
        {
            float centerY = Screen.height * (1f - verticalOffset);
            // Unlike the single track cache, this check does not include font size or alignment.
            // Those changes rely on ResetResolvedFont or EnsureStyles to reset _multiCacheCount.
            if (MultiLayoutChanged(tracks, showHeader))
            {
                ComputeMultiLayout(tracks, showHeader);
            }

            float panelWidth = _multiPanelWidth;
            float contentWidth = _multiContentWidth;
            float totalHeight = _multiTotalHeight;
            float[] headerHeights = _multiHeaderHeights;
            float[] currentHeights = _multiCurrentHeights;

            float panelLeft = Screen.width * horizontalOffset;
            float x = (Screen.width * 0.5f) - (panelWidth * 0.5f) + panelLeft;
            // The cached height already includes the padding and the SourceGap between tracks, so
            // the panel is centred on centerY.
            Rect panelRect = new Rect(x, centerY - (totalHeight * 0.5f), panelWidth, totalHeight);
            DrawPanel(panelRect, backgroundAlpha);

            float y = panelRect.y + PanelPaddingY;

            for (int i = 0; i < tracks.Count; i++)
            {
                // This header rule must match the one in MultiLayoutChanged and
                // ComputeMultiLayout, or cached heights would belong to different rows.
                string header = showHeader && !string.IsNullOrEmpty(tracks[i].HeaderText)
                    ? tracks[i].HeaderText
                    : null;

                if (header != null)
                {
                    Rect headerRect = new Rect(panelRect.x + PanelPaddingX, y, contentWidth, headerHeights[i]);
                    DrawOutlined(headerRect, header, _headerStyle);
                    y += headerHeights[i] + HeaderGap;
                }

                Rect currentRect = new Rect(panelRect.x + PanelPaddingX, y, contentWidth, currentHeights[i]);
                DrawOutlined(currentRect, tracks[i].CurrentTextRich ?? tracks[i].CurrentText, _currentStyle);
                y += currentHeights[i];

                if (i < tracks.Count - 1)
                {
                    y += SourceGap;
                }
            }
        }

        /// <summary>
        /// Checks in two steps: first the number of texts the tracks would cache (one per track
        /// plus one per shown header), then each text ordinally in the order ComputeMultiLayout
        /// stored them.
        /// </summary>
        private bool MultiLayoutChanged(IReadOnlyList<LyricRenderTrack> tracks, bool showHeader)
        {
            int count = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                count += (showHeader && !string.IsNullOrEmpty(tracks[i].HeaderText) ? 1 : 0) + 1;
            }

            // A matching count keeps the indexing below inside _multiCacheTexts. Three tracks with
            // headers on two give 5; turning one header off gives 4 and recomputes without reading
            // the list.
            if (_multiCacheCount != count)
            {
                return true;
            }

            int k = 0;
            for (int i = 0; i < tracks.Count; i++)
            {
                string header = showHeader && !string.IsNullOrEmpty(tracks[i].HeaderText)
                    ? tracks[i].HeaderText
                    : null;

                if (header != null)
                {
                    // k advances over headers and current texts together, following the flat order
                    // used when caching.
                    if (!string.Equals(_multiCacheTexts[k++], header, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }

                if (!string.Equals(_multiCacheTexts[k++], tracks[i].CurrentText, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Works in two passes: widths first, because heights are measured against the content
        /// width that the widest text decides.
        /// </summary>
        private void ComputeMultiLayout(IReadOnlyList<LyricRenderTrack> tracks, bool showHeader)
        {
            _multiCacheTexts.Clear();
            _multiCacheCount = 0;

            // The panel width becomes the widest header or current text plus both side paddings,
            // never less than PanelMinWidth.
            _multiPanelWidth = PanelMinWidth;
            for (int i = 0; i < tracks.Count; i++)
            {
                string header = showHeader && !string.IsNullOrEmpty(tracks[i].HeaderText)
                    ? tracks[i].HeaderText
                    : null;

                if (header != null)
                {
                    _multiCacheTexts.Add(header);
                    _multiCacheCount++;
                    float w = _headerStyle.CalcSize(MeasureContent(header)).x;
                    _multiPanelWidth = Mathf.Max(_multiPanelWidth, w + PanelPaddingX * 2f);
                }

                _multiCacheTexts.Add(tracks[i].CurrentText);
                _multiCacheCount++;
                float cw = _currentStyle.CalcSize(MeasureContent(tracks[i].CurrentText)).x;
                _multiPanelWidth = Mathf.Max(_multiPanelWidth, cw + PanelPaddingX * 2f);
            }

            _multiContentWidth = _multiPanelWidth - (PanelPaddingX * 2f);

            // Arrays are reused while the track count stays the same; every slot is overwritten
            // below, so no height from an earlier layout survives.
            if (_multiHeaderHeights == null || _multiHeaderHeights.Length != tracks.Count)
            {
                _multiHeaderHeights = new float[tracks.Count];
                _multiCurrentHeights = new float[tracks.Count];
            }

            // Starts from top and bottom padding; two tracks without headers, 30 and 28 px tall,
            // give 40 + 30 + 10 + 28 = 108.
            _multiTotalHeight = 40f;
            for (int i = 0; i < tracks.Count; i++)
            {
                string header = showHeader && !string.IsNullOrEmpty(tracks[i].HeaderText)
                    ? tracks[i].HeaderText
                    : null;

                float hh = header != null ? _headerStyle.CalcHeight(MeasureContent(header), _multiContentWidth) : 0f;
                float ch = _currentStyle.CalcHeight(MeasureContent(tracks[i].CurrentText), _multiContentWidth);

                _multiHeaderHeights[i] = hh;
                _multiCurrentHeights[i] = ch;

                _multiTotalHeight += (hh > 0f ? (hh + HeaderGap) : 0f) + ch;
                if (i < tracks.Count - 1)
                {
                    _multiTotalHeight += SourceGap;
                }
            }
        }

        /// <summary>
        /// Prefers the current line's translation, then the next line's text; whitespace-only
        /// values count as absent, and null means no second row. current must not be null, while
        /// next may be.
        /// </summary>
        public static string ResolveSecondLine(LyricLine current, LyricLine next)
        {
            if (!string.IsNullOrWhiteSpace(current.Translation))
            {
                return current.Translation;
            }

            if (next != null && !string.IsNullOrWhiteSpace(next.Text))
            {
                return next.Text;
            }

            return null;
        }

        // Keyword gradient fill

        public static string BuildGradientText(
            LyricLine line,
            double playbackSeconds,
            Color playedColor,
            Color unplayedColor)
        {
            // Uses the static shared cache, so every caller of this overload reuses the same memo.
            return BuildGradientText(line, playbackSeconds, playedColor, unplayedColor, SharedGradientCache);
        }

        /// <summary>
        /// Builds rich text that colours each keyword by how far playback has progressed through it.
        /// </summary>
        /// <param name="line">The current line's keyword array and text.</param>
        /// <param name="playbackSeconds">Current playback position in seconds (track local time).</param>
        /// <param name="playedColor">Colour of keywords that already crossed the playback head.</param>
        /// <param name="unplayedColor">Colour of keywords that have not been reached yet.</param>
        internal static string BuildGradientText(
            LyricLine line,
            double playbackSeconds,
            Color playedColor,
            Color unplayedColor,
            GradientTextCache cache)
        {
            // A null cache falls back to the shared one instead of failing.
            if (cache == null)
            {
                cache = SharedGradientCache;
            }

            // Lines without timed words give null rather than markup.
            if (line == null || line.Words == null || line.Words.Count == 0)
            {
                return null;
            }

            // Milliseconds into the line; positions before the line start are clamped to 0, so
            // every word reads as unplayed.
            double currentMs = (playbackSeconds - line.TimeSeconds) * 1000.0;
            if (currentMs < 0.0)
            {
                currentMs = 0.0;
            }

            // Hex-ify colors and cache result if colors remains unchanged this frame
            if (_cachedPlayedColor != playedColor)
            {
                // The hex strings sit in static fields shared by all caches and instances, so each
                // is recomputed only when its colour differs from the last one converted.
                _cachedPlayedColor = playedColor;
                _cachedPlayedHex = ColorUtility.ToHtmlStringRGB(playedColor);
            }

            if (_cachedUnplayedColor != unplayedColor)
            {
                _cachedUnplayedColor = unplayedColor;
                _cachedUnplayedHex = ColorUtility.ToHtmlStringRGB(unplayedColor);
            }

            string playedHex = _cachedPlayedHex;
            string unplayedHex = _cachedUnplayedHex;

            int wordCount = line.Words.Count;
            // The counts array only grows: a longer line reallocates, shorter lines reuse its
            // front.
            if (cache.PlayedCounts.Length < wordCount)
            {
                cache.PlayedCounts = new int[wordCount];
            }

            // First pass: compute per-word played counts and check if they match what we have cached
            bool unchanged = ReferenceEquals(cache.Line, line)
                && cache.PlayedColor == playedColor
                && cache.UnplayedColor == unplayedColor;

            // Each count is how many characters of a word are lit; it is compared with the
            // previous frame's value as it overwrites it.
            for (int i = 0; i < wordCount; i++)
            {
                LyricWord w = line.Words[i];
                int playedCount;
                if (string.IsNullOrEmpty(w.Text))
                {
                    playedCount = 0;
                }
                else if (currentMs >= w.EndMs)
                {
                    // Reaching EndMs lights the whole word before start or duration are looked at.
                    playedCount = w.Text.Length;
                }
                else if (currentMs < w.StartMs)
                {
                    playedCount = 0;
                }
                else
                {
                    // A 5-character word starting at 1000 ms with 400 ms duration gives, at 1100
                    // ms, progress 0.25 and Ceiling(1.25) = 2 lit characters. Duration is floored
                    // at 1 ms so zero cannot divide, and Ceiling lights a character as soon as
                    // progress passes 0.
                    double progress = (currentMs - w.StartMs) / Math.Max(1.0, w.DurationMs);
                    progress = Mathf.Clamp01((float)progress);
                    playedCount = (int)Math.Ceiling(w.Text.Length * progress);
                }

                if (unchanged && cache.PlayedCounts[i] != playedCount)
                {
                    unchanged = false;
                }

                cache.PlayedCounts[i] = playedCount;
            }

            // The previous string is reused only when the same line object, both colours and every
            // count match and a result exists.
            if (unchanged && cache.Text != null)
            {
                return cache.Text;
            }

            // Second pass: rebuild the markup from the latest per-word counts
            StringBuilder sb = cache.Builder;
            // The builder is taken from the cache and cleared rather than allocated each time.
            sb.Length = 0;
            bool first = true;
            // Last character of the previous non-empty word; '\0' means none has been written yet.
            char prevWordChar = '\0';
            for (int i = 0; i < line.Words.Count; i++)
            {
                LyricWord w = line.Words[i];
                // Empty words produce no markup and leave prevWordChar as it was.
                if (string.IsNullOrEmpty(w.Text))
                {
                    continue;
                }

                if (!first)
                {
                    char nextChar = w.Text[0];
                    // A space goes in when the previous word's last character and the next word's
                    // first both pass IsAsciiWordChar and fail IsCjkChar, or when the previous
                    // passes IsAsciiPunctuation and the next is such a word character; otherwise
                    // words are joined directly.
                    bool needsSpace =
                        (prevWordChar != '\0'
                            && LyricParser.IsAsciiWordChar(prevWordChar)
                            && !LyricParser.IsCjkChar(prevWordChar)
                            && LyricParser.IsAsciiWordChar(nextChar)
                            && !LyricParser.IsCjkChar(nextChar))
                        ||
                        (prevWordChar != '\0'
                            && LyricParser.IsAsciiPunctuation(prevWordChar)
                            && LyricParser.IsAsciiWordChar(nextChar)
                            && !LyricParser.IsCjkChar(nextChar));

                    if (needsSpace)
                    {
                        sb.Append(' ');
                    }
                }

                first = false;

                string wordText = w.Text;
                int playedCount = cache.PlayedCounts[i];
                // A partly played word becomes two colour spans split at playedCount, e.g. "he" in
                // the played colour followed by "llo" in the unplayed one.
                if (playedCount <= 0)
                {
                    sb.Append("<color=#").Append(unplayedHex).Append('>').Append(wordText).Append("</color>");
                }
                else if (playedCount >= wordText.Length)
                {
                    sb.Append("<color=#").Append(playedHex).Append('>').Append(wordText).Append("</color>");
                }
                else
                {
                    sb.Append("<color=#").Append(playedHex).Append('>');
                    sb.Append(wordText, 0, playedCount);
                    sb.Append("</color>");
                    sb.Append("<color=#").Append(unplayedHex).Append('>');
                    sb.Append(wordText, playedCount, wordText.Length - playedCount);
                    sb.Append("</color>");
                }

                prevWordChar = wordText[wordText.Length - 1];
            }

            cache.Line = line;
            cache.PlayedColor = playedColor;
            cache.UnplayedColor = unplayedColor;
            // A line whose words are all empty caches null; the early return above needs a
            // non-null Text, so such a line is rebuilt on every call.
            cache.Text = sb.Length > 0 ? sb.ToString() : null;
            return cache.Text;
        }

        /// <summary>
        /// One GUIContent serves every measurement, so each MeasureContent call overwrites the
        /// previous text and its result must be used before the next call.
        /// </summary>
        private readonly GUIContent _measureContent = new GUIContent();

        private GUIContent MeasureContent(string text)
        {
            _measureContent.text = text;
            return _measureContent;
        }

        /// <summary>
        /// Strings compare ordinally and null differs from empty, so a header switching from null
        /// to text forces a recompute.
        /// </summary>
        private bool LayoutChanged(string currentText, string secondLine, string headerText, int fontSize, LyricAlign align)
        {
            return _cachedFontSize != fontSize
                || _cachedAlign != align
                || !string.Equals(_cachedCurrentText, currentText, StringComparison.Ordinal)
                || !string.Equals(_cachedSecondLine, secondLine, StringComparison.Ordinal)
                || !string.Equals(_cachedHeaderText, headerText, StringComparison.Ordinal);
        }

        /// <summary>
        /// Stores the keys first, then measures with the current styles, so EnsureStyles must have
        /// run for this font size and alignment.
        /// </summary>
        private void ComputeLayout(string currentText, string secondLine, string headerText, int fontSize, LyricAlign align)
        {
            _cachedCurrentText = currentText;
            _cachedSecondLine = secondLine;
            _cachedHeaderText = headerText;
            _cachedFontSize = fontSize;
            _cachedAlign = align;

            float currentWidth = _currentStyle.CalcSize(MeasureContent(currentText)).x;
            float nextWidth = !string.IsNullOrEmpty(secondLine)
                ? _nextStyle.CalcSize(MeasureContent(secondLine)).x
                : 0f;
            float headerWidth = headerText != null
                ? _headerStyle.CalcSize(MeasureContent(headerText)).x
                : 0f;

            // Current 500, next 300 and header 200 px wide give max(320, 500 + 48) = 548 px.
            _layoutPanelWidth = Mathf.Max(
                PanelMinWidth,
                Mathf.Max(currentWidth, Mathf.Max(nextWidth, headerWidth)) + PanelPaddingX * 2f);

            _layoutContentWidth = _layoutPanelWidth - PanelPaddingX * 2f;
            // Heights are measured wrapping at the content width chosen above; an empty second
            // line or absent header measures as 0, which DrawSingle reads as no row.
            _layoutCurrentHeight = _currentStyle.CalcHeight(MeasureContent(currentText), _layoutContentWidth);
            _layoutNextHeight = !string.IsNullOrEmpty(secondLine)
                ? _nextStyle.CalcHeight(MeasureContent(secondLine), _layoutContentWidth)
                : 0f;
            _layoutHeaderHeight = headerText != null
                ? _headerStyle.CalcHeight(MeasureContent(headerText), _layoutContentWidth)
                : 0f;
        }

        /// <summary>
        /// Rebuilds all three styles only when none exist yet or the font size or alignment changed
        /// since the last build.
        /// </summary>
        private void EnsureStyles(int fontSize, LyricAlign align)
        {
            if (_currentStyle != null && _currentStyle.fontSize == fontSize && _currentAlign == align)
            {
                return;
            }

            // Runs before the styles are built so they can take the resolved font; after the first
            // resolve it returns at once.
            EnsureFont();
            _currentAlign = align;
            // The multi-track layout was measured with the old styles.
            _multiCacheCount = -1;

            // Center is used for any alignment other than Right and Left.
            TextAnchor anchor = align == LyricAlign.Right
                ? TextAnchor.MiddleRight
                : align == LyricAlign.Left
                    ? TextAnchor.MiddleLeft
                    : TextAnchor.MiddleCenter;

            // Only this style turns rich text on, so the colour markup from BuildGradientText is
            // interpreted in the current line.
            _currentStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = fontSize,
                fontStyle = FontStyle.Normal,
                alignment = anchor,
                wordWrap = true,
                richText = true
            };
            _currentStyle.normal.textColor = Color.white;
            // Without a resolved font each style keeps the label skin's font.
            if (_dynamicFont != null)
            {
                _currentStyle.font = _dynamicFont;
            }

            _nextStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(10, fontSize - 6),
                fontStyle = FontStyle.Normal,
                alignment = anchor,
                wordWrap = true
            };
            _nextStyle.normal.textColor = new Color(1f, 1f, 1f, 0.65f);
            if (_dynamicFont != null)
            {
                _nextStyle.font = _dynamicFont;
            }

            _headerStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.Max(9, fontSize - 10),
                fontStyle = FontStyle.Normal,
                alignment = anchor,
                wordWrap = true
            };
            _headerStyle.normal.textColor = new Color(1f, 1f, 1f, 0.45f);
            if (_dynamicFont != null)
            {
                _headerStyle.font = _dynamicFont;
            }
        }

        /// <summary>
        /// Tries sources in order and stops at the first hit: the session glyphs taken as they are,
        /// then a Fonts-folder file, the fixed family list and scanned OS families, each of which
        /// must pass IsCjkFont. If none passes, the first family that merely loads is kept with a
        /// warning; otherwise _dynamicFont stays null.
        /// </summary>
        private void EnsureFont()
        {
            if (_fontReady)
            {
                return;
            }

            // Marked before the search so a search that finds nothing is not repeated every frame.
            _fontReady = true;

            // The session font is used as is when it is available; anything short of that
            // falls through to the bundled font and the candidates below.
            if (_useSessionGlyphs
                && FontFixBridge.TryGetChineseFont(out Font sessionFont, out string sessionSource))
            {
                _dynamicFont = sessionFont;
                LyricDisplayPlugin.Log?.LogInfo(
                    "[HUD] lyric font = native session glyphs " + sessionSource
                        + "; bundled/system font lookup skipped");
                return;
            }

            string bundledDetail;
            Font bundled = LoadBundledFont(out bundledDetail);
            if (IsCjkFont(bundled))
            {
                _dynamicFont = bundled;
                LyricDisplayPlugin.Log?.LogInfo("[HUD] lyric font = bundled font (" + bundledDetail + ")");
                return;
            }

            // Tried in this order; the first font that passes the glyph probe wins.
            string[] candidates =
            {
                "Source Han Sans SC",
                "Source Han Sans SC VF",
                "SourceHanSansSC-VF",
                "SourceHanSansSC",
                "Source Han Sans CN",
                "Source Han Sans",
                "Noto Sans SC",
                "Noto Sans CJK SC",
                "Microsoft YaHei",
                "Microsoft YaHei UI",
                "SimHei",
                "SimSun",
                "DengXian"
            };

            // Prefer a candidate that really contains Chinese glyphs rather than trusting that
            // the family resolved.
            for (int i = 0; i < candidates.Length; i++)
            {
                Font font = TryCreateDynamicFont(candidates[i]);
                if (IsCjkFont(font))
                {
                    _dynamicFont = font;
                    LyricDisplayPlugin.Log?.LogInfo("[HUD] lyric font = system family " + candidates[i]);
                    return;
                }
            }

            // Fall back to scanning the actual installed families.
            Font discovered = TryFindInstalledCjkFamily(out string matched);
            if (IsCjkFont(discovered))
            {
                _dynamicFont = discovered;
                LyricDisplayPlugin.Log?.LogInfo("[HUD] lyric font = scanned system family " + matched);
                return;
            }

            // Nothing validated. Keep the first candidate that at least resolved so lines still
            // render with a font and the failure is visible rather than silent, and say so.
            for (int i = 0; i < candidates.Length; i++)
            {
                Font font = TryCreateDynamicFont(candidates[i]);
                if (font != null)
                {
                    _dynamicFont = font;
                    LyricDisplayPlugin.Log?.LogWarning(
                        "[HUD] no CJK-capable font found; Chinese lyrics may render as boxes"
                            + " (bundled: " + bundledDetail + ", fallback family: " + candidates[i]
                            + ", scanned: " + matched + ")");
                    return;
                }
            }

            // Reached only when no candidate even loads; _dynamicFont stays null and the styles
            // keep the skin font.
            LyricDisplayPlugin.Log?.LogWarning(
                "[HUD] no CJK-capable font found; Chinese lyrics may render as boxes"
                    + " (bundled: " + bundledDetail + ", scanned: " + matched + ")");
        }

        /// <summary>
        /// Requests size 24; any exception from the OS lookup becomes null so callers simply move
        /// on to the next name.
        /// </summary>
        private static Font TryCreateDynamicFont(string family)
        {
            try
            {
                return Font.CreateDynamicFontFromOSFont(family, 24);
            }
            catch (Exception)
            {
                return null;
            }
        }

        // Two common ideographs used to check that a font really covers Chinese text.
        private static readonly char[] CjkProbeChars = { '中', '乐' };

        /// <summary>
        /// Only dynamic fonts are probed; null, a non-dynamic font or an exception from
        /// HasCharacter all count as not covering Chinese.
        /// </summary>
        private static bool IsCjkFont(Font font)
        {
            if (font == null || !font.dynamic)
            {
                return false;
            }

            try
            {
                for (int i = 0; i < CjkProbeChars.Length; i++)
                {
                    if (!font.HasCharacter(CjkProbeChars[i]))
                    {
                        return false;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Lowercase substrings and ideograph names matched against family names, a cheap filter
        /// applied before any font is loaded.
        /// </summary>
        private static readonly string[] CjkFamilyHints =
        {
            "han", "noto", "yahei", "simsun", "simhei", "msyh", "dengxian", "kaiti", "fangsong",
            "cjk", "songti", "heiti", "思源", "雅黑", "黑体", "宋体", "楷体", "等线", "仿宋"
        };

        /// <summary>
        /// Walks the installed font families and returns a CJK-capable one, along with a short
        /// description of what it matched for the log.
        /// </summary>
        private static Font TryFindInstalledCjkFamily(out string matched)
        {
            // Stays "none" when nothing passes or the scan throws.
            matched = "none";

            try
            {
                List<string> hits = new List<string>();
                Font first = null;
                string[] families = Font.GetOSInstalledFontNames();
                for (int i = 0; i < families.Length; i++)
                {
                    string family = families[i];
                    if (!LooksLikeCjkFamily(family))
                    {
                        continue;
                    }

                    Font font = TryCreateDynamicFont(family);
                    if (!IsCjkFont(font))
                    {
                        continue;
                    }

                    // The first passing family is what gets returned; up to five passing names,
                    // the first included, are gathered only for the log text.
                    if (first == null)
                    {
                        first = font;
                        hits.Add(family);
                    }
                    else if (hits.Count < 5)
                    {
                        hits.Add(family);
                    }
                }

                if (hits.Count > 0)
                {
                    matched = string.Join(", ", hits.ToArray());
                }

                return first;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool LooksLikeCjkFamily(string family)
        {
            if (string.IsNullOrEmpty(family))
            {
                return false;
            }

            // Lowercasing lets "Microsoft YaHei UI" match "yahei"; the ideograph hints are
            // unaffected by it.
            string lower = family.ToLowerInvariant();
            for (int i = 0; i < CjkFamilyHints.Length; i++)
            {
                if (lower.Contains(CjkFamilyHints[i]))
                {
                    return true;
                }
            }

            return false;
        }

        private Font LoadBundledFont(out string detail)
        {
            // detail is overwritten at each step, so after a failed scan it describes the last
            // file tried.
            detail = "no Fonts folder";
            if (string.IsNullOrEmpty(_fontsFolder) || !Directory.Exists(_fontsFolder))
            {
                return null;
            }

            try
            {
                List<string> files = new List<string>();
                files.AddRange(Directory.GetFiles(_fontsFolder, "*.otf"));
                files.AddRange(Directory.GetFiles(_fontsFolder, "*.ttf"));
                // Sorting fixes the try order regardless of directory order or extension, e.g.
                // a.ttf before b.otf.
                files.Sort(StringComparer.OrdinalIgnoreCase);

                if (files.Count == 0)
                {
                    detail = "no otf/ttf in the Fonts folder";
                    return null;
                }

                for (int i = 0; i < files.Count; i++)
                {
                    string file = files[i];
                    string fileName = Path.GetFileName(file);

                    // Loading the file directly keeps the glyphs out of any family-name
                    // bookkeeping: no install step and no GDI registration involved.
                    try
                    {
                        Font font = new Font(file);
                        // A file that loads but fails the probe falls through to registration
                        // below, just like one that throws.
                        if (IsCjkFont(font))
                        {
                            _bundledFontPath = file;
                            detail = "loaded by path: " + fileName;
                            return font;
                        }
                    }
                    catch (Exception ex)
                    {
                        detail = fileName + " failed to load by path (" + ex.GetType().Name + ")";
                    }

                    // Fallback when the file could not be loaded directly: register the file
                    // and build dynamic fonts from its family name.
                    if (!NativeFontRegistrar.Register(file))
                    {
                        detail = fileName + " GDI registration failed";
                        continue;
                    }

                    foreach (string candidate in DeriveFamilyNames(fileName))
                    {
                        Font font = TryCreateDynamicFont(candidate);
                        if (IsCjkFont(font))
                        {
                            _bundledFontPath = file;
                            detail = "loaded as family \"" + candidate + "\" after GDI registration (" + fileName + ")";
                            return font;
                        }
                    }

                    detail = fileName + " registered, but no family name matched";
                }
            }
            catch (Exception ex)
            {
                detail = "failed to scan the Fonts folder: " + ex.Message;
            }

            return null;
        }

        /// <summary>
        /// "SourceHanSansSC-Regular.otf" yields, in order, "SourceHanSansSC-Regular", "Source Han
        /// Sans SC- Regular", "SourceHanSansSC" and "Source Han Sans SC"; duplicates are skipped
        /// ignoring case.
        /// </summary>
        private static IEnumerable<string> DeriveFamilyNames(string fileName)
        {
            string stem = Path.GetFileNameWithoutExtension(fileName);
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            List<string> candidates = new List<string>();

            void Add(string value)
            {
                if (!string.IsNullOrEmpty(value) && seen.Add(value))
                {
                    candidates.Add(value);
                }
            }

            Add(stem);
            Add(SplitCamelCase(stem));

            // PostScript names look like "SourceHanSansSC-Regular"; the family part comes first.
            int dash = stem.IndexOfAny(new[] { '-', '_', ' ' });
            // Requiring dash > 0 ignores a separator in first position, which would leave an empty
            // family.
            if (dash > 0)
            {
                string family = stem.Substring(0, dash);
                Add(family);
                Add(SplitCamelCase(family));
            }

            return candidates;
        }

        /// <summary>
        /// Inserts a space before an uppercase letter that follows a non-uppercase one, so capital
        /// runs stay together: "SansSC" becomes "Sans SC", not "Sans S C".
        /// </summary>
        private static string SplitCamelCase(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            StringBuilder sb = new StringBuilder(value.Length + 4);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(value[i - 1]))
                {
                    sb.Append(' ');
                }

                sb.Append(c);
            }

            return sb.ToString();
        }

        // Draws a black copy offset by one pixel behind the text so it stays readable on any
        // background.
        private void DrawOutlined(Rect rect, string text, GUIStyle style)
        {
            // GUI.color is saved and restored so the black tint does not carry over into later GUI
            // drawing.
            Color previous = GUI.color;
            GUI.color = Color.black;
            GUI.Label(new Rect(rect.x + 1f, rect.y + 1f, rect.width, rect.height), text, style);

            GUI.color = previous;
            GUI.Label(rect, text, style);
        }

        /// <summary>
        /// Alpha at or below 0 draws no panel at all; values above 1 are clamped.
        /// </summary>
        private void DrawPanel(Rect rect, float alpha)
        {
            if (alpha <= 0f)
            {
                return;
            }

            if (_panelTexture == null)
            {
                // A 1×1 white texture is made once and tinted through GUI.color, so one texture
                // serves every panel size and alpha.
                _panelTexture = new Texture2D(1, 1);
                _panelTexture.SetPixel(0, 0, Color.white);
                _panelTexture.Apply();
            }

            Color previous = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, Mathf.Clamp01(alpha));
            GUI.DrawTexture(rect, _panelTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// The last colours converted to hex and their strings, shared by every instance and every
        /// cache.
        /// </summary>
        private static Color _cachedPlayedColor = Color.clear;
        private static Color _cachedUnplayedColor = Color.clear;
        private static string _cachedPlayedHex;
        private static string _cachedUnplayedHex;
        private static readonly GradientTextCache SharedGradientCache = new GradientTextCache();
    }
}
