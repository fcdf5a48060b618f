/*
 * Runs xThinkHighlightParser.ExtractFragment over text read from a StringReader. TestWordBreaker
 * reports the words, and a HighlightContext built by reflection holds the query terms. Each test
 * names a strategy (baseline, top-fragment or complete), a length and the terms, then compares the
 * HTML result. In that result, hits are wrapped in em tags whose class gives the group, the text
 * is HTML-encoded, and a bold ellipsis marks cut text. StripTags removes that markup so the
 * remaining text can be compared with the input.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using SqlServerHelpers;
using Xunit;

namespace ThinkHighlight.Tests
{
    /// <summary>
    /// xThinkHighlightParser over a HighlightContext that holds query terms as BuildContextData
    /// stores them (group id zero-based, occurrence one-based), fed by TestWordBreaker.
    /// </summary>
    public class ParserTests
    {
        /// <summary>
        /// Each tuple is one term; terms sharing a group form a phrase whose words must follow each
        /// other in occurrence order, as (0,1,red) and (0,2,car) do below.
        /// </summary>
        private static HighlightContext Context(params (int Group, int Occurrence, string Term)[] terms)
        {
            // The constructor needs SQL Server; the fields it would read from the context data are
            // set directly.
            var context = (HighlightContext)FormatterServices.GetUninitializedObject(typeof(HighlightContext));
            var fields = typeof(HighlightContext);
            // Only these two fields are filled: a fixed language id and an empty term set bound to
            // this same context.
            fields.GetField("languageId", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context, 1033);
            fields.GetField("termGroups", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(context, new TermGroupSet(context));
            foreach (var term in terms)
                context.TermGroups().AddTerm(term.Group, term.Occurrence, term.Term.TrimEnd('*'), ExpansionType.None, term.Term);
            return context;
        }

        private static string Extract(string strategy, int length, string text, HighlightContext context, Dictionary<string, string> alternates = null)
        {
            // A new parser is made for each call and disposed once the fragment has been read.
            using (var parser = new xThinkHighlightParser(context, new TestWordBreaker(alternates)))
                return parser.ExtractFragment(strategy, length, new StringReader(text));
        }

        /// <summary>
        /// Removes only em and b tags, opening or closing, with any attributes; encoded entities
        /// stay.
        /// </summary>
        private static string StripTags(string html) => Regex.Replace(html, "</?(em|b)[^>]*>", "");

        /// <summary>
        /// About 12000 characters, so the parser refills its 8192-character buffer: "alpha" near
        /// the start, "alpha" and "omega" together in the second buffer, and a markup character.
        /// </summary>
        private static string LongText()
        {
            var text = new StringBuilder("Intro with alpha & more.  ");
            while (text.Length < 9000) text.Append("Filler words run along here.\n");
            // The double newline gives TestWordBreaker a paragraph break after the second hit.
            text.Append("Here alpha meets omega at last.\n\n");
            while (text.Length < 12000) text.Append("Tail words keep going on.\n");
            return text.ToString();
        }

        [Fact]
        public void BaselineHighlightsHitsInEveryBufferAndKeepsTheText()
        {
            var text = LongText();
            var result = Extract("baseline", 20000, text, Context((0, 1, "alpha"), (1, 1, "omega")));

            // Both alpha hits, one in each buffer, are marked, so the refill keeps its place in
            // the text.
            Assert.Equal(2, Regex.Matches(result, "<em class=\"g0\">alpha</em>").Count);
            Assert.Contains("<em class=\"g0\">alpha</em> meets <em class=\"g1\">omega</em>", result);
            // Whitespace runs collapse to one space, and the text is HTML-encoded.
            Assert.Equal(Regex.Replace(text, "\\s+", " ").Replace("&", "&amp;"), StripTags(result));
        }

        [Fact]
        public void BaselineStopsWithAnEllipsisBeforeTheWordPastTheLength()
        {
            var result = Extract("baseline", 20, "one alpha three four five six", Context((0, 1, "alpha")));

            // "four" ends at 20, within the length; "five" would end past it.
            Assert.Equal("one <em class=\"g0\">alpha</em> three four  <b>...</b>", result);
        }

        [Fact]
        public void TopFragmentFindsTheWindowInALaterBuffer()
        {
            // Group 0 is omega and group 1 is meets, so the classes follow the term groups rather
            // than the order of the words in the text.
            var result = Extract("top-fragment", 60, LongText(), Context((0, 1, "omega"), (1, 1, "meets")));

            Assert.Contains("alpha <em class=\"g1\">meets</em> <em class=\"g0\">omega</em> at last", result);
            Assert.DoesNotContain("Intro", result);
            // The stripped fragment may exceed 60 only by an ellipsis and a space on each side: 60
            // + 4 + 4 = 68 characters at most.
            Assert.True(StripTags(result).Length <= 60 + "... ".Length + " ...".Length, result);
        }

        [Fact]
        public void TopFragmentEncodesTheTextAroundTheHit()
        {
            // The markup in the input comes back as entities, the adjacent phrase words share one
            // em, and the fragment stops at week without the final period.
            var result = Extract("top-fragment", 200, "Tom & Jerry <b>fixed</b> the red car last week.", Context((0, 1, "red"), (0, 2, "car")));

            Assert.Equal("Tom &amp; Jerry &lt;b&gt;fixed&lt;/b&gt; the <em class=\"g0\">red car</em> last week", result);
        }

        [Fact]
        public void TopFragmentWithoutAnyHitIsNull()
        {
            // Unlike baseline, top-fragment has nothing to show without a hit and gives null.
            Assert.Null(Extract("top-fragment", 60, LongText(), Context((0, 1, "missing"))));
        }

        [Fact]
        public void CompleteReturnsTheWholeTextWithEveryHit()
        {
            var text = LongText();
            // Complete ignores the length of 10 and returns the whole text; unlike baseline it
            // keeps whitespace as it is, with only & encoded.
            var result = Extract("complete", 10, text, Context((0, 1, "alpha"), (1, 1, "omega")));

            Assert.Equal(2, Regex.Matches(result, "<em class=\"g0\">alpha</em>").Count);
            Assert.Contains("<em class=\"g1\">omega</em>", result);
            Assert.Equal(text.Replace("&", "&amp;"), StripTags(result));
        }

        [Fact]
        public void ASecondExtractionWithTheSameParserFindsTheSameHits()
        {
            // One parser makes two calls; any state the first extraction leaves must not change
            // the hits of the second.
            using (var parser = new xThinkHighlightParser(Context((0, 1, "alpha"), (1, 1, "omega")), new TestWordBreaker()))
            {
                var first = parser.ExtractFragment("complete", 0, new StringReader(LongText()));
                Assert.Equal(first, parser.ExtractFragment("complete", 0, new StringReader(LongText())));
            }
        }

        [Fact]
        public void PhraseIsHighlightedOnlyWhereBothWordsFollowEachOther()
        {
            // The second red is followed by bus, so the phrase red car has no match there and
            // stays plain.
            var result = Extract("complete", 0, "a red car and a red bus", Context((0, 1, "red"), (0, 2, "car")));

            Assert.Equal("a <em class=\"g0\">red car</em> and a red bus", result);
        }

        [Fact]
        public void WordReportedOnlyAsAnAlternateIsHighlighted()
        {
            // TestWordBreaker reports mouse as an alternate of mice; the term matches the
            // alternate, but the word from the text is what gets wrapped.
            var alternates = new Dictionary<string, string> { { "mice", "mouse" } };
            var result = Extract("baseline", 100, "three mice ran", Context((0, 1, "mouse")), alternates);

            Assert.Equal("three <em class=\"g0\">mice</em> ran", result);
        }

        [Fact]
        public void StarredTermMatchesWordsWithThatPrefix()
        {
            var result = Extract("complete", 0, "High highlights, higher hills", Context((0, 1, "high*")));

            Assert.Equal("<em class=\"g0\">High</em> <em class=\"g0\">highlights</em>, <em class=\"g0\">higher</em> hills", result);
        }

        [Fact]
        public void UnknownStrategyIsRefused()
        {
            // The strategy name is checked, and anything unknown throws a plain Exception with
            // this message.
            var exception = Assert.Throws<Exception>(() => Extract("best", 100, "some text", Context((0, 1, "text"))));
            Assert.Equal("Unknown summarization strategy", exception.Message);
        }

        [Fact]
        public void EmptyInputGivesAnEmptyString()
        {
            // With empty input the strategy is never checked: nonsense gives an empty string
            // instead of the exception above.
            Assert.Equal(string.Empty, Extract("nonsense", 100, string.Empty, Context((0, 1, "text"))));
        }
    }
}
