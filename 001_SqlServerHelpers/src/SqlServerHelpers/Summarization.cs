/*
 * The strategy contract that xThinkHighlightParser drives, the "complete" strategy, which hands
 * every call to HtmlHighlighter and so returns the whole document with every match highlighted,
 * and the bit count the top-fragment score uses.
 */
using 쁳;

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

    internal class xThinkHightlightCompleteSummarizer : xIFragmentSummarizationStrategy
    {
        private readonly HtmlHighlighter _highlighter = new HtmlHighlighter();

        public bool SummarizeOnFirstSufficientFragment
        {
            get { return _highlighter.쁳(); }
        }

        public void InitializeSummarizer(xThinkHighlightParser parser, int length)
        {
            _highlighter.쁳(parser, length);
        }

        public bool AddFragment(string word, int position, int length, bool isAltWord)
        {
            return _highlighter.쁳(word, position, length, isAltWord);
        }

        public bool CheckBreak(WordBreakType breakType)
        {
            return _highlighter.쁳(breakType);
        }

        public void FinalizeOnParserReturn(int lastPosition)
        {
            _highlighter.쁳(lastPosition);
        }

        public string getFragment()
        {
            return _highlighter.쁨();
        }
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
