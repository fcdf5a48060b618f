/*
 * Reads a document through its IFilter as text. The filter is created from its DLL, loaded from a
 * stream through IPersistStream, and walked chunk by chunk: text chunks become the reader's text,
 * with a space or line break where a chunk starts a new word or more, and, when asked for at
 * load, value chunks and text chunks that carry a property other than the contents are kept as
 * property values.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace SqlServerHelpers
{
  [StructLayout(LayoutKind.Sequential)]
  internal struct PROPSPEC
  {
    public uint ulKind;
    /// <summary>
    /// The property id when ulKind is PRSPEC_PROPID.
    /// </summary>
    public IntPtr data;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct FULLPROPSPEC
  {
    public Guid guidPropSet;
    public PROPSPEC psProperty;
  }

  [StructLayout(LayoutKind.Sequential)]
  internal struct STAT_CHUNK
  {
    public uint idChunk;
    public int breakType;
    public int flags;
    public uint locale;
    public FULLPROPSPEC attribute;
    public uint idChunkSource;
    public uint cwcStartSource;
    public uint cwcLenSource;
  }

  [ComImport, Guid("89BCB740-6119-101A-BCB7-00DD010655AF"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IFilter
  {
    [PreserveSig]
    int Init(int grfFlags, uint cAttributes, IntPtr aAttributes, out int flags);

    [PreserveSig]
    int GetChunk(out STAT_CHUNK chunk);

    [PreserveSig]
    int GetText(ref uint count, [Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U2)] char[] buffer);

    [PreserveSig]
    int GetValue(out IntPtr propVariant);
  }

  [ComImport, Guid("00000109-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  internal interface IPersistStream
  {
    void GetClassID(out Guid classId);

    [PreserveSig]
    int IsDirty();

    void Load([MarshalAs(UnmanagedType.Interface)] IStream stream);
  }

  internal class FilterReader : TextReader
  {
    private const int IFILTER_INIT_TEXT = 0x1 | 0x2 | 0x4 | 0x8; // canon paragraphs, hard line breaks, canon hyphens, canon spaces
    private const int IFILTER_INIT_PROPERTIES = 0x10 | 0x20; // apply index and other attributes
    private const int CHUNK_TEXT = 0x1;
    private const int CHUNK_VALUE = 0x2;
    private const int CHUNK_NO_BREAK = 0;
    private const int CHUNK_EOW = 1;
    private const uint PRSPEC_PROPID = 1;
    private const int PID_STG_CONTENTS = 19;
    private static readonly Guid PSGUID_STORAGE = new("B725F130-47EF-101A-A5F1-02608C9EEBAC");
    private const int FILTER_E_END_OF_CHUNKS = unchecked((int)0x80041700);
    private const int FILTER_E_NO_MORE_TEXT = unchecked((int)0x80041701);
    private const int FILTER_E_EMBEDDING_UNAVAILABLE = unchecked((int)0x80041707);
    private const int FILTER_E_LINK_UNAVAILABLE = unchecked((int)0x80041708);
    private const int FILTER_S_LAST_TEXT = 0x00041709;

    [DllImport("propsys.dll")]
    private static extern int PropVariantToVariant(IntPtr propVariant, IntPtr variant);

    [DllImport("ole32.dll")]
    private static extern int PropVariantClear(IntPtr propVariant);

    [DllImport("oleaut32.dll")]
    private static extern int VariantClear(IntPtr variant);

    private readonly bool readProperties;
    private readonly char[] buffer = new char[4096];
    private IFilter filter;
    private ColumnIStream stream;
    private int bufferPosition;
    private int bufferLength;
    private bool inTextChunk;
    private bool endOfChunks;
    private bool anyText;
    private int locale;

    /// <summary>
    /// Property values read so far, when the filter was initialized for them.
    /// </summary>
    public readonly List<(Guid PropertySet, int PropertyId, string Value)> Properties = new();

    /// <summary>
    /// readProperties asks the filter for property value chunks as well as the text.
    /// </summary>
    public FilterReader(string libraryPath, Guid classId, bool readProperties)
    {
      this.readProperties = readProperties;

      IClassFactory factory = ComLoader.GetClassFactory(libraryPath, classId) ?? throw new Exception("GetClassFactory returned null");

      if (factory.CreateInstance(null, typeof(IFilter).GUID, out object instance) != 0 || instance is not IFilter created)
      {
        throw new Exception("Failed to create IFilter instance");
      }

      this.filter = created;
    }

    public bool SupportsPersistStream() => this.filter is IPersistStream;

    public void Load(ColumnIStream stream)
    {
      ((IPersistStream)this.filter).Load(stream);
      this.stream = stream;

      int result = this.filter.Init(IFILTER_INIT_TEXT | (this.readProperties ? IFILTER_INIT_PROPERTIES : 0), 0, IntPtr.Zero, out int _);
      if (result != 0)
      {
        Marshal.ThrowExceptionForHR(result);
      }
    }

    /// <summary>
    /// The locale of the current text chunk.
    /// </summary>
    public int Locale() => this.locale;

    public override int Peek() => this.Fill() ? this.buffer[this.bufferPosition] : -1;

    public override int Read() => this.Fill() ? this.buffer[this.bufferPosition++] : -1;

    public override int Read(char[] buffer, int index, int count)
    {
      if (!this.Fill())
      {
        return 0;
      }

      int read = Math.Min(count, this.bufferLength - this.bufferPosition);
      Array.Copy(this.buffer, this.bufferPosition, buffer, index, read);
      this.bufferPosition += read;
      return read;
    }

    /// <summary>
    /// Makes sure the buffer holds unread text; false at the end of the document.
    /// </summary>
    private bool Fill()
    {
      while (this.bufferPosition >= this.bufferLength)
      {
        if (this.filter == null || this.endOfChunks)
        {
          return false;
        }

        this.bufferPosition = this.bufferLength = 0;

        if (!this.inTextChunk)
        {
          this.NextChunk();
          continue;
        }

        this.GetText();
      }

      return true;
    }

    /// <summary>
    /// Reads the next piece of the current text chunk into the buffer, setting bufferLength, and
    /// clears inTextChunk at the chunk's end; false when the chunk had no more text.
    /// </summary>
    private bool GetText()
    {
      uint count = (uint)this.buffer.Length;
      int result = this.filter.GetText(ref count, this.buffer);
      if (result == FILTER_E_NO_MORE_TEXT)
      {
        this.inTextChunk = false;
        return false;
      }
      if (result < 0)
      {
        Marshal.ThrowExceptionForHR(result);
      }

      this.bufferLength = (int)count;
      if (result == FILTER_S_LAST_TEXT)
      {
        this.inTextChunk = false;
      }
      return true;
    }

    /// <summary>
    /// Moves to the next chunk of document text, keeping the property chunks passed on the way.
    /// </summary>
    private void NextChunk()
    {
      while (true)
      {
        int result = this.filter.GetChunk(out STAT_CHUNK chunk);
        if (result == FILTER_E_END_OF_CHUNKS)
        {
          this.endOfChunks = true;
          return;
        }
        if (result == FILTER_E_EMBEDDING_UNAVAILABLE || result == FILTER_E_LINK_UNAVAILABLE)
        {
          continue;
        }
        if (result < 0)
        {
          Marshal.ThrowExceptionForHR(result);
        }

        // Initialized for properties, a filter reports some, such as the title, as text chunks.
        if ((chunk.flags & CHUNK_TEXT) != 0 && this.readProperties && chunk.attribute.psProperty.ulKind == PRSPEC_PROPID && !(chunk.attribute.guidPropSet == PSGUID_STORAGE && chunk.attribute.psProperty.data.ToInt64() == PID_STG_CONTENTS))
        {
          this.ReadText(chunk.attribute);
          continue;
        }

        if ((chunk.flags & CHUNK_TEXT) != 0)
        {
          this.locale = (int)chunk.locale;
          this.inTextChunk = true;
          if (this.anyText && chunk.breakType != CHUNK_NO_BREAK)
          {
            this.buffer[0] = chunk.breakType == CHUNK_EOW ? ' ' : '\n';
            this.bufferLength = 1;
          }
          this.anyText = true;
          return;
        }

        if ((chunk.flags & CHUNK_VALUE) != 0 && chunk.attribute.psProperty.ulKind == PRSPEC_PROPID)
        {
          this.ReadValue(chunk.attribute);
        }
      }
    }

    /// <summary>
    /// Reads the current text chunk whole as the value of property. The buffer is empty while
    /// NextChunk runs, so it serves here and is left empty again.
    /// </summary>
    private void ReadText(FULLPROPSPEC property)
    {
      StringBuilder text = new();
      this.inTextChunk = true;
      while (this.inTextChunk && this.GetText())
      {
        text.Append(this.buffer, 0, this.bufferLength);
      }
      this.bufferLength = 0;

      this.Properties.Add((property.guidPropSet, (int)property.psProperty.data.ToInt64(), text.ToString()));
    }

    private void ReadValue(FULLPROPSPEC property)
    {
      if (this.filter.GetValue(out IntPtr propVariant) != 0 || propVariant == IntPtr.Zero)
      {
        return;
      }

      IntPtr variant = Marshal.AllocCoTaskMem(24); // large enough for a VARIANT on 32 and 64 bits
      try
      {
        if (PropVariantToVariant(propVariant, variant) == 0)
        {
          try
          {
            object value = Marshal.GetObjectForNativeVariant(variant);
            string text = value is Array array ? string.Join("; ", array.Cast<object>()) : Convert.ToString(value, CultureInfo.InvariantCulture);
            this.Properties.Add((property.guidPropSet, (int)property.psProperty.data.ToInt64(), text));
          }
          finally
          {
            VariantClear(variant);
          }
        }
      }
      finally
      {
        Marshal.FreeCoTaskMem(variant);
        PropVariantClear(propVariant);
        Marshal.FreeCoTaskMem(propVariant);
      }
    }

    protected override void Dispose(bool disposing)
    {
      if (this.filter != null)
      {
        Marshal.ReleaseComObject(this.filter);
        this.filter = null;
      }
      if (disposing)
      {
        this.stream?.Dispose();
      }
      base.Dispose(disposing);
    }
  }
}
