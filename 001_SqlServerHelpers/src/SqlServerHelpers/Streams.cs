/*
 * Streams over one column of a SequentialAccess SqlDataReader: ColumnStream reads the column
 * forward as it is asked, ColumnIStream copies it whole so that an IFilter can seek in it and ask
 * its size.
 */
using System;
using System.Data.SqlClient;
using System.IO;

namespace SqlServerHelpers
{
  /// <summary>
  /// Forward-only stream over one column; it owns the reader and disposes it.
  /// </summary>
  internal class ColumnStream(SqlDataReader reader, int ordinal) : Stream
  {
    private readonly SqlDataReader reader = reader;
    private readonly int ordinal = ordinal;
    private long position;

    public override bool CanRead => true;
    public override bool CanSeek => false;
    public override bool CanWrite => false;
    public override long Length => throw new NotSupportedException();

    public override long Position
    {
      get => this.position;
      set => throw new NotSupportedException();
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      int read = (int)this.reader.GetBytes(this.ordinal, this.position, buffer, offset, count);
      this.position += read;
      return read;
    }

    public override void Flush() { }
    public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
    public override void SetLength(long value) => throw new NotSupportedException();
    public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        this.reader.Dispose();
      }
      base.Dispose(disposing);
    }
  }

  /// <summary>
  /// The IStream handed to IPersistStream.Load: the column's bytes, read whole from the reader,
  /// which is then disposed.
  /// </summary>
  internal class ColumnIStream(SqlDataReader reader, int ordinal) : CIStream(Copy(reader, ordinal))
  {
    private static Stream Copy(SqlDataReader reader, int ordinal)
    {
      MemoryStream copy = new();
      using (ColumnStream column = new(reader, ordinal))
      {
        column.CopyTo(copy);
      }
      copy.Position = 0;
      return copy;
    }
  }
}
