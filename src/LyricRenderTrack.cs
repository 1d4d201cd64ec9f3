/*
 * Plain data holders for one lyric track: three text strings plus a rich-text form of CurrentText.
 * A per-track GradientTextCache keeps a line, its text, two colours starting clear, an int array
 * of played counts and a reusable builder.
 */
using System.Text;
using UnityEngine;

namespace Melderel.LyricDisplay
{
    public sealed class LyricRenderTrack
    {
        public string HeaderText;
        public string CurrentText;
        public string SecondText;
        public string CurrentTextRich;
        internal readonly GradientTextCache Gradient = new GradientTextCache();
    }

    internal sealed class GradientTextCache
    {
        internal LyricLine Line;
        internal string Text;
        internal Color PlayedColor = Color.clear;
        internal Color UnplayedColor = Color.clear;
        internal int[] PlayedCounts = new int[0];
        internal readonly StringBuilder Builder = new StringBuilder(512);
    }
}
