/*
 * COM interop declarations of the Windows indexing interfaces that word breakers implement and
 * call back: IWordBreaker, IWordSink, IPhraseSink and the TEXT_SOURCE buffer with its fill
 * callback.
 */
using System;
using System.Runtime.InteropServices;

namespace SqlServerHelpers
{
    /// <summary>
    /// The HRESULTs that word-breaker and word-sink calls return.
    /// </summary>
    internal enum PutWordResult
    {
        PUTWORD_ACTION_CONTINUE = 0, // S_OK
        PUTWORD_ABORT_PARSING = unchecked((int)0x80041780) // WBREAK_E_END_OF_TEXT
    }

    /// <summary>
    /// WORDREP_BREAK_TYPE.
    /// </summary>
    internal enum WordBreakType
    {
        BREAK_TYPE_WORD = 0,
        BREAK_TYPE_SENTENCE = 1,
        BREAK_TYPE_PARAGRAPH = 2,
        BREAK_TYPE_CHAPTER = 3
    }

    /// <summary>
    /// Refills the text source; returning anything but S_OK tells the breaker no text follows.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate PutWordResult FillTextBufferDelegate(ref CWordBuffer buffer);

    /// <summary>
    /// TEXT_SOURCE: the fill callback, the buffer, its end (iEnd) and the breaker's current
    /// position in it (iCur).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct CWordBuffer
    {
        [MarshalAs(UnmanagedType.FunctionPtr)]
        public FillTextBufferDelegate m_pfnFillBuffer;
        public IntPtr m_pBuffer;
        public uint m_ulLength;
        public uint m_ulWordsReturned;
    }

    [ComImport, Guid("D53552C8-77E3-101A-B552-08002B33B0E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWordBreaker
    {
        [PreserveSig]
        PutWordResult Init([MarshalAs(UnmanagedType.Bool)] bool query, uint maxTokenSize, [MarshalAs(UnmanagedType.Bool)] out bool license);

        [PreserveSig]
        PutWordResult BreakText(ref CWordBuffer textSource, IWordSink wordSink, IPhraseSink phraseSink);

        [PreserveSig]
        PutWordResult ComposePhrase([MarshalAs(UnmanagedType.LPWStr)] string noun, uint nounLength, [MarshalAs(UnmanagedType.LPWStr)] string modifier, uint modifierLength, uint attribute, out IntPtr phrase, ref uint phraseLength);

        [PreserveSig]
        PutWordResult GetLicenseToUse([MarshalAs(UnmanagedType.LPWStr)] out string license);
    }

    [ComImport, Guid("CC907054-C058-101A-B554-08002B33B0E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IWordSink
    {
        [PreserveSig]
        PutWordResult PutWord(uint cwc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 0)] char[] pwcInBuf, uint cwcSrcLen, uint cwcSrcPos);

        [PreserveSig]
        PutWordResult PutAltWord(uint cwc, [MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2, SizeParamIndex = 0)] char[] pwcInBuf, uint cwcSrcLen, uint cwcSrcPos);

        [PreserveSig]
        PutWordResult StartAltPhrase();

        [PreserveSig]
        PutWordResult EndAltPhrase();

        [PreserveSig]
        PutWordResult PutBreak(WordBreakType breakType);
    }

    /// <summary>
    /// Passed as null to BreakText; no member is called.
    /// </summary>
    [ComImport, Guid("CC906FF0-C058-101A-B554-08002B33B0E6"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPhraseSink
    {
    }
}
