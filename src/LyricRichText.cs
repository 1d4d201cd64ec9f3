using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    internal static class LyricRichText
    {
        private const string HeaderColorHex = "FFFFFF73";
        private const string NextColorHex = "FFFFFFA6";

        public static string Compose(
            StringBuilder builder,
            IReadOnlyList<LyricRenderTrack> tracks,
            int fontSize,
            bool showHeader)
        {
            return Compose(builder, tracks, fontSize, showHeader, null);
        }

        /// <summary>
        /// Compose the multi-line display string. When a <see cref="RichTextCache"/>
        /// is supplied, an unchanged (track slices, fontSize, showHeader) tuple
        /// short-circuits to the previously composed string — see RichTextCache for
        /// the reference-equality contract this relies on.
        /// </summary>
        public static string Compose(
            StringBuilder builder,
            IReadOnlyList<LyricRenderTrack> tracks,
            int fontSize,
            bool showHeader,
            RichTextCache cache)
        {
            // An empty or missing input also clears the cache, so a later identical call cannot
            // return a stale string.
            if (builder == null || tracks == null || tracks.Count == 0)
            {
                if (cache != null) cache.Invalidate();
                return null;
            }

            if (cache != null && cache.Matches(tracks, fontSize, showHeader))
            {
                return cache.Result;
            }

            builder.Length = 0;
            // Example: fontSize 30 gives a header size of 20 and a second row of 24. The floors of
            // 9 and 10 stop small sizes going to zero or below.
            int auxiliarySize = Mathf.Max(9, fontSize - 10);
            int secondSize = Mathf.Max(10, fontSize - 6);

            for (int i = 0; i < tracks.Count; i++)
            {
                var track = tracks[i];
                if (track == null) continue;

                if (builder.Length > 0)
                {
                    builder.Append('\n');
                }

                string header = showHeader ? track.HeaderText : null;
                if (!string.IsNullOrEmpty(header))
                {
                    builder.Append("<size=")
                        .Append(auxiliarySize)
                        .Append("><color=#")
                        .Append(HeaderColorHex)
                        .Append('>')
                        .Append(header)
                        .Append("</color></size>\n");
                }

                // The rich form is preferred when present; otherwise the plain line is used.
                builder.Append(!string.IsNullOrEmpty(track.CurrentTextRich)
                    ? track.CurrentTextRich
                    : track.CurrentText);
                // Only inline the secondary row when there's a single track.
                if (tracks.Count == 1 && !string.IsNullOrEmpty(track.SecondText))
                {
                    builder.Append("\n<size=")
                        .Append(secondSize)
                        .Append("><color=#")
                        .Append(NextColorHex)
                        .Append('>')
                        .Append(track.SecondText)
                        .Append("</color></size>");
                }
            }

            // If every track is null the result is null, not an empty string.
            string result = builder.Length == 0 ? null : builder.ToString();
            if (cache != null) cache.Store(tracks, fontSize, showHeader, result);
            return result;
        }
    }

    /// <summary>
    /// Self-keyed cache for LyricRichText.Compose. Stores the per-track identity
    /// tuple (HeaderText/CurrentText/SecondText strings) plus the (fontSize,
    /// showHeader) parameters alongside the composed rich-text string. On the next
    /// call, if every track slice (by reference) and the two parameters are
    /// unchanged, the cache returns the stored string without touching the
    /// StringBuilder.
    /// </summary>
    internal sealed class RichTextCache
    {
        // 3 refs per track: HeaderText, CurrentText, SecondText.
        private const int RefsPerTrack = 3;
        /// <summary>
        /// Strings are compared by reference, not by value, so an equal but newly built string
        /// counts as a change and forces a rebuild.
        /// </summary>
        private string[] _refs = new string[6];
        private int _refCount;
        private int _fontSize = int.MinValue;
        private bool _showHeader;
        private bool _valid;
        /// <summary>
        /// The composed string from the last Store, or null after Invalidate or when nothing was
        /// composed.
        /// </summary>
        public string Result;

        // Glyph-relevant identity refs. Same as _refs except each track contributes
        // its plain CurrentText ref instead of CurrentTextRich.
        private string[] _glyphRefs = new string[6];
        private int _glyphCount;
        private int _glyphFontSize = int.MinValue;
        private bool _glyphShowHeader;
        private bool _glyphValid;

        // True when the glyph-relevant inputs of the last Store() call matched
        // those of the entry stored before it.
        public bool GlyphsUnchanged { get; private set; }

        public bool Matches(IReadOnlyList<LyricRenderTrack> tracks, int fontSize, bool showHeader)
        {
            if (!_valid) return false;
            if (_fontSize != fontSize || _showHeader != showHeader) return false;
            // A change in the track count is always a miss, even if the strings match.
            int expected = tracks.Count * RefsPerTrack;
            if (expected != _refCount) return false;
            for (int i = 0; i < expected; i++)
            {
                if (!ReferenceEquals(_refs[i], Input(tracks, i))) return false;
            }
            return true;
        }

        public void Store(IReadOnlyList<LyricRenderTrack> tracks, int fontSize, bool showHeader, string result)
        {
            int n = tracks.Count * RefsPerTrack;
            // Arrays only grow and are never shrunk; _refCount marks the part in use.
            if (_refs.Length < n) _refs = new string[n];
            for (int i = 0; i < n; i++) _refs[i] = Input(tracks, i);
            _refCount = n;
            _fontSize = fontSize;
            _showHeader = showHeader;
            _valid = true;
            Result = result;

            // This must run before the glyph refs are overwritten below, because it compares
            // against the previous Store.
            GlyphsUnchanged = GlyphMatches(tracks, fontSize, showHeader);

            if (_glyphRefs.Length < n) _glyphRefs = new string[n];
            for (int i = 0; i < n; i++) _glyphRefs[i] = Input(tracks, i, plainLine: true);
            _glyphCount = n;
            _glyphFontSize = fontSize;
            _glyphShowHeader = showHeader;
            _glyphValid = true;
        }

        public void Invalidate()
        {
            _valid = false;
            _refCount = 0;
            Result = null;
            _glyphValid = false;
            _glyphCount = 0;
            GlyphsUnchanged = false;
        }

        // Glyph-equivalent of Matches: same structure as the parent but compares
        // against plain CurrentText rather than CurrentTextRich.
        private bool GlyphMatches(IReadOnlyList<LyricRenderTrack> tracks, int fontSize, bool showHeader)
        {
            if (!_glyphValid) return false;
            if (_glyphFontSize != fontSize || _glyphShowHeader != showHeader) return false;
            int expected = tracks.Count * RefsPerTrack;
            if (expected != _glyphCount) return false;
            for (int i = 0; i < expected; i++)
            {
                if (!ReferenceEquals(_glyphRefs[i], Input(tracks, i, plainLine: true))) return false;
            }
            return true;
        }

        private static string Input(IReadOnlyList<LyricRenderTrack> tracks, int index, bool plainLine = false)
        {
            // Index i maps to track i / 3 and field i % 3. Example: index 4 is the current line of
            // track 1.
            var track = tracks[index / RefsPerTrack];
            // A null track contributes three nulls, so null slots still match one another.
            if (track == null) return null;
            switch (index % RefsPerTrack)
            {
                case 0: return track.HeaderText;
                case 1:
                    if (plainLine) return track.CurrentText;
                    return string.IsNullOrEmpty(track.CurrentTextRich) ? track.CurrentText : track.CurrentTextRich;
                default: return track.SecondText;
            }
        }
    }
}
