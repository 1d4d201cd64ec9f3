/*
 * Checks LyricParser.Parse, which turns LRC text into timed LyricLine objects, and LyricTimeline,
 * which walks those lines by playback time. The parser tests cover timestamp forms, repeated tags,
 * offsets, rows sharing a time, word timing tags and rows to drop. The timeline tests feed Advance
 * a series of times and read Current and Next after each call.
 */
using System.Collections.Generic;
using System.Linq;
using Melderel.LyricDisplay;
using Xunit;

namespace LyricDisplay.Tests
{
    public class LyricParserTests
    {
        /// <summary>
        /// Minutes take one to three digits, and the fraction takes one to three digits after a dot
        /// or a colon, so [01:05:456] reads like [01:05.456]. For example, [101:05] gives 101 × 60
        /// + 5 = 6065 s.
        /// </summary>
        [Theory]
        [InlineData("[1:05]", 65.0)]
        [InlineData("[01:05]", 65.0)]
        [InlineData("[101:05]", 6065.0)]
        [InlineData("[01:05.5]", 65.5)]
        [InlineData("[01:05.45]", 65.45)]
        [InlineData("[01:05.456]", 65.456)]
        [InlineData("[01:05:456]", 65.456)]
        public void EachTimestampFormGivesItsTime(string tag, double seconds)
        {
            LyricLine line = Assert.Single(LyricParser.Parse(tag + "text"));
            // Times are compared to six decimal places, since values such as 65.45 are not exact
            // in binary.
            Assert.Equal(seconds, line.TimeSeconds, 6);
            Assert.Equal("text", line.Text);
        }

        [Fact]
        public void SeveralTagsOnOneRowRepeatTheLineAndShareItsWords()
        {
            List<LyricLine> lines = LyricParser.Parse("[00:40.00][00:10.00]<0,100>Chorus");

            // Lines come out sorted by time even though 00:40 appears first on the row.
            Assert.Equal(new[] { 10.0, 40.0 }, lines.Select(l => l.TimeSeconds));
            Assert.All(lines, l => Assert.Equal("Chorus", l.Text));
            // Both copies hold the same Words list object, not two equal lists.
            Assert.Same(lines[0].Words, lines[1].Words);
        }

        [Fact]
        public void OffsetShiftsOnlyTheRowsAfterItAndALaterOffsetReplacesIt()
        {
            // The offset is in milliseconds and added. b at 2.00 becomes 2.5, and c uses only the
            // later -250, giving 3.0 - 0.25 = 2.75. a, before any offset, stays at 1.0.
            List<LyricLine> lines = LyricParser.Parse("[00:01.00]a\n[offset:+500]\n[00:02.00]b\n[OFFSET: -250]\n[00:03.00]c");

            Assert.Equal(new[] { 1.0, 2.5, 2.75 }, lines.Select(l => l.TimeSeconds));
        }

        [Fact]
        public void RowsSharingATimeBecomeOneLineWithTheLastAsTranslation()
        {
            // The three rows at 1.00 collapse into one line: the first gives the text and words,
            // the last gives the translation, and middle is dropped. At 2.00 the second row equals
            // the first after trimming, so no translation is set.
            List<LyricLine> lines = LyricParser.Parse(
                "[00:01.00]<0,100>Hello\n[00:01.00]middle\n[00:01.00]Bonjour\n[00:02.00]Same\n[00:02.000] Same \n[00:03.00]Alone");

            Assert.Equal(3, lines.Count);
            Assert.Equal(("Hello", "Bonjour"), (lines[0].Text, lines[0].Translation));
            Assert.NotNull(lines[0].Words);
            Assert.Null(lines[1].Translation);
            Assert.Null(lines[2].Translation);
        }

        [Fact]
        public void WordTagsGiveTimedWordsAndTheDisplayText()
        {
            // Each tag is a start and a duration in ms, so <200,300> spans 200 to 500. The
            // trailing <500,100> has no text after it and adds no word.
            LyricLine line = Assert.Single(LyricParser.Parse("[00:01.00]<0,200>Hi<200,300>there<500,100>"));

            Assert.Equal(new[] { "Hi", "there" }, line.Words.Select(w => w.Text));
            Assert.Equal((200.0, 500.0), (line.Words[1].StartMs, line.Words[1].EndMs));
            Assert.Equal("Hi there", line.Text);
        }

        [Theory]
        [InlineData("<0,1>Hi<1,1>there", "Hi there")]
        [InlineData("<0,1>你<1,1>好", "你好")]
        [InlineData("<0,1>Hi<1,1>你", "Hi你")]
        [InlineData("<0,1>Hi,<1,1>there", "Hi, there")]
        [InlineData("<0,1>Hi <1,1>there", "Hi there")]
        [InlineData("<0,1>wait<1,1>, go", "wait, go")]
        public void SpacingBetweenTaggedWordsFollowsTheScript(string row, string text)
        {
            Assert.Equal(text, Assert.Single(LyricParser.Parse("[00:01.00]" + row)).Text);
        }

        [Fact]
        public void CrLfAndHeaderRowsAreHandled()
        {
            // Header rows, a row without a tag, and a row whose tag is not at its start are all
            // dropped. \r is removed, and a tag with no text still yields a line with empty text.
            List<LyricLine> lines = LyricParser.Parse(
                "[ti:Title]\r\n[ar:Artist]\r\nnot a lyric\r\nx[00:05.00]late tag\r\n[00:01.00]one\r\n[00:02.00]\r\n");

            Assert.Equal(new[] { "one", string.Empty }, lines.Select(l => l.Text));
            // Words stays null on rows with no word tags.
            Assert.Null(lines[0].Words);
        }
    }

    public class LyricTimelineTests
    {
        private static LyricTimeline Timeline()
        {
            // Four lines one second apart: a to d at 1 to 4 s.
            return new LyricTimeline(LyricParser.Parse("[00:01.00]a\n[00:02.00]b\n[00:03.00]c\n[00:04.00]d"));
        }

        [Fact]
        public void AdvanceMovesToTheLineAtTheTimeAndSaysWhenItChanged()
        {
            LyricTimeline timeline = Timeline();

            // Advance returns true only when Current changes: 1.5 enters a, 1.9 stays in a, and
            // 3.2 jumps past b to c.
            Assert.True(timeline.Advance(1.5));
            Assert.False(timeline.Advance(1.9));
            Assert.True(timeline.Advance(3.2));
            Assert.Equal(("c", "d"), (timeline.Current.Text, timeline.Next.Text));
            // Past the last line, Current stays d and Next is null.
            Assert.True(timeline.Advance(9.0));
            Assert.Equal("d", timeline.Current.Text);
            Assert.Null(timeline.Next);
        }

        [Fact]
        public void SeekingBackFindsTheEarlierLine()
        {
            LyricTimeline timeline = Timeline();
            timeline.Advance(3.5);

            // Moving back finds earlier lines instead of only stepping forward. At 0.5 s, before
            // a, Current becomes null, and that change also returns true.
            Assert.True(timeline.Advance(1.2));
            Assert.Equal("a", timeline.Current.Text);
            Assert.True(timeline.Advance(0.5));
            Assert.Null(timeline.Current);
        }

        [Fact]
        public void BeforeTheFirstLineThereIsNoCurrentLine()
        {
            LyricTimeline timeline = Timeline();

            // Before 1 s nothing changes, so Advance returns false with Current still null, while
            // Next already shows a.
            Assert.False(timeline.Advance(0.5));
            Assert.Null(timeline.Current);
            Assert.Equal("a", timeline.Next.Text);
        }

        [Fact]
        public void LinesSharingATimeResolveToTheLastOfThem()
        {
            // b1 and b2 share 2 s. Whether the timeline jumps straight to 2.5 or passes 1.5 first,
            // b2 ends up current.
            var lines = new List<LyricLine> { new LyricLine(1, "a"), new LyricLine(2, "b1"), new LyricLine(2, "b2"), new LyricLine(3, "c") };

            var jumped = new LyricTimeline(lines);
            jumped.Advance(2.5);
            var stepped = new LyricTimeline(lines);
            stepped.Advance(1.5);
            stepped.Advance(2.5);

            Assert.Equal("b2", jumped.Current.Text);
            Assert.Equal("b2", stepped.Current.Text);
        }
    }
}
