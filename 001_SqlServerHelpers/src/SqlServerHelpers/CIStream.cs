/*
 * Exposes data to native callers through the COM IStream interface. CIStream forwards reads,
 * writes, seeks and sizing to a wrapped .NET Stream. CFileStreamRO opens a FILESTREAM value
 * read-only through a transaction on a given connection, and commits that transaction on Dispose.
 * CILOBStream reads a large-object column on demand, running one SUBSTRING query per chunk over
 * the SQL Server context connection, and rejects every change. Members that are not supported fail
 * with storage HRESULTs.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.IO;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;

namespace SqlServerHelpers
{
    /// <summary>
    /// Owns the wrapped stream and disposes it. The protected constructor leaves _stream unset for
    /// subclasses that create it themselves.
    /// </summary>
    internal class CIStream : IStreamSource, IStream, IDisposable
    {
        protected Stream _stream;

        protected CIStream() { }

        public CIStream(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            _stream = stream;
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _stream != null)
            {
                _stream.Dispose();
            }
        }

        #region IStream members

        // IUnknown: QueryInterface, AddRef, Release
        // ISequentialStream: Read, Write
        // IStream: Seek, SetSize, CopyTo, Commit, Revert, LockRegion, UnlockRegion, Stat, Clone

        public void Clone(out IStream ppstm)
        {
            ppstm = null;
            throw Marshal.GetExceptionForHR(unchecked((int)0x800300FE)); // STG_E_UNIMPLEMENTEDFUNCTION
        }

        /// <summary>
        /// grfCommitFlags is ignored; committing just flushes the wrapped stream.
        /// </summary>
        public void Commit(int grfCommitFlags)
        {
            _stream.Flush();
        }

        /// <summary>
        /// Copies in blocks of at most 4096 bytes until cb bytes are copied or the source returns
        /// 0. The same total is reported as both read and written, and pstm's own written count is
        /// not requested.
        /// </summary>
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            const int BUFFERSIZE = 0x1000;

            var buffer = new byte[BUFFERSIZE];
            var actuallyRead = 0L;
            while (actuallyRead < cb)
            {
                var read = _stream.Read(buffer, 0, (int)Math.Min(buffer.Length, cb - actuallyRead));
                if (read == 0)
                {
                    break;
                }
                else
                {
                    pstm.Write(buffer, read, IntPtr.Zero);
                    actuallyRead += read;
                }
            }

            if (IntPtr.Zero != pcbRead)
            {
                Marshal.WriteInt64(pcbRead, actuallyRead);
            }
            if (IntPtr.Zero != pcbWritten)
            {
                Marshal.WriteInt64(pcbWritten, actuallyRead);
            }
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x800300FE)); // STG_E_UNIMPLEMENTEDFUNCTION
        }

        /// <summary>
        /// Reads into pv from offset 0; the byte count is written to pcbRead only when a pointer is
        /// given.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            var read = _stream.Read(pv, 0, cb);
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, read);
            }
        }

        public void Revert()
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x800300FE)); // STG_E_UNIMPLEMENTEDFUNCTION
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // The COM seek origins set, current and end have the same values as SeekOrigin Begin,
            // Current and End, so the cast maps them directly.
            var newPos = _stream.Seek(dlibMove, (System.IO.SeekOrigin)dwOrigin);
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, newPos);
            }
        }

        public void SetSize(long libNewSize)
        {
            _stream.SetLength(libNewSize);
        }

        /// <summary>
        /// Fills in only the type, the length and an access mode; grfStatFlag is ignored and no
        /// name is set.
        /// </summary>
        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2; // STGTY_STREAM
            pstatstg.cbSize = _stream.Length;
            var canRead = _stream.CanRead;
            var canWrite = _stream.CanWrite;

            // A stream that cannot be written keeps STGM.DIRECT as its mode.
            var accessMode = STGM.DIRECT;
            if (canWrite)
            {
                if (canRead)
                {
                    accessMode = STGM.READWRITE;
                }
                else
                {
                    accessMode = STGM.WRITE;
                }
            }
            pstatstg.grfMode = (int)accessMode;
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x800300FE)); // STG_E_UNIMPLEMENTEDFUNCTION
        }

        /// <summary>
        /// cb is reported as written, because Stream.Write either writes every byte or throws.
        /// </summary>
        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            _stream.Write(pv, 0, cb);
            if (pcbWritten != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbWritten, cb);
            }
        }

        #endregion
    }

    /// <summary>
    /// Read-only stream over a SQL Server FILESTREAM path. The connection must already be open; the
    /// transaction started here supplies the context that SqlFileStream requires, and it stays open
    /// until Dispose.
    /// </summary>
    internal class CFileStreamRO : CIStream
    {
        private SqlTransaction txn;

        public CFileStreamRO(SqlConnection connection, string path)
        {
            txn = connection.BeginTransaction();
            byte[] txnContext;

            try
            {
                using (SqlCommand cmd = new SqlCommand("SELECT GET_FILESTREAM_TRANSACTION_CONTEXT()", connection, txn))
                {
                    // GET_FILESTREAM_TRANSACTION_CONTEXT returns the token of the current
                    // transaction, which is why the command runs inside txn.
                    txnContext = (byte[])cmd.ExecuteScalar();
                }
                _stream = new SqlFileStream(path, txnContext, FileAccess.Read);
            }
            catch
            {
                // Disposing an uncommitted transaction rolls it back.
                txn.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Commits the transaction after the base class has disposed the stream, so its handle is
        /// closed first.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
            if (disposing && txn != null)
            {
                txn.Commit();
            }
        }
    }

    /// <summary>
    /// Read-only IStream over one column value, fetched piece by piece. _position is the byte
    /// offset of the next read, and dataLength is taken as the value's size for Stat and for
    /// end-relative seeks.
    /// </summary>
    internal class CILOBStream : IStream, IDisposable
    {
        private const int BUFFERSIZE = 0x2000;

        private readonly string _tableName;
        private readonly string _columnName;
        private readonly string _primaryKeyName;
        private readonly object _primaryKeyValue;
        private readonly long _dataLength;

        private readonly SqlConnection _connection;
        private readonly SqlCommand _command;
        private readonly SqlParameterCollection _parameters;
        private long _position;

        public CILOBStream(string tableName, string columnName, string primaryKeyName, object primaryKeyValue, long dataLength)
        {
            _tableName = tableName;
            _columnName = columnName;
            _primaryKeyName = primaryKeyName;
            _primaryKeyValue = primaryKeyValue;
            _dataLength = dataLength;
            _position = 0;

            // In-process context connection of the calling SQL CLR code, opened once here and
            // reused by every chunk query.
            _connection = new SqlConnection("context connection=true");
            _command = _connection.CreateCommand();
            _parameters = _command.Parameters;

            // The key is sent as sql_variant so that any key type can be matched; @start and
            // @length are set on each read.
            _parameters.Add("@docId", SqlDbType.Variant).Value = primaryKeyValue;
            _parameters.Add("@start", SqlDbType.Int);
            _parameters.Add("@length", SqlDbType.Int);
            // Identifiers cannot be parameters, so they are bracket-quoted by QuoteName, while
            // values stay parameters.
            _command.CommandText = "SELECT SUBSTRING(" + QuoteName(columnName) + ", @start, @length) FROM " + QuoteName(tableName) + " WHERE " + QuoteName(primaryKeyName) + " = @docId";

            _connection.Open();
        }

        /// <summary>
        /// Wraps the name in brackets and doubles each closing bracket, so a]b becomes [a]]b]; null
        /// gives [].
        /// </summary>
        private static string QuoteName(string name)
        {
            return "[" + (name == null ? null : name.Replace("]", "]]")) + "]";
        }

        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing && _connection != null)
            {
                _connection.Dispose();
            }
        }

        public void Clone(out IStream ppstm)
        {
            throw Marshal.GetExceptionForHR(unchecked((int)0x800300FE)); // STG_E_UNIMPLEMENTEDFUNCTION
        }

        public void Commit(int grfCommitFlags)
        {
        }

        /// <summary>
        /// Copies up to cb bytes in chunks of at most 8192, one query per chunk, and stops early
        /// when a query returns nothing. A 4-byte unmanaged cell collects pstm's written count for
        /// each chunk and is freed in finally.
        /// </summary>
        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            var totalRead = 0L;
            var totalWritten = 0L;

            var pcbWrittenSingle = Marshal.AllocHGlobal(4);
            try
            {
                var buffer = new byte[BUFFERSIZE];
                for (var read = 0L; read > -1 && cb > 0L; cb -= read)
                {
                    var writeSize = cb > BUFFERSIZE ? BUFFERSIZE : (int)cb;
                    read = Read(_position, buffer, 0, writeSize);
                    if (read == 0) break;
                    _position += read;

                    totalRead += read;
                    pstm.Write(buffer, (int)read, pcbWrittenSingle);
                    totalWritten += Marshal.ReadInt32(pcbWrittenSingle);
                }
                if (pcbRead != IntPtr.Zero) Marshal.WriteInt64(pcbRead, totalRead);
                if (pcbWritten != IntPtr.Zero) Marshal.WriteInt64(pcbWritten, totalWritten);
            }
            finally
            {
                Marshal.FreeHGlobal(pcbWrittenSingle);
            }
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001)); // STG_E_INVALIDFUNCTION
        }

        /// <summary>
        /// Advances _position by the number of bytes returned; the count is written to pcbRead only
        /// when a pointer is given.
        /// </summary>
        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            var read = Read(_position, pv, 0, cb);
            _position += read;
            if (pcbRead != IntPtr.Zero)
            {
                Marshal.WriteInt32(pcbRead, (int)read);
            }
        }

        public void Revert()
        {
        }

        /// <summary>
        /// Only _position moves and no query runs; an unrecognised origin leaves it unchanged.
        /// </summary>
        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            switch ((System.IO.SeekOrigin)dwOrigin)
            {
                case System.IO.SeekOrigin.Begin:
                    _position = dlibMove;
                    break;
                case System.IO.SeekOrigin.Current:
                    _position += dlibMove;
                    break;
                case System.IO.SeekOrigin.End:
                    _position = _dataLength + dlibMove;
                    break;
            }
            if (plibNewPosition != IntPtr.Zero)
            {
                Marshal.WriteInt64(plibNewPosition, _position);
            }
        }

        /// <summary>
        /// Size changes and writes both fail, which keeps the stream read-only.
        /// </summary>
        public void SetSize(long libNewSize)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030103)); // STG_E_CANTSAVE
        }

        public void Stat(out System.Runtime.InteropServices.ComTypes.STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new System.Runtime.InteropServices.ComTypes.STATSTG();
            pstatstg.type = 2; // STGTY_STREAM
            pstatstg.cbSize = _dataLength;
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030001)); // STG_E_INVALIDFUNCTION
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            Marshal.ThrowExceptionForHR(unchecked((int)0x80030103)); // STG_E_CANTSAVE
        }

        private long Read(long dataIndex, byte[] buffer, int bufferIndex, int dataLength)
        {
            _parameters["@start"].Value = dataIndex + 1;
            _parameters["@length"].Value = dataLength;
            using (SqlDataReader reader = _command.ExecuteReader(CommandBehavior.SingleRow))
            {
                if (reader.Read())
                {
                    return reader.GetBytes(0, 0, buffer, bufferIndex, dataLength);
                }
                else
                {
                    return 0;
                }
            }
        }
    }
}
