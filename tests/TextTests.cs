/*
 * Checks the lyric text builders. LyricRichText.Compose joins the visible tracks into one
 * rich-text string, with an optional header row and a smaller second row. Given a RichTextCache,
 * it returns the same string object while its inputs stay unchanged. LyricHudRenderer picks the
 * second row and builds word-by-word gradient text from parsed LRC timings, reusing that text
 * through a GradientTextCache.
 */
using System.Collections.Generic;
using System.Text;
using Melderel.LyricDisplay;
using UnityEngine;
using Xunit;

namespace LyricDisplay.Tests
{
    public class LyricTextTests
    {
        /// <summary>
        /// The rich text, when given, is shown in place of the plain current text.
        /// </summary>
        private static LyricRenderTrack Track(string header, string current, string second = null, string rich = null)
        {
            return new LyricRenderTrack { HeaderText = header, CurrentText = current, SecondText = second, CurrentTextRich = rich };
        }

        [Fact]
        public void ComposeGivesOneTrackItsHeaderAndSecondRowSizedFromTheFont()
        {
            // At font size 30 the header is written at size 20 and the second row at size 24.
            string text = LyricRichText.Compose(new StringBuilder(), new[] { Track("Song - Artist", "Line", "Next", "<color=#FF0000>Line</color>") }, 30, true);

            Assert.Equal("<size=20><color=#FFFFFF73>Song - Artist</color></size>\n<color=#FF0000>Line</color>\n<size=24><color=#FFFFFFA6>Next</color></size>", text);
            // With the last argument false, the header is left out, and at font 12 the second row
            // is size 10.
            Assert.Equal("Line\n<size=10><color=#FFFFFFA6>Next</color></size>",
                LyricRichText.Compose(new StringBuilder(), new[] { Track("Song", "Line", "Next") }, 12, false));
        }

        [Fact]
        public void ComposeDropsTheSecondRowWhenSeveralTracksShow()
        {
            // Null entries are skipped and a track without a header gets no header row. With two
            // tracks, neither second row is written, and at font 22 the header is size 12.
            string text = LyricRichText.Compose(new StringBuilder(), new[] { Track(null, "One", "Next one"), null, Track("B", "Two", "Next two") }, 22, true);

            Assert.Equal("One\n<size=12><color=#FFFFFF73>B</color></size>\nTwo", text);
            // Having nothing to show, whether only nulls or no tracks, gives null.
            Assert.Null(LyricRichText.Compose(new StringBuilder(), new LyricRenderTrack[] { null }, 22, true));
            Assert.Null(LyricRichText.Compose(new StringBuilder(), new LyricRenderTrack[0], 22, true));
        }

        [Fact]
        public void TheCacheReturnsTheSameStringUntilAnInputChanges()
        {
            var cache = new RichTextCache();
            var builder = new StringBuilder();
            var tracks = new List<LyricRenderTrack> { Track("H", "Line", null, "<b>Line</b>") };

            string first = LyricRichText.Compose(builder, tracks, 22, true, cache);
            // Unchanged inputs return the very same string instance.
            Assert.Same(first, LyricRichText.Compose(builder, tracks, 22, true, cache));

            tracks[0].CurrentTextRich = "<i>Line</i>";
            // New rich text builds a new string, yet with the plain text still Line the cache
            // reports GlyphsUnchanged.
            string recoloured = LyricRichText.Compose(builder, tracks, 22, true, cache);
            Assert.NotSame(first, recoloured);
            Assert.True(cache.GlyphsUnchanged);

            tracks[0].CurrentTextRich = null;
            // Clearing the rich text and swapping in an equal but separate string makes the cache
            // report the glyphs changed.
            tracks[0].CurrentText = new string("Line".ToCharArray());
            LyricRichText.Compose(builder, tracks, 22, true, cache);
            Assert.False(cache.GlyphsUnchanged);
            // A change of font size alone also rebuilds the string.
            Assert.NotSame(cache.Result, LyricRichText.Compose(builder, tracks, 24, true, cache));

            // An empty list gives null and also clears the cached result.
            Assert.Null(LyricRichText.Compose(builder, new LyricRenderTrack[0], 24, true, cache));
            Assert.Null(cache.Result);
        }

        [Fact]
        public void TheSecondLineIsTheTranslationElseTheNextLine()
        {
            var next = new LyricLine(5, "Next");

            // A translation wins, a blank one falls back to the next line, and a blank or missing
            // next line gives null.
            Assert.Equal("Translated", LyricHudRenderer.ResolveSecondLine(new LyricLine(1, "Now", "Translated"), next));
            Assert.Equal("Next", LyricHudRenderer.ResolveSecondLine(new LyricLine(1, "Now", " "), next));
            Assert.Null(LyricHudRenderer.ResolveSecondLine(new LyricLine(1, "Now"), new LyricLine(5, " ")));
            Assert.Null(LyricHudRenderer.ResolveSecondLine(new LyricLine(1, "Now"), null));
        }

        /// <summary>
        /// At 10.25 s Hello is half done and three of its five letters take the sung colour. At
        /// 11.0 s Hello is finished and world has only just begun. At 99 s all of the text is sung.
        /// </summary>
        [Theory]
        [InlineData(9.5, "<color=#0000FF>Hello</color> <color=#0000FF>world</color>")]
        [InlineData(10.25, "<color=#FF8000>Hel</color><color=#0000FF>lo</color> <color=#0000FF>world</color>")]
        [InlineData(11.0, "<color=#FF8000>Hello</color> <color=#0000FF>world</color>")]
        [InlineData(99, "<color=#FF8000>Hello</color> <color=#FF8000>world</color>")]
        public void GradientColoursEachWordByHowFarPlaybackIsThroughIt(double seconds, string expected)
        {
            // The line starts at 10 s, with offsets and durations in milliseconds, so Hello runs
            // 10.0–10.5 s and world 11.0–11.5 s.
            LyricLine line = Assert.Single(LyricParser.Parse("[00:10.00]<0,500>Hello<1000,500>world"));

            // The first colour, (1, 0.5, 0) written as FF8000, marks sung text, and the second,
            // 0000FF, marks unsung text.
            string text = LyricHudRenderer.BuildGradientText(line, seconds, new Color(1f, 0.5f, 0f), new Color(0f, 0f, 1f), new GradientTextCache());

            Assert.Equal(expected, text);
        }

        [Fact]
        public void GradientJoinsCjkWordsWithoutSpaceAndReusesItsText()
        {
            // Each character lasts 100 ms. At 0.05 s the first is halfway through and shown whole
            // in the sung colour, while the second is still unsung.
            LyricLine line = Assert.Single(LyricParser.Parse("[00:00.00]<0,100>你<100,100>好"));
            var cache = new GradientTextCache();

            string first = LyricHudRenderer.BuildGradientText(line, 0.05, Color.red, Color.white, cache);

            // These words are joined without a space.
            Assert.Equal("<color=#FF0000>你</color><color=#FFFFFF>好</color>", first);
            // At 0.06 s the colouring is the same, so the cached string instance comes back.
            Assert.Same(first, LyricHudRenderer.BuildGradientText(line, 0.06, Color.red, Color.white, cache));
            // A line without word timings gives null.
            Assert.Null(LyricHudRenderer.BuildGradientText(new LyricLine(0, "plain"), 1, Color.red, Color.white, cache));
        }
    }
}
