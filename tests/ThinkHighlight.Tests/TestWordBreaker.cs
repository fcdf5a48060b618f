/*
 * A small managed word breaker for the tests, standing in for the Windows word breakers: words
 * are runs of letters and digits, a period ends a sentence and a blank line a paragraph. A word
 * listed in alternates is reported with PutAltWord(alternate) before its PutWord, as the
 * IWordSink protocol orders them. It reads TEXT_SOURCE as a native breaker does: it consumes up
 * to the last complete word, asks the fill callback for more, and finishes on its refusal.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using SqlServerHelpers;

namespace ThinkHighlight.Tests
{
    internal sealed class TestWordBreaker : IWordBreaker
    {
        private readonly Dictionary<string, string> _alternates;

        public TestWordBreaker(Dictionary<string, string> alternates = null)
        {
            _alternates = alternates ?? new Dictionary<string, string>();
        }

        public PutWordResult Init(bool query, uint maxTokenSize, out bool license)
        {
            license = false;
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        public PutWordResult BreakText(ref CWordBuffer textSource, IWordSink wordSink, IPhraseSink phraseSink)
        {
            while (true)
            {
                textSource.m_ulWordsReturned = (uint)Scan(textSource, wordSink, false);
                if (textSource.m_pfnFillBuffer(ref textSource) != PutWordResult.PUTWORD_ACTION_CONTINUE)
                {
                    textSource.m_ulWordsReturned = (uint)Scan(textSource, wordSink, true);
                    return PutWordResult.PUTWORD_ACTION_CONTINUE;
                }
            }
        }

        /// <summary>
        /// Reports the words from the current position and returns how far it consumed; a word
        /// that reaches the end of the buffer waits for the next fill unless this is the last.
        /// </summary>
        private int Scan(CWordBuffer source, IWordSink sink, bool last)
        {
            var text = new char[source.m_ulLength];
            Marshal.Copy(source.m_pBuffer, text, 0, text.Length);
            var index = (int)source.m_ulWordsReturned;
            while (index < text.Length)
            {
                if (char.IsLetterOrDigit(text[index]))
                {
                    var end = index;
                    while (end < text.Length && char.IsLetterOrDigit(text[end])) end++;
                    if (end == text.Length && !last) break;
                    var word = new string(text, index, end - index);
                    if (_alternates.TryGetValue(word, out var alternate))
                        sink.PutAltWord((uint)alternate.Length, alternate.ToCharArray(), (uint)word.Length, (uint)index);
                    sink.PutWord((uint)word.Length, word.ToCharArray(), (uint)word.Length, (uint)index);
                    index = end;
                }
                else
                {
                    if (text[index] == '.')
                        sink.PutBreak(WordBreakType.BREAK_TYPE_SENTENCE);
                    else if (text[index] == '\n' && index > 0 && text[index - 1] == '\n')
                        sink.PutBreak(WordBreakType.BREAK_TYPE_PARAGRAPH);
                    index++;
                }
            }
            return index;
        }

        public PutWordResult ComposePhrase(string noun, uint nounLength, string modifier, uint modifierLength, uint attribute, out IntPtr phrase, ref uint phraseLength)
        {
            throw new NotSupportedException();
        }

        public PutWordResult GetLicenseToUse(out string license)
        {
            throw new NotSupportedException();
        }
    }
}
