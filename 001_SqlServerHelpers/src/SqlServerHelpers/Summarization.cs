/*
 * The strategy contract that xThinkHighlightParser drives (baseline, top-fragment, and
 * HtmlHighlighter for the whole document), and the bit count the top-fragment score uses.
 */
namespace SqlServerHelpers
{
    internal interface xIFragmentSummarizationStrategy
    {
        /// <summary>
        /// True when the strategy may stop before the end of the text; the parser then also
        /// collapses whitespace.
        /// </summary>
        bool SummarizeOnFirstSufficientFragment { get; }

        void InitializeSummarizer(xThinkHighlightParser parser, int length);

        /// <summary>
        /// Returns false to ask the parser to stop.
        /// </summary>
        bool AddFragment(string word, int position, int length, bool isAltWord);

        bool CheckBreak(WordBreakType breakType);

        /// <summary>
        /// lastPosition is the absolute, inclusive position of the last character parsed.
        /// </summary>
        void FinalizeOnParserReturn(int lastPosition);

        string getFragment();
    }

    internal static class BitUtil
    {
        public static int CountBits(int value)
        {
            var count = 0;
            for (var bits = (uint)value; bits != 0; bits &= bits - 1)
            {
                count++;
            }
            return count;
        }
    }
}
