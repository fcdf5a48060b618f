/*
 * STAND-IN for SQL Server (not the real server), for running the manager where SQL Server can't
 * be had. It listens on 127.0.0.1 and speaks enough TDS 7.x for System.Data.SqlClient: PRELOGIN
 * (answered with encryption not supported, so nothing is encrypted), LOGIN7 with SQL
 * Authentication against the one login it was started with (a Windows/SSPI login always fails),
 * SQL batches, and sp_executesql RPCs with their parameters, output parameters returned. State is
 * kept in memory (Catalog) and every answer is computed from it by the Interpreter.
 * Start: mono SqlServerStandIn.exe --port 14330 --login sa --password Secret#1 --databases Docs,Archive --clr-enabled 1
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace StandIns.SqlServer
{
    public sealed class Server : IDisposable
    {
        public readonly Catalog Catalog;
        public readonly ClrHost Host = new ClrHost();
        public readonly int Port;
        private readonly TcpListener _listener;
        private readonly List<TcpClient> _clients = new List<TcpClient>();

        public Server(int port, string login, string password, IEnumerable<string> databases, bool clrEnabled)
        {
            Catalog = new Catalog(login, password, databases, clrEnabled);
            // The listener binds only to the loopback address, so only local clients can connect.
            // SQL Server instead listens on whatever addresses its network configuration names.
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { { "--port", "14330" }, { "--databases", "" }, { "--clr-enabled", "1" } };
            for (var i = 0; i + 1 < args.Length; i += 2) options[args[i]] = args[i + 1];
            if (!options.ContainsKey("--login") || !options.ContainsKey("--password"))
            {
                Console.Error.WriteLine("usage: SqlServerStandIn.exe --login NAME --password PASSWORD [--port 14330] [--databases A,B] [--clr-enabled 1|0]");
                Environment.Exit(2);
            }
            var databases = options["--databases"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            using (var server = new Server(int.Parse(options["--port"]), options["--login"], options["--password"], databases, options["--clr-enabled"] == "1"))
            {
                Console.WriteLine("SQL Server stand-in on 127.0.0.1," + server.Port + " (Ctrl+C stops it)");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private void Accept()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception)
                {
                    return;
                }
                lock (_clients) _clients.Add(client);
                new Thread(() => new Connection(this, client).Run()) { IsBackground = true }.Start();
            }
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_clients) _clients.ForEach(c => c.Close());
        }
    }

    internal sealed class Connection : IResults
    {
        private const byte PRELOGIN = 0x12, LOGIN7 = 0x10, SQLBATCH = 0x01, RPC = 0x03, ATTENTION = 0x06, TABULAR = 0x04;
        private const ushort DONE_MORE = 0x01, DONE_ERROR = 0x02, DONE_COUNT = 0x10, DONE_ATTN = 0x20;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 }; // SQL_Latin1_General_CP1_CI_AS

        private readonly Server _server;
        private readonly TcpClient _client;
        private readonly Stream _stream;
        private readonly MemoryStream _buffer = new MemoryStream();
        private readonly BinaryWriter _out;
        private Session _session = new Session();
        private int _loginDatabase = 1;
        private int _packetSize = 4096;
        private bool _inProcedure;
        private bool _reset;

        public Connection(Server server, TcpClient client)
        {
            _server = server;
            _client = client;
            _stream = client.GetStream();
            _out = new BinaryWriter(_buffer, Encoding.Unicode);
        }

        public void Run()
        {
            try
            {
                var (type, data) = Receive();
                if (type == PRELOGIN)
                {
                    Prelogin();
                    (type, data) = Receive();
                }
                if (type != LOGIN7 || !Login(data)) return;
                while (true)
                {
                    (type, data) = Receive();
                    if (data == null) return;
                    if (_reset) Reset();
                    // Every request from every connection runs under one lock on the shared
                    // catalog, so requests run one at a time. SQL Server runs requests from
                    // different connections concurrently.
                    lock (_server.Catalog)
                    {
                        if (type == SQLBATCH) Batch(data);
                        else if (type == RPC) Procedure(data);
                        else if (type == ATTENTION) Done(0xFD, DONE_ATTN, 0);
                        else Error(new SqlError(40000, 16, "The SQL Server stand-in does not support TDS message type {0}.", type), 0xFD);
                    }
                    Send();
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                _client.Close();
            }
        }

        #region Messages

        private (byte, byte[]) Receive()
        {
            var message = new MemoryStream();
            var header = new byte[8];
            byte type = 0;
            do
            {
                if (!ReadFully(header)) return (0, null);
                type = header[0];
                if ((header[1] & 0x08) != 0) _reset = true;
                var payload = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFully(payload)) return (0, null);
                message.Write(payload, 0, payload.Length);
            }
            while ((header[1] & 0x01) == 0);
            return (type, message.ToArray());
        }

        private bool ReadFully(byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = _stream.Read(buffer, read, buffer.Length - read);
                if (count == 0) return false;
                read += count;
            }
            return true;
        }

        /// <summary>Sends the tokens written so far as one tabular response.</summary>
        private void Send()
        {
            var data = _buffer.ToArray();
            _buffer.SetLength(0);
            var offset = 0;
            var packetId = 1;
            do
            {
                var length = Math.Min(_packetSize - 8, data.Length - offset);
                var last = offset + length >= data.Length;
                var header = new byte[] { TABULAR, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 51, (byte)packetId++, 0 };
                _stream.Write(header, 0, 8);
                _stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private void Prelogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS (off), then the data.
            byte[][] options = { new byte[] { 13, 0, 0x0F, 0xA0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                _out.Write((byte)i);
                _out.Write(BigEndian((ushort)offset));
                _out.Write(BigEndian((ushort)options[i].Length));
                offset += options[i].Length;
            }
            _out.Write((byte)0xFF);
            foreach (var option in options) _out.Write(option);
            Send();
        }

        private static byte[] BigEndian(ushort value) => new[] { (byte)(value >> 8), (byte)value };

        private bool Login(byte[] login)
        {
            string Field(int at) => Encoding.Unicode.GetString(login, BitConverter.ToUInt16(login, at), BitConverter.ToUInt16(login, at + 2) * 2);
            var tdsVersion = BitConverter.ToUInt32(login, 4);
            _packetSize = (int)Math.Max(512, Math.Min(32767, BitConverter.ToUInt32(login, 8)));
            var user = Field(40);
            var password = new string(Field(44).Select(c => (char)(c ^ 0xA5A5)).Select(c => (char)(((c & 0x0F0F) << 4) | ((c & 0xF0F0) >> 4))).ToArray());
            var database = Field(68);
            var windows = (login[25] & 0x80) != 0;

            SqlError failure = null;
            if (windows || !_server.Catalog.Logins.TryGetValue(user, out var account) || account.Password == null || account.Password != password)
                failure = new SqlError(18456, 14, windows
                    ? "Login failed for user '{0}'. Windows Authentication needs a Windows domain; this server takes SQL Authentication."
                    : "Login failed for user '{0}'.", user);
            else if (database.Length > 0 && _server.Catalog.Find(database) == null)
                failure = new SqlError(4060, 11, "Cannot open database \"{0}\" requested by the login. The login failed.", database);
            if (failure != null)
            {
                Error(failure, 0xFD);
                Send();
                return false;
            }

            _loginDatabase = database.Length > 0 ? _server.Catalog.Find(database).Id : 1;
            _session.DatabaseId = _loginDatabase;
            var name = _server.Catalog.Find(_loginDatabase).Name;
            DatabaseChanged(name, "master");
            Info(5701, string.Format("Changed database context to '{0}'.", name));
            EnvChange(7, new byte[] { 5 }.Concat(Collation).ToArray(), new byte[] { 0 });

            var ack = new MemoryStream();
            var writer = new BinaryWriter(ack, Encoding.Unicode);
            writer.Write((byte)1);
            writer.Write(BitConverter.GetBytes(tdsVersion).Reverse().ToArray());
            BVarChar(writer, "SQL Server stand-in");
            writer.Write(new byte[] { 13, 0, 0x0F, 0xA0 });
            _out.Write((byte)0xAD);
            _out.Write((ushort)ack.Length);
            _out.Write(ack.ToArray());

            EnvChange(4, VarChar(_packetSize.ToString()), VarChar("4096"));
            Done(0xFD, 0, 0);
            Send();
            return true;
        }

        private void Reset()
        {
            if (_session.Transaction != null) _server.Catalog.Restore(_session.Transaction);
            _session = new Session { DatabaseId = _loginDatabase };
            _reset = false;
        }

        #endregion

        #region Requests

        private static int SkipHeaders(byte[] data) => data.Length >= 4 ? (int)BitConverter.ToUInt32(data, 0) : 0;

        private void Batch(byte[] data)
        {
            var start = SkipHeaders(data);
            _session.Variables = Database.Map<Variable>();
            _inProcedure = false;
            try
            {
                new Interpreter(_server.Catalog, _server.Host, _session, this).Run(Encoding.Unicode.GetString(data, start, data.Length - start));
                Done(0xFD, 0, 0);
            }
            catch (SqlError error)
            {
                Error(error, 0xFD);
            }
        }

        private sealed class Parameter
        {
            public string Name;
            public bool Output;
            public byte[] TypeInfo;
            public object Value;
        }

        private void Procedure(byte[] data)
        {
            var reader = new BinaryReader(new MemoryStream(data), Encoding.Unicode);
            reader.BaseStream.Position = SkipHeaders(data);
            var nameLength = reader.ReadUInt16();
            // Only a procedure ID of 10, or a name matching sp_executesql, is run. Any other ID
            // becomes "?" and fails with error 2812 below. SQL Server also runs its other
            // well-known procedure IDs and named stored procedures over RPC.
            var procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16();
            _session.Variables = Database.Map<Variable>();
            _inProcedure = true;
            try
            {
                var parameters = new List<Parameter>();
                while (reader.BaseStream.Position < data.Length) parameters.Add(ReadParameter(reader));
                if (!string.Equals(procedure, "sp_executesql", StringComparison.OrdinalIgnoreCase) && !string.Equals(procedure, "sys.sp_executesql", StringComparison.OrdinalIgnoreCase))
                    throw new SqlError(2812, 16, "The SQL Server stand-in runs no procedure '{0}' as RPC, only sp_executesql.", procedure);
                foreach (var parameter in parameters.Skip(2))
                    _session.Variables[parameter.Name] = new Variable { Type = "sql_variant", Value = parameter.Value };
                new Interpreter(_server.Catalog, _server.Host, _session, this).Run((string)parameters[0].Value);

                _out.Write((byte)0x79);
                _out.Write(0);
                for (var ordinal = 0; ordinal < parameters.Count; ordinal++)
                {
                    var parameter = parameters[ordinal];
                    if (!parameter.Output) continue;
                    _out.Write((byte)0xAC);
                    _out.Write((ushort)ordinal);
                    BVarChar(_out, parameter.Name);
                    _out.Write((byte)1);
                    _out.Write(0u);
                    _out.Write((ushort)0);
                    _out.Write(parameter.TypeInfo);
                    WriteValue(parameter.TypeInfo, _session.Variables[parameter.Name].Value);
                }
                Done(0xFE, 0, 0);
            }
            catch (SqlError error)
            {
                Error(error, 0xFE);
            }
        }

        private static Parameter ReadParameter(BinaryReader reader)
        {
            var parameter = new Parameter { Name = new string(reader.ReadChars(reader.ReadByte())) };
            parameter.Output = (reader.ReadByte() & 0x01) != 0;
            var start = reader.BaseStream.Position;
            var type = reader.ReadByte();
            switch (type)
            {
                case 0x26: case 0x68: case 0x6D: case 0x6F: case 0x24: // INTN, BITN, FLTN, DATETIMEN, GUIDN
                    reader.ReadByte();
                    parameter.TypeInfo = TypeInfo(reader, start);
                    parameter.Value = Fixed(type, reader.ReadBytes(reader.ReadByte()));
                    break;
                case 0x38: case 0x7F: case 0x32: case 0x3D: // INT4, INT8, BIT, DATETIME
                    parameter.TypeInfo = TypeInfo(reader, start);
                    parameter.Value = Fixed(type, reader.ReadBytes(type == 0x32 ? 1 : type == 0x38 ? 4 : 8));
                    break;
                case 0xE7: case 0xEF: case 0xA7: case 0xAF: case 0xA5: case 0xAD: // N/VARCHAR, N/CHAR, VARBINARY, BINARY
                    var maxLength = reader.ReadUInt16();
                    if (type != 0xA5 && type != 0xAD) reader.ReadBytes(5);
                    parameter.TypeInfo = TypeInfo(reader, start);
                    var bytes = maxLength == 0xFFFF ? ReadPlp(reader) : reader.ReadUInt16() is var length && length == 0xFFFF ? null : reader.ReadBytes(length);
                    parameter.Value = bytes == null ? null : type == 0xA5 || type == 0xAD ? bytes : (object)Text(type, bytes);
                    break;
                case 0x63: case 0x23: case 0x22: // NTEXT, TEXT, IMAGE
                    reader.ReadInt32();
                    if (type != 0x22) reader.ReadBytes(5);
                    parameter.TypeInfo = TypeInfo(reader, start);
                    var size = reader.ReadInt32();
                    parameter.Value = size < 0 ? null : type == 0x22 ? reader.ReadBytes(size) : (object)Text(type, reader.ReadBytes(size));
                    break;
                case 0x62: // SSVARIANT
                    reader.ReadInt32();
                    parameter.TypeInfo = TypeInfo(reader, start);
                    var total = reader.ReadInt32();
                    if (total == 0) break;
                    var baseType = reader.ReadByte();
                    var properties = reader.ReadBytes(reader.ReadByte());
                    var value = reader.ReadBytes(total - 2 - properties.Length);
                    parameter.Value = baseType == 0xA5 || baseType == 0xAD ? value : baseType == 0xE7 || baseType == 0xEF || baseType == 0xA7 || baseType == 0xAF ? Text(baseType, value) : Fixed(baseType, value);
                    break;
                default:
                    throw new SqlError(8016, 16, "The SQL Server stand-in does not take parameters of TDS type 0x{0:X2} ('{1}').", type, parameter.Name);
            }
            return parameter;
        }

        private static byte[] TypeInfo(BinaryReader reader, long start)
        {
            var end = reader.BaseStream.Position;
            reader.BaseStream.Position = start;
            return reader.ReadBytes((int)(end - start));
        }

        private static byte[] ReadPlp(BinaryReader reader)
        {
            if (reader.ReadUInt64() == ulong.MaxValue) return null;
            var value = new MemoryStream();
            for (var chunk = reader.ReadUInt32(); chunk > 0; chunk = reader.ReadUInt32()) value.Write(reader.ReadBytes((int)chunk), 0, (int)chunk);
            return value.ToArray();
        }

        private static string Text(byte type, byte[] bytes) => (type == 0xE7 || type == 0xEF || type == 0x63 ? Encoding.Unicode : Encoding.GetEncoding(28591)).GetString(bytes);

        private static object Fixed(byte type, byte[] bytes)
        {
            switch (bytes.Length)
            {
                case 0: return null;
                case 16: return new Guid(bytes);
                case 1: return (int)bytes[0];
                case 2: return (int)BitConverter.ToInt16(bytes, 0);
                case 4: return BitConverter.ToInt32(bytes, 0);
                default:
                    if (type == 0x3D || type == 0x6F) return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(bytes, 0)).AddMilliseconds(BitConverter.ToUInt32(bytes, 4) * 10 / 3.0);
                    if (type == 0x6D) return BitConverter.ToDouble(bytes, 0);
                    return BitConverter.ToInt64(bytes, 0);
            }
        }

        #endregion

        #region Tokens

        public void ResultSet(string[] columns, List<object[]> rows)
        {
            // Each column's type comes from its first non-null value. A column with no non-null
            // value, or with values other than int, long, Guid, DateTime or byte[] (a double
            // included), goes out as nvarchar(max). SQL Server describes columns by their declared
            // types, whatever the rows hold.
            var types = columns.Select((c, i) => rows.Select(r => r[i]).FirstOrDefault(v => v != null)).Select(TypeInfoFor).ToArray();
            _out.Write((byte)0x81);
            _out.Write((ushort)columns.Length);
            for (var i = 0; i < columns.Length; i++)
            {
                _out.Write(0u);
                _out.Write((ushort)1); // nullable
                _out.Write(types[i]);
                BVarChar(_out, columns[i]);
            }
            foreach (var row in rows)
            {
                _out.Write((byte)0xD1);
                for (var i = 0; i < columns.Length; i++) WriteValue(types[i], row[i]);
            }
        }

        private static byte[] TypeInfoFor(object sample)
        {
            switch (sample)
            {
                case int _: return new byte[] { 0x26, 4 };
                case long _: return new byte[] { 0x26, 8 };
                case Guid _: return new byte[] { 0x24, 16 };
                case DateTime _: return new byte[] { 0x6F, 8 };
                case byte[] _: return new byte[] { 0xA5, 0xFF, 0xFF };
                default: return new byte[] { 0xE7, 0xFF, 0xFF }.Concat(Collation).ToArray();
            }
        }

        /// <summary>Writes a value in the TDS type that typeInfo describes.</summary>
        private void WriteValue(byte[] typeInfo, object value)
        {
            switch (typeInfo[0])
            {
                case 0x26:
                    _out.Write(value == null ? (byte)0 : typeInfo[1]);
                    if (value != null && typeInfo[1] == 8) _out.Write(Convert.ToInt64(value));
                    else if (value != null) _out.Write(Convert.ToInt32(value));
                    break;
                case 0x24:
                    _out.Write((byte)(value == null ? 0 : 16));
                    if (value != null) _out.Write(((Guid)value).ToByteArray());
                    break;
                case 0x6F:
                    _out.Write((byte)(value == null ? 0 : 8));
                    if (value != null) _out.Write(DateTimeBytes((DateTime)value));
                    break;
                case 0xE7:
                case 0xA5:
                    var bytes = value == null ? null : typeInfo[0] == 0xA5 ? (byte[])value : Encoding.Unicode.GetBytes(Convert.ToString(value));
                    if (BitConverter.ToUInt16(typeInfo, 1) != 0xFFFF)
                    {
                        _out.Write(bytes == null ? (ushort)0xFFFF : (ushort)bytes.Length);
                        if (bytes != null) _out.Write(bytes);
                        break;
                    }
                    _out.Write(bytes == null ? ulong.MaxValue : (ulong)bytes.Length);
                    if (bytes == null) break;
                    if (bytes.Length > 0)
                    {
                        _out.Write((uint)bytes.Length);
                        _out.Write(bytes);
                    }
                    _out.Write(0u);
                    break;
                case 0x62:
                    byte[] variant;
                    switch (value)
                    {
                        case null: variant = new byte[0]; break;
                        case byte[] b: variant = new byte[] { 0xA5, 2, 0x40, 0x1F }.Concat(b).ToArray(); break;
                        case int i: variant = new byte[] { 0x38, 0 }.Concat(BitConverter.GetBytes(i)).ToArray(); break;
                        case long l: variant = new byte[] { 0x7F, 0 }.Concat(BitConverter.GetBytes(l)).ToArray(); break;
                        case Guid g: variant = new byte[] { 0x24, 0 }.Concat(g.ToByteArray()).ToArray(); break;
                        case DateTime d: variant = new byte[] { 0x3D, 0 }.Concat(DateTimeBytes(d)).ToArray(); break;
                        default: variant = new byte[] { 0xE7, 7 }.Concat(Collation).Concat(new byte[] { 0x40, 0x1F }).Concat(Encoding.Unicode.GetBytes(Convert.ToString(value))).ToArray(); break;
                    }
                    _out.Write(variant.Length);
                    _out.Write(variant);
                    break;
                default:
                    throw new SqlError(8016, 16, "The SQL Server stand-in can't return TDS type 0x{0:X2}.", typeInfo[0]);
            }
        }

        private static byte[] DateTimeBytes(DateTime value)
        {
            var days = (int)(value.Date - new DateTime(1900, 1, 1)).TotalDays;
            var ticks = (uint)Math.Round(value.TimeOfDay.TotalMilliseconds * 0.3);
            return BitConverter.GetBytes(days).Concat(BitConverter.GetBytes(ticks)).ToArray();
        }

        public void Done(long? rowCount) => Done(_inProcedure ? (byte)0xFF : (byte)0xFD, (ushort)(DONE_MORE | (rowCount.HasValue ? DONE_COUNT : 0)), rowCount ?? 0);

        private void Done(byte token, ushort status, long rowCount)
        {
            _out.Write(token);
            _out.Write(status);
            _out.Write((ushort)0);
            _out.Write(rowCount);
        }

        public void Info(int number, string message) => Message(0xAB, number, 0, message);

        private void Error(SqlError error, byte doneToken)
        {
            Message(error.Class > 10 ? (byte)0xAA : (byte)0xAB, error.Number, error.Class, error.Message);
            Done(doneToken, DONE_ERROR, 0);
        }

        private void Message(byte token, int number, byte errorClass, string text)
        {
            var body = new MemoryStream();
            var writer = new BinaryWriter(body, Encoding.Unicode);
            writer.Write(number);
            writer.Write((byte)1);
            writer.Write(errorClass);
            writer.Write((ushort)text.Length);
            writer.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(writer, "SQL Server stand-in");
            BVarChar(writer, "");
            // The line number is always 1 and the procedure name is always empty here. SQL Server
            // reports the line and procedure that raised the message.
            writer.Write(1);
            _out.Write(token);
            _out.Write((ushort)body.Length);
            _out.Write(body.ToArray());
        }

        public void DatabaseChanged(string newName, string oldName) => EnvChange(1, VarChar(newName), VarChar(oldName));

        private void EnvChange(byte type, byte[] newValue, byte[] oldValue)
        {
            _out.Write((byte)0xE3);
            _out.Write((ushort)(1 + newValue.Length + oldValue.Length));
            _out.Write(type);
            _out.Write(newValue);
            _out.Write(oldValue);
        }

        private static byte[] VarChar(string value) => new[] { (byte)value.Length }.Concat(Encoding.Unicode.GetBytes(value)).ToArray();

        private static void BVarChar(BinaryWriter writer, string value) => writer.Write(VarChar(value));

        #endregion
    }
}
