namespace Melderel.LyricDisplay
{
    /// <summary>
    /// Horizontal alignment of each line inside the panel.
    /// </summary>
    public enum LyricAlign
    {
        /// <summary>
        /// ApplyTextStyle renders any other value centred.
        /// </summary>
        Left,
        Center,
        Right
    }
}
