/*
 * Turns a text reader's content into an HTML snippet. The parser feeds text from the reader into a
 * COM word breaker through two pinned, alternating 8192-character buffers. It receives each word
 * and break back through its IWordSink callbacks and hands them, with absolute character
 * positions, to the chosen summarizer. The summarizer asks the word sink whether a word completes
 * a query-term match, and pulls the original text back out of the buffers by position. The
 * baseline strategy emits text from the start, wrapping matches in em tags, until the length
 * limit; the top-fragment strategy slides a window of at most that many characters, scores every
 * window holding matches and keeps the best.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices.ComTypes;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace SqlServerHelpers
{
    /// <summary>
    /// Word sink that drives one extraction per ExtractFragment call; both buffers stay pinned
    /// until Dispose so the word breaker can read them by address.
    /// </summary>
    internal class xThinkHighlightParser : IDisposable, IWordSink
    {
        /// <summary>
        /// Characters per buffer, and also the length at which emptyBuffer treats the active buffer
        /// as full.
        /// </summary>
        private const int BufferSize = 8192;

        public xThinkHighlightParser(HighlightContext doc, IWordBreaker wordBreaker)
        {
            _wordSink = doc.TermGroups();
            _wordBreaker = wordBreaker;
            _strBuffer1 = new char[BufferSize];
            _strBuffer2 = new char[BufferSize];
            // Pinning keeps the arrays from moving, because the word breaker holds a raw pointer
            // into _strBuffer1 between refills.
            _gchBuffers = new GCHandle[]{
                GCHandle.Alloc(_strBuffer1, GCHandleType.Pinned),
                GCHandle.Alloc(_strBuffer2, GCHandleType.Pinned) };
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Each handle is freed separately and errors are swallowed, so a handle that is
                // already freed does not stop the other one from being freed.
                foreach (var gch in _gchBuffers)
                {
                    try
                    {
                        gch.Free();
                    }
                    catch
                    {
                    }
                }
            }
        }

        public TermGroupSet WordSink
        {
            get { return _wordSink; }
        }

        public int BufferStartPosition
        {
            get { return _bufferStartPosition; }
            private set { _bufferStartPosition = value; }
        }

        /// <summary>
        /// Returns an empty string for empty input before choosing a strategy. Throws for an
        /// unknown strategy name or a nonzero BreakText result. Otherwise returns whatever the
        /// strategy builds, which is null for top-fragment when no window held a match.
        /// </summary>
        public string ExtractFragment(string strategyName, int maxFragmentLength, TextReader inputTextReader)
        {
            _isSpacePreviouslyEliminated = false;
            _inputTextReader = inputTextReader;
            if (inputTextReader.Peek() == -1)
            {
                return string.Empty;
            }
            WordSink.Reset();

            BufferStartPosition = 0;
            _consumedLength = 0;
            m_bufferIndex = 0;
            _isEof = false;

            switch (strategyName)
            {
                case "baseline": _summarizer = new xThinkHighlightBaselineSummarizer(); break;
                case "top-fragment": _summarizer = new xThinkHighlightTopFragmentSummarizer(); break;
                case "complete": _summarizer = new HtmlHighlighter(); break;
                default: throw new Exception("Unknown summarization strategy");
            }

            // The strategy gets the parser itself so it can reach WordSink and pull text back by
            // absolute position.
            _summarizer.InitializeSummarizer(this, maxFragmentLength);

            // A strategy that stops on the first sufficient fragment also gets whitespace
            // collapsing in emptyBuffer, so every position it sees counts collapsed text.
            _stopWhenSufficientWords = _summarizer.SummarizeOnFirstSufficientFragment;

            // The buffer starts empty and points at _strBuffer1; the word breaker calls
            // m_pfnFillBuffer, which is emptyBuffer, whenever it needs more text.
            var buffer = new CWordBuffer
            {
                m_pfnFillBuffer = new FillTextBufferDelegate(emptyBuffer),
                m_pBuffer = Marshal.UnsafeAddrOfPinnedArrayElement(_strBuffer1, 0),
                m_ulWordsReturned = 0,
                m_ulLength = 0
            };
            // Fills the buffer once before BreakText, so the word breaker starts with text already
            // in place.
            emptyBuffer(ref buffer);

            if (_wordBreaker.BreakText(ref buffer, this, null) != 0)
            {
                throw new Exception("Failed to break text");
            }
            // Passes the absolute position of the last character still in the buffer; for example,
            // start 8092 and length 500 give 8591.
            _summarizer.FinalizeOnParserReturn(BufferStartPosition + (int)buffer.m_ulLength - 1);

            return _summarizer.getFragment();
        }

        /// <summary>
        /// Fill callback. m_ulWordsReturned marks how far the word breaker has consumed the buffer;
        /// text after it, up to m_ulLength, is kept and new text goes after it. Returning abort
        /// tells the breaker that no more text follows.
        /// </summary>
        private PutWordResult emptyBuffer(ref CWordBuffer buffer)
        {
            // After the summarizer has asked to stop, cutting the length back to the consumed
            // point leaves the breaker nothing further to read.
            if (_isEof)
            {
                buffer.m_ulLength = buffer.m_ulWordsReturned;
                return PutWordResult.PUTWORD_ABORT_PARSING;
            }
           
            // Characters not yet consumed, which must survive the refill.
            m_bufferIndex = (int)(buffer.m_ulLength - buffer.m_ulWordsReturned);
            int readCharCount;

            // For a full buffer, the unconsumed tail is carried to the front of the other array
            // and fresh text is read after it. The arrays are then swapped, so _strBuffer1 is
            // again the active one and _strBuffer2 keeps the previous text for
            // GetStringFromParsedBuffer.
            if (buffer.m_ulLength == BufferSize)
            {
                Array.Copy(_strBuffer1, buffer.m_ulWordsReturned, _strBuffer2, 0, m_bufferIndex);
                readCharCount = _inputTextReader.ReadBlock(_strBuffer2, m_bufferIndex, BufferSize - m_bufferIndex);
                var swapBuffer = _strBuffer2; _strBuffer2 = _strBuffer1; _strBuffer1 = swapBuffer;
                buffer.m_ulWordsReturned = 0;
                buffer.m_ulLength = (uint)(readCharCount + m_bufferIndex);
                buffer.m_pBuffer = Marshal.UnsafeAddrOfPinnedArrayElement(_strBuffer1, 0);

                // _consumedLength does not yet include this read, so this is the absolute position
                // of the new buffer's first character; for example, 8192 consumed with 100 carried
                // gives 8092.
                BufferStartPosition = _consumedLength - m_bufferIndex;
            }
            else
            {
                // If the buffer is not full, new text is appended after what it already holds.
                readCharCount = _inputTextReader.ReadBlock(_strBuffer1, (int)buffer.m_ulLength, BufferSize - (int)buffer.m_ulLength);
                buffer.m_ulLength += (uint)readCharCount;
            }

            // Collapses each run of whitespace, as judged by TextHelper.IsWhiteSpace, into a
            // single ' ' in place, starting at the consumed point. _isSpacePreviouslyEliminated
            // carries the state across refills, so a run split between two reads still leaves only
            // one space.
            if (_stopWhenSufficientWords && readCharCount > 0)
            {
                bool eliminatedOneSpace = _isSpacePreviouslyEliminated;
                uint indexEliminatedString = buffer.m_ulWordsReturned;

                for (uint indexInputBuffer = indexEliminatedString; indexInputBuffer < buffer.m_ulLength; indexInputBuffer++)
                {
                    if (TextHelper.IsWhiteSpace(_strBuffer1[indexInputBuffer]))
                    {
                        if (!eliminatedOneSpace)
                        {
                            _strBuffer1[indexEliminatedString++] = ' ';
                            eliminatedOneSpace = true;
                        }
                    }
                    else
                    {
                        _strBuffer1[indexEliminatedString++] = _strBuffer1[indexInputBuffer];
                        eliminatedOneSpace = false;
                    }
                }

                // Removed characters are subtracted so that _consumedLength counts only what stays
                // in the buffer.
                readCharCount -= (int)(buffer.m_ulLength - indexEliminatedString);
                buffer.m_ulLength = indexEliminatedString;
                _isSpacePreviouslyEliminated = eliminatedOneSpace;
            }

            // A count of zero or less ends parsing; by this point readCharCount already excludes
            // collapsed whitespace.
            if (readCharCount <= 0)
            {
                return PutWordResult.PUTWORD_ABORT_PARSING;
            }

            _consumedLength += readCharCount;

            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        public string GetStringFromParsedBuffer(int position, int length)
        {
            return GetStringFromParsedBuffer(position, length, false);
        }

        /// <summary>
        /// Positions are absolute. The text may start in the previous buffer (_strBuffer2) and
        /// continue into the current one; nothing older than the previous buffer can be retrieved.
        /// With htmlEncode the result also passes through TextHelper.HtmlEncode.
        /// </summary>
        public string GetStringFromParsedBuffer(int position, int length, bool htmlEncode)
        {
            var sb = new StringBuilder(length);
            
            if (position < BufferStartPosition)
            {
                var lengthFromFirstBuffer = Math.Min(length, BufferStartPosition - position);
                // The previous buffer began at BufferStartPosition - BufferSize + m_bufferIndex;
                // for example, start 8092 with 100 carried gives 0, so position 8000 reads from
                // index 8000.
                sb.Append(_strBuffer2, position - (BufferStartPosition - BufferSize + m_bufferIndex), lengthFromFirstBuffer);
                if (lengthFromFirstBuffer < length)
                {
                    // The rest comes from the front of the current buffer: the requested end minus
                    // BufferStartPosition characters.
                    sb.Append(_strBuffer1, 0, position - BufferStartPosition + length);
                }                
            }
            else
            {
                // When the whole range lies in the current buffer, the offset is simply position
                // minus BufferStartPosition.
                sb.Append(_strBuffer1, position - BufferStartPosition, length);
            }

            if (htmlEncode)
            {
                return TextHelper.HtmlEncode(sb.ToString());
            }
            else
            {
                return sb.ToString();
            }
        }

        /// <summary>
        /// cwcSrcPos is relative to the current buffer, so BufferStartPosition is added to make it
        /// absolute. After a stop, later words are ignored but the breaker is still told to
        /// continue; the stop takes effect at the next refill.
        /// </summary>
        public PutWordResult PutWord(uint cwc, char[] pwcInBuf, uint cwcSrcLen, uint cwcSrcPos)
        {
            if (_isEof) return PutWordResult.PUTWORD_ACTION_CONTINUE;

            if (!_summarizer.AddFragment(new string(pwcInBuf, 0, (int)cwc), BufferStartPosition + (int)cwcSrcPos, (int)cwcSrcLen, false))
            {
                _isEof = true;
            }
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        public PutWordResult PutAltWord(uint cwc, char[] pwcInBuf, uint cwcSrcLen, uint cwcSrcPos)
        {
            if (_isEof) return PutWordResult.PUTWORD_ACTION_CONTINUE;

            var word = new string(pwcInBuf, 0, (int)cwc);
            // Alternate forms containing a space, period, slash or hyphen are skipped and never
            // reach the summarizer.
            if (word.IndexOfAny(new char[] { ' ', '.', '/', '-' }) != -1) return PutWordResult.PUTWORD_ACTION_CONTINUE;

            if (!_summarizer.AddFragment(word, BufferStartPosition + (int)cwcSrcPos, (int)cwcSrcLen, true))
            {
                _isEof = true;
            }
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        public PutWordResult StartAltPhrase()
        {
            // nop
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        public PutWordResult EndAltPhrase()
        {
            // nop
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        /// <summary>
        /// Breaks are handed to the strategy, which may ask to stop by returning false.
        /// </summary>
        public PutWordResult PutBreak(WordBreakType breakType)
        {
            if (_isEof) return PutWordResult.PUTWORD_ACTION_CONTINUE;

            if (!_summarizer.CheckBreak(breakType))
            {
                _isEof = true;
            }
            return PutWordResult.PUTWORD_ACTION_CONTINUE;
        }

        private bool _isSpacePreviouslyEliminated;
        private TextReader _inputTextReader;
        /// <summary>
        /// _strBuffer1 is always the array the word breaker reads; after a swap, _strBuffer2 holds
        /// the previous buffer's text.
        /// </summary>
        private char[] _strBuffer1;
        private char[] _strBuffer2;
        private readonly GCHandle[] _gchBuffers;
        private readonly IWordBreaker _wordBreaker;
        private readonly TermGroupSet _wordSink;
        
        private xIFragmentSummarizationStrategy _summarizer;
        /// <summary>
        /// Copy of the strategy's SummarizeOnFirstSufficientFragment, read on every refill.
        /// </summary>
        private bool _stopWhenSufficientWords;
        /// <summary>
        /// Set when the summarizer asks to stop; checked by every callback and by the next refill.
        /// </summary>
        private bool _isEof;
        /// <summary>
        /// Total characters placed in the buffers so far, after collapsing.
        /// </summary>
        private int _consumedLength;
        private int _bufferStartPosition;
        /// <summary>
        /// Unconsumed characters counted at the latest refill; GetStringFromParsedBuffer uses it to
        /// find text in _strBuffer2.
        /// </summary>
        private int m_bufferIndex = 0;
    }

    /// <summary>
    /// Emits document text from the start with matches highlighted, and stops with an ellipsis at
    /// the first word that would end past the length limit.
    /// </summary>
    internal class xThinkHighlightBaselineSummarizer : xIFragmentSummarizationStrategy
    {
        public xThinkHighlightBaselineSummarizer()
        {
            _builder = new StringBuilder();
        }

        public bool SummarizeOnFirstSufficientFragment
        {
            get { return true; }
        }

        public void InitializeSummarizer(xThinkHighlightParser parser, int length)
        {
            _parser = parser;
            _length = length;
        }

        /// <summary>
        /// A word counts as new only if its start differs from the last one and it does not begin
        /// before the previous word ends. Alternate forms at the same position skip that step and
        /// only reach the segment check. Returning false asks the parser to stop.
        /// </summary>
        public bool AddFragment(string word, int position, int length, bool isAltWord)
        {
            if (_lastPositionAdded != position)
                if (_lastPositionAdded <= position + length && position >= _lastPosition)
                {
                    _lastPosition = position + length;
                    _lastPositionAdded = position;
                    // _length is compared with an absolute end position. With a limit of 200, a
                    // word at 195 of length 8 ends at 203, so output stops just before that word.
                    if (position + length > _length)
                    {
                        _builder.Append(_parser.GetStringFromParsedBuffer(_lastPositionPrinted, position - _lastPositionPrinted, true)).Append(" <b>...</b>");
                        _isEllipsisAppended = true;
                        return false;
                    }
                    else
                    {
                        // While the sink is inside a match, plain text is held back so the whole
                        // match can be wrapped at once.
                        if (!_parser.WordSink.IsMatching())
                        {
                            _builder.Append(_parser.GetStringFromParsedBuffer(_lastPositionPrinted, position - _lastPositionPrinted, true));
                            _lastPositionPrinted = position;
                        }
                    }
                }

            // A non-null segment means a match ended here. Text between the last print and the
            // match start is flushed first, and the class suffix is the term's highlight level, as
            // in g2.
            var segment = _parser.WordSink.Match(word, position, length, isAltWord);
            if (segment != null)
            {
                _builder.Append(_parser.GetStringFromParsedBuffer(_lastPositionPrinted, segment.Start() - _lastPositionPrinted, true)).Append("<em class=\"g" + segment.Group().Id().ToString() + "\">").Append(_parser.GetStringFromParsedBuffer(segment.Start(), segment.Length(), true)).Append("</em>");
                _lastPositionPrinted = segment.Start() + segment.Length();
            }

            return true;
        }

        public bool CheckBreak(WordBreakType breakType)
        {
            // nop
            return true;
        }

        public void FinalizeOnParserReturn(int lastPosition)
        {
            if (_isEllipsisAppended) return;
            // lastPosition is inclusive, hence the +1: last printed 80 and last position 99 give
            // 20 characters.
            var remainedLength = lastPosition - _lastPositionPrinted + 1;
            _builder.Append(_parser.GetStringFromParsedBuffer(_lastPositionPrinted, remainedLength, true));
            // An ellipsis is added when the printed text ends before the end of the last word
            // seen.
            if (_lastPositionPrinted + remainedLength < _lastPosition)
                _builder.Append(" <b>...</b>");
        }

        public string getFragment()
        {
            return _builder.ToString();
        }

        private readonly StringBuilder _builder;
        private xThinkHighlightParser _parser;
        private int _length;
        /// <summary>
        /// Starts at -1 so the first word, even at position 0, counts as new.
        /// </summary>
        private int _lastPositionAdded = -1;
        private int _lastPosition = 0;
        private bool _isEllipsisAppended = false;
        /// <summary>
        /// Absolute position up to which text has been appended to _builder.
        /// </summary>
        private int _lastPositionPrinted = 0;
    }

    /// <summary>
    /// Keeps a sliding window over the most recent words, scores every window that holds a match,
    /// and returns the best one, with ellipses where it cuts into a sentence or ends before the
    /// text does.
    /// </summary>
    internal class xThinkHighlightTopFragmentSummarizer : xIFragmentSummarizationStrategy
    {
        public bool SummarizeOnFirstSufficientFragment
        {
            get { return true; }
        }

        public void InitializeSummarizer(xThinkHighlightParser parser, int length)
        {
            _parser = parser;
            _wordSink = parser.WordSink;
            _length = length;
            _fragmentLength = _length;
            _fifo = new FragmentFifo(_length);
        }

        /// <summary>
        /// Before a new word joins, the current window is scored and its text saved. While the word
        /// would make the window span more than _length, the head is dropped and the smaller window
        /// is scored again, so each size gets a chance.
        /// </summary>
        public bool AddFragment(string word, int position, int length, bool isAltWord)
        {
            if (_lastPositionAdded != position && position >= _lastEndAdded)
            {		// should be just adding a new word; otherwise ignore
                do
                {
                    if (_fifo.Enqueued)
                    {
                        ComputeWindowScore();	// see if current fragment has the best total score so far
                        PrintRemainder();
                    }
                }
                while (_fifo.TailAfter(position, length));
                // With no match left in the window, the next PrintRemainder starts afresh with
                // leading context.
                if (!_fifo.Enqueued)
                    _printedRemainderStart = -1;

                _lastEndAdded = position + length;	// point to end of last word added to window
                // The first word after a break records where its sentence or paragraph starts;
                // both flags start true, so the first word counts as a sentence start.
                if (_sentenceAdded)
                {
                    _sentenceCount++;
                    _lastSentenceStarted = position;
                    _sentenceAdded = false;
                }
                if (_gapAdded)
                {
                    _gapCount++;
                    _lastGapStarted = position;
                    _gapAdded = false;
                }

                // _wordCount starts at -1, so the first word has index 0.
                _wordCount++;
                _lastPositionAdded = position;						// point to start of last word added to window
                _fifo.CreateWindowNode(position, length, _wordCount, _lastSentenceStarted);
            }

            // A match is attached to the node of the term's first word, which AddToTail finds by
            // walking back Term.OccurrenceCount() - 1 nodes.
            var result = _wordSink.Match(word, position, length, isAltWord);
            if (result != null)
            {
                var segment = new SegmentNode(result, _wordCount, _lastSentenceStarted);
                _fifo.AddToTail(segment);
            }
            return true;
        }

        /// <summary>
        /// Sentence and paragraph breaks add a zero-length node at the end of the last word; these
        /// markers sit in the window and are counted when scoring. Other break types are ignored,
        /// and this always returns true.
        /// </summary>
        public bool CheckBreak(WordBreakType breakType)
        {
            switch (breakType)
            {
                case WordBreakType.BREAK_TYPE_SENTENCE:
                    _fifo.CreateWindowNode(_lastEndAdded, 0, _wordCount, 0);
                    _sentenceAdded = true;
                    break;
                case WordBreakType.BREAK_TYPE_PARAGRAPH:
                    _fifo.CreateWindowNode(_lastEndAdded, 0, _wordCount, 0);
                    _sentenceAdded = true;
                    _gapAdded = true;
                    break;
                default:
                    break;
            }
            return true;
        }

        /// <summary>
        /// Scores the last window, since no later word will trigger that.
        /// </summary>
        public void FinalizeOnParserReturn(int lastPosition)
        {
            if (_fifo.Enqueued)
            {	// when remaining text is valid fragment but processed at last
                ComputeWindowScore();
                PrintRemainder();
            }
        }

        /// <summary>
        /// Text comes from _fragmentString, the copies PrintRemainder made, because the parser
        /// buffers may since have been overwritten, and is HTML-encoded as baseline's is; the
        /// positions in _fragmentString stay those of the raw text. Returns null when no window
        /// held a match.
        /// </summary>
        public string getFragment()
        {
            if (_bestFragment == null) return null;

            string Text(int start, int length) => TextHelper.HtmlEncode(_fragmentString.GetStringFromBuffer(start, length) ?? "");

            var builder = new StringBuilder();
            var position = _bestFragment.ActiveBeginningPosition;
            var endPosition = position + _bestFragment.ActiveLength;
            // A fragment that does not begin at its sentence start gets a leading ellipsis.
            if (_bestFragment.SentenceOffset > 0)
                builder.Append("... ");
            foreach (var segment in _bestFragment.Segments)
            {
                builder.Append(Text(position, segment.ActiveBeginningPosition - position));
                builder.Append("<em class=\"g").Append(segment.Term.Id()).Append("\">");
                builder.Append(Text(segment.ActiveBeginningPosition, segment.ActiveLength)).Append("</em>");
                position = segment.ActiveBeginningPosition + segment.ActiveLength;
            }
            builder.Append(Text(position, endPosition - position));
            // A trailing ellipsis marks text that continued past the fragment's end.
            if (endPosition < _lastEndAdded)
                builder.Append(" ...");
            return builder.ToString();
        }

        /// <summary>
        /// Leading break markers are skipped so that a candidate starts at a word; later markers
        /// are passed as the gap count. Only a strictly higher score replaces the best, so ties
        /// keep the earlier fragment.
        /// </summary>
        private void ComputeWindowScore()
        {
            var segmentNode = _fifo.Nodes.First;
            while (segmentNode != null && (segmentNode.Value.ActiveLength == 0)) segmentNode = segmentNode.Next;
            if (segmentNode == null)
                return;

            var tailSegment = _fifo.Nodes.Last.Value;
            var candidateEndPosition = tailSegment.ActiveBeginningPosition + tailSegment.ActiveLength;

            var segmentList = new List<SegmentNode>();
            var precedingGapCount = 0;
            for (var evaluatedNode = segmentNode; evaluatedNode != null; evaluatedNode = evaluatedNode.Next)
            {
                if (evaluatedNode.Value.ActiveLength == 0)
                {
                    precedingGapCount++;
                }
                else
                {
                    var segment = evaluatedNode.Value.SegmentNode;
                    if (segment != null)
                        segmentList.Add(segment);
                }
            }

            if (segmentList.Count > 0)
            {
                // _sentenceAdded is true when a break followed the last word, which earns the
                // sentence-end bonus.
                var tempNode = new FragmentNode(segmentNode.Value, candidateEndPosition, segmentList, _fragmentLength, _sentenceAdded, precedingGapCount);
                if (_bestFragment == null || _bestFragment.Score < tempNode.Score)
                {
                    _bestFragment = tempNode;
                }
            }
        }

        /// <summary>
        /// Copies text from the parser buffers into _fragmentString up to the end of the newest
        /// node, before the parser moves on. After a reset it starts _length + 1 characters before
        /// that node, far enough to cover any window ending there: a node at 500 of length 6 with
        /// _length 200 copies 299 through 505. Later calls continue where the last copy ended.
        /// </summary>
        private void PrintRemainder()
        {
            var segment = _fifo.Nodes.Last.Value;
            var activeBeginningPosition = segment.ActiveBeginningPosition;
            var activeLength = segment.ActiveLength;

            if (_printedRemainderStart == -1)
            {
                var positionToSkipTo = Math.Max(activeBeginningPosition - _length - 1, 0);
                _fragmentString.AppendFragmentString(positionToSkipTo, _parser.GetStringFromParsedBuffer(positionToSkipTo, activeBeginningPosition - positionToSkipTo + activeLength));
            }
            else
            {
                _fragmentString.AppendFragmentString(_printedRemainderStart, _parser.GetStringFromParsedBuffer(_printedRemainderStart, activeBeginningPosition - _printedRemainderStart + activeLength));
            }
            _printedRemainderStart = activeBeginningPosition + activeLength;
        }

        private xThinkHighlightParser _parser;
        private TermGroupSet _wordSink;
        private int _length;
        private int _fragmentLength;
        /// <summary>
        /// End of the last word added, exclusive.
        /// </summary>
        private int _lastEndAdded;
        private int _sentenceCount;
        private int _gapCount;
        private int _lastSentenceStarted;
        private int _lastGapStarted;
        private FragmentFifo _fifo;
        private FragmentNode _bestFragment;

        private int _lastPositionAdded = -1;
        private int _wordCount = -1;
        private bool _sentenceAdded = true;
        private bool _gapAdded = true;
        private FragmentString _fragmentString = new FragmentString();
        /// <summary>
        /// -1 means nothing has been copied since the window last held no match.
        /// </summary>
        private int _printedRemainderStart = -1;

        /// <summary>
        /// A matched term. WordIndex is the index of its first word, and Score is -WordIndex -
        /// sentenceStart, so matches earlier in the text score higher.
        /// </summary>
        private class SegmentNode
        {
            private readonly int _activeBeginningPosition;
            private readonly int _activeLength;
            private readonly TermGroup _term;
            private readonly bool _isAltWord;
            private readonly int _wordIndex;
            private readonly int _score;

            public SegmentNode(GroupMatch segment, int wordCount, int sentenceStart)
            {
                _activeBeginningPosition = segment.Start();
                _activeLength = segment.Length();
                _term = segment.Group();
                _isAltWord = !segment.Unmarked();
                // A two-word term completed at word 7 starts at word 6.
                _wordIndex = wordCount - segment.Group().OccurrenceCount() + 1;
                _score = -WordIndex - sentenceStart;
            }

            public int ActiveBeginningPosition
            {
                get { return _activeBeginningPosition; }
            }

            public int ActiveLength
            {
                get { return _activeLength; }
            }

            public TermGroup Term
            {
                get { return _term; }
            }

            public bool IsAltWord
            {
                get { return _isAltWord; }
            }

            public int WordIndex
            {
                get { return _wordIndex; }
            }

            public int Score
            {
                get { return _score; }
            }
        }

        /// <summary>
        /// Window of word and break nodes whose span, from the first node's start to the last
        /// node's end, is kept at or below _maxLength. _segmentCount counts nodes carrying a match,
        /// so Enqueued tells whether the window is worth scoring.
        /// </summary>
        private class FragmentFifo
        {
            private readonly int _maxLength;
            private int _segmentCount;
            private readonly LinkedList<WindowNode> _nodes;

            public FragmentFifo(int maxLength)
            {
                _maxLength = maxLength;
                _nodes = new LinkedList<WindowNode>();
            }

            public int Span
            {
                get
                {
                    // Requires at least one node; callers only read it right after adding one.
                    var last = Nodes.Last.Value;
                    return last.ActiveBeginningPosition + last.ActiveLength - Nodes.First.Value.ActiveBeginningPosition;
                }
            }

            /// <summary>
            /// Drops one head node when a word at position and length would span more than
            /// _maxLength, and returns true so the caller rescores and tries again. For example,
            /// with limit 200, a head at 100 and a word ending at 305, the span is 205, so the head
            /// is dropped.
            /// </summary>
            public bool TailAfter(int position, int length)
            {
                if (Nodes.Count > 0 && position + length - Nodes.First.Value.ActiveBeginningPosition > _maxLength)
                {
                    if (Nodes.First.Value.SegmentNode != null)
                        _segmentCount--;
                    Nodes.RemoveFirst();
                    return true;
                }
                return false;
            }

            public void CreateWindowNode(int position, int length, int wordCount, int sentenceStart)
            {
                Nodes.AddLast(new WindowNode(position, length, wordCount, sentenceStart));
                while (Span > _maxLength)
                {
                    if (Nodes.First.Value.SegmentNode != null)
                        _segmentCount--;
                    Nodes.RemoveFirst();
                }
            }

            /// <summary>
            /// Walks back Term.OccurrenceCount() - 1 nodes from the tail so that a multi-word match lands
            /// on its first word's node.
            /// </summary>
            public void AddToTail(SegmentNode segment)
            {
                var node = Nodes.Last;
                for (var wordCount = segment.Term.OccurrenceCount(); wordCount > 1; wordCount--)
                    node = node.Previous;
                node.Value.SegmentNode = segment;
                _segmentCount++;
            }

            public LinkedList<WindowNode> Nodes
            {
                get { return _nodes; }
            }

            public bool Enqueued
            {
                get { return _segmentCount > 0; }
            }
        }

        /// <summary>
        /// SentenceOffset is the distance from the sentence start, and 0 means the node opens a
        /// sentence; break markers are built with sentence start 0, so their offset equals their
        /// position.
        /// </summary>
        private class WindowNode
        {
            private readonly int _activeBeginningPosition;
            private readonly int _activeLength;
            private readonly int _wordCount;
            private readonly int _sentenceOffset;
            private SegmentNode _segmentNode;

            public WindowNode(int position, int length, int wordCount, int sentenceStart)
            {
                _activeBeginningPosition = position;
                _activeLength = length;
                _wordCount = wordCount;
                _sentenceOffset = position - sentenceStart;
            }

            public int ActiveBeginningPosition
            {
                get { return _activeBeginningPosition; }
            }

            public int ActiveLength
            {
                get { return _activeLength; }
            }

            public int WordCount
            {
                get { return _wordCount; }
            }

            public int SentenceOffset
            {
                get { return _sentenceOffset; }
            }

            public SegmentNode SegmentNode
            {
                get { return _segmentNode; }
                set { _segmentNode = value; }
            }
        }

        /// <summary>
        /// Candidate fragment from the window head to endPosition; _termMask holds one bit per
        /// distinct highlight level among its matches.
        /// </summary>
        private class FragmentNode
        {
            private readonly int _firstWordCount;
            private readonly int _termMask;
            private readonly bool _isSentenceEnd;
            private readonly int _gapCount;
            private readonly int _activeBeginningPosition;
            private readonly int _activeLength;
            private readonly int _sentenceOffset;
            private readonly List<SegmentNode> _segments;
            private double _score;

            public FragmentNode(WindowNode head, int endPosition, List<SegmentNode> segments, int fragmentLength, bool isSentenceEnd, int gapCount)
            {
                _activeBeginningPosition = head.ActiveBeginningPosition;
                _activeLength = endPosition - ActiveBeginningPosition;
                _firstWordCount = head.WordCount;
                _sentenceOffset = head.SentenceOffset;
                _segments = new List<SegmentNode>(segments);
                _termMask = 0;
                foreach (var segment in segments)
                {
                    // Level 3, for example, sets bit value 8.
                    _termMask |= (int)Math.Pow(2d, segment.Term.Id());
                }
                _isSentenceEnd = isSentenceEnd;
                _gapCount = gapCount;
                ComputeScore();
            }

            /// <summary>
            /// More matches, more distinct levels (140 raised to the bit count of the mask), closer
            /// matches, a sentence-start opening, a longer span and a following break raise the
            /// score; later matches and words before the first match lower it. Example: matches at
            /// words 4 and 6 with sentence start 0, levels 1 and 2, fragment starting at word 2 at
            /// a sentence start, 60 characters, no break after: -10 + 100 - 40 + 19600 - 20 + 2000
            /// + 1200 = 22830.
            /// </summary>
            private void ComputeScore()
            {
                var score = 0d;
                var distance = 0;
                var previousWordIndex = -1;
                for (var index = 0; index < Segments.Count; index++)
                {
                    var segment = Segments[index];
                    var wordIndex = segment.WordIndex;
                    score += segment.Score;
                    if (index > 0)
                        distance += Math.Abs(wordIndex - previousWordIndex);
                    previousWordIndex = wordIndex;
                }
                score += Math.Pow(10d, Segments.Count);
                score -= distance * 20;
                score += Math.Pow(140d, BitUtil.CountBits(_termMask));
                score -= (Segments[0].WordIndex - _firstWordCount) * 10;
                if (SentenceOffset == 0)
                    score += 2000;
                score += ActiveLength * 20;
                if (_isSentenceEnd)
                    score += 1000;
                Score = score;
            }

            public int ActiveBeginningPosition
            {
                get { return _activeBeginningPosition; }
            }

            public int ActiveLength
            {
                get { return _activeLength; }
            }

            public int SentenceOffset
            {
                get { return _sentenceOffset; }
            }

            public List<SegmentNode> Segments
            {
                get { return _segments; }
            }

            public double Score
            {
                get { return _score; }
                private set { _score = value; }
            }
        }

        /// <summary>
        /// Copies of parser text, kept as chunks by absolute start; text that begins exactly where
        /// the last chunk ends is merged into it.
        /// </summary>
        private class FragmentString
        {
            private readonly List<FragmentChunk> _chunks;

            public FragmentString()
            {
                _chunks = new List<FragmentChunk>(1);
            }

            public void AppendFragmentString(int position, string text)
            {
                var count = _chunks.Count;
                FragmentChunk chunk = null;
                if (count > 0)
                    chunk = _chunks[count - 1];
                if (chunk != null && chunk.Position + chunk.Length == position)
                {
                    chunk.Text.Append(text);
                    return;
                }
                chunk = new FragmentChunk(position, text);
                _chunks.Add(chunk);
            }

            /// <summary>
            /// Returns the text only if one chunk holds the whole range; otherwise returns null.
            /// </summary>
            public string GetStringFromBuffer(int position, int length)
            {
                foreach (var chunk in _chunks)
                {
                    var chunkPosition = chunk.Position;
                    if (position >= chunkPosition && position + length <= chunkPosition + chunk.Length)
                        return chunk.Text.ToString(position - chunk.Position, length);
                }
                return null;
            }
        }

        private class FragmentChunk
        {
            private readonly int _position;
            private readonly StringBuilder _text;

            public FragmentChunk(int position, string text)
            {
                _position = position;
                _text = new StringBuilder(text);
            }

            public int Position
            {
                get { return _position; }
            }

            public int Length
            {
                get { return Text.Length; }
            }

            public StringBuilder Text
            {
                get { return _text; }
            }
        }
    }
}
