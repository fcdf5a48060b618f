/*
 * STAND-IN for SQL Server (not the real server): a small T-SQL interpreter for the statements the
 * manager sends. A batch is parsed whole into closures first, then run; the first error stops the
 * batch and rolls back an open transaction. Statements: BEGIN/COMMIT/ROLLBACK TRANSACTION, BEGIN ...
 * END, USE, DECLARE, SET, IF ... ELSE, SELECT (joins, WHERE, ORDER BY, variable assignment) over
 * the system views below, CREATE/ALTER/DROP ASSEMBLY, CREATE/DROP FUNCTION ... EXTERNAL NAME,
 * ALTER DATABASE ... SET TRUSTWORTHY, CREATE/DROP ASYMMETRIC KEY, CREATE/DROP LOGIN, GRANT ...
 * ASSEMBLY and EXEC of sp_addsrvrolemember, sp_addextendedproperty and sp_updateextendedproperty.
 * Anything else fails with an error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace StandIns.SqlServer
{
    public sealed class SqlError : Exception
    {
        public readonly int Number;
        public readonly byte Class;

        public SqlError(int number, byte errorClass, string message, params object[] args) : base(string.Format(message, args))
        {
            Number = number;
            Class = errorClass;
        }
    }

    /// <summary>What statements send back to the client.</summary>
    public interface IResults
    {
        void ResultSet(string[] columns, List<object[]> rows);
        void Done(long? rowCount);
        void Info(int number, string message);
        void DatabaseChanged(string newName, string oldName);
    }

    public sealed class Variable
    {
        public string Type;
        public object Value;
    }

    /// <summary>One connection's state.</summary>
    public sealed class Session
    {
        public int DatabaseId = 1;
        /// <summary>
        /// Variables live in the session and outlast the batch that declared them, so a later batch
        /// can still read them and cannot declare the same name again; in SQL Server a variable
        /// exists only within its batch.
        /// </summary>
        public Dictionary<string, Variable> Variables = Database.Map<Variable>();
        public Catalog Transaction;
        public int TransactionCount;
    }

    public sealed class Interpreter
    {
        private sealed class Token
        {
            public char Kind; // i identifier, q quoted identifier, v variable, s string, n number, x hex, p punctuation
            public string Text;
            public override string ToString() => Text;
        }

        private delegate object Expr(Dictionary<string, object> row);

        private sealed class Query
        {
            public Func<(List<string> Columns, List<Dictionary<string, object>> Rows)> From;
            public Expr Where;
            public List<(string Name, string Variable, Expr Value, bool Star)> Items = new List<(string, string, Expr, bool)>();
            public List<(Expr Value, bool Descending)> OrderBy = new List<(Expr, bool)>();
        }

        private static readonly object Ambiguous = new object();
        private static readonly string[] ServerRoles = { "sysadmin", "serveradmin", "securityadmin", "processadmin", "setupadmin", "bulkadmin", "diskadmin", "dbcreator" };

        private readonly Catalog _catalog;
        private readonly ClrHost _host;
        private readonly Session _session;
        private readonly IResults _results;
        private List<Token> _tokens;
        private int _position;

        public Interpreter(Catalog catalog, ClrHost host, Session session, IResults results)
        {
            _catalog = catalog;
            _host = host;
            _session = session;
            _results = results;
        }

        private Database Current => _catalog.Find(_session.DatabaseId);

        /// <summary>
        /// Runs a batch; an error stops it, rolls back an open transaction and is thrown.
        /// </summary>
        public void Run(string sql)
        {
            try
            {
                _tokens = Tokenize(sql);
                _position = 0;
                var statements = new List<Action>();
                while (Peek() != null)
                {
                    if (!Accept(";")) statements.Add(Statement());
                }
                foreach (var statement in statements) statement();
            }
            catch (SqlError)
            {
                // Any error ends the batch and rolls back an open transaction here; SQL Server,
                // with XACT_ABORT off, ends only the failing statement for many errors, runs the
                // rest of the batch and leaves the transaction open.
                if (_session.Transaction != null) Rollback();
                throw;
            }
            finally
            {
                foreach (var database in _catalog.Databases) _host.Sync(database);
            }
        }

        #region Tokens

        private static List<Token> Tokenize(string sql)
        {
            var tokens = new List<Token>();
            var i = 0;
            while (i < sql.Length)
            {
                var c = sql[i];
                var start = i;
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && At(sql, i + 1, '-')) { while (i < sql.Length && sql[i] != '\n') i++; continue; }
                if (c == '/' && At(sql, i + 1, '*')) { i = sql.IndexOf("*/", i + 2, StringComparison.Ordinal); if (i < 0) throw Syntax("*/"); i += 2; continue; }
                if (c == '\'' || ((c == 'N' || c == 'n') && At(sql, i + 1, '\'')))
                {
                    i = sql.IndexOf('\'', i) + 1;
                    var text = new StringBuilder();
                    while (true)
                    {
                        if (i >= sql.Length) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '{0}'.", text);
                        if (sql[i] == '\'' && At(sql, i + 1, '\'')) { text.Append('\''); i += 2; }
                        else if (sql[i] == '\'') { i++; break; }
                        else text.Append(sql[i++]);
                    }
                    tokens.Add(new Token { Kind = 's', Text = text.ToString() });
                    continue;
                }
                if (c == '[' || c == '"')
                {
                    var close = c == '[' ? ']' : '"';
                    var text = new StringBuilder();
                    i++;
                    while (true)
                    {
                        if (i >= sql.Length) throw new SqlError(105, 15, "Unclosed quotation mark after the character string '{0}'.", text);
                        if (sql[i] == close && At(sql, i + 1, close)) { text.Append(close); i += 2; }
                        else if (sql[i] == close) { i++; break; }
                        else text.Append(sql[i++]);
                    }
                    tokens.Add(new Token { Kind = 'q', Text = text.ToString() });
                    continue;
                }
                if (c == '0' && (At(sql, i + 1, 'x') || At(sql, i + 1, 'X')))
                {
                    i += 2;
                    while (i < sql.Length && Uri.IsHexDigit(sql[i])) i++;
                    tokens.Add(new Token { Kind = 'x', Text = sql.Substring(start + 2, i - start - 2) });
                    continue;
                }
                if (char.IsDigit(c))
                {
                    while (i < sql.Length && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token { Kind = 'n', Text = sql.Substring(start, i - start) });
                    continue;
                }
                if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || "_#$@".IndexOf(sql[i]) >= 0)) i++;
                    tokens.Add(new Token { Kind = c == '@' ? 'v' : 'i', Text = sql.Substring(start, i - start) });
                    continue;
                }
                var pair = i + 1 < sql.Length ? sql.Substring(i, 2) : null;
                if (pair == "<>" || pair == "!=" || pair == "<=" || pair == ">=")
                {
                    tokens.Add(new Token { Kind = 'p', Text = pair });
                    i += 2;
                    continue;
                }
                if ("(),.=<>*;+-".IndexOf(c) < 0) throw Syntax(c.ToString());
                tokens.Add(new Token { Kind = 'p', Text = c.ToString() });
                i++;
            }
            return tokens;
        }

        private static bool At(string text, int index, char c) => index < text.Length && text[index] == c;

        private static SqlError Syntax(string near) => new SqlError(102, 15, "Incorrect syntax near '{0}'.", near);

        private Token Peek(int ahead = 0) => _position + ahead < _tokens.Count ? _tokens[_position + ahead] : null;

        private Token Next() => Peek() != null ? _tokens[_position++] : throw new SqlError(102, 15, "Incorrect syntax near the end of the batch.");

        private bool IsKeyword(Token token, params string[] words) => token != null && token.Kind == 'i' && words.Any(w => string.Equals(w, token.Text, StringComparison.OrdinalIgnoreCase));

        private bool Accept(string text)
        {
            var token = Peek();
            if (token == null || (token.Kind != 'p' && token.Kind != 'i') || !string.Equals(token.Text, text, StringComparison.OrdinalIgnoreCase)) return false;
            _position++;
            return true;
        }

        private void Expect(string text)
        {
            if (!Accept(text)) throw Syntax(Peek()?.Text ?? text);
        }

        private string Keyword()
        {
            var token = Next();
            if (token.Kind != 'i') throw Syntax(token.Text);
            return token.Text.ToUpperInvariant();
        }

        private string Name()
        {
            var token = Next();
            if (token.Kind != 'i' && token.Kind != 'q') throw Syntax(token.Text);
            return token.Text;
        }

        /// <summary>A dotted name such as sys.assemblies or ThinkHighlight.SqlClr.HitHighlight.</summary>
        private List<string> DottedName()
        {
            var parts = new List<string> { Name() };
            while (Accept(".")) parts.Add(Name());
            return parts;
        }

        private string Variable()
        {
            var token = Next();
            if (token.Kind != 'v') throw Syntax(token.Text);
            return token.Text;
        }

        private byte[] Hex()
        {
            var token = Next();
            if (token.Kind != 'x') throw Syntax(token.Text);
            var bytes = new byte[token.Text.Length / 2];
            for (var i = 0; i < bytes.Length; i++) bytes[i] = byte.Parse(token.Text.Substring(i * 2, 2), NumberStyles.HexNumber);
            return bytes;
        }

        #endregion

        #region Statements

        private Action Statement()
        {
            var keyword = Keyword();
            switch (keyword)
            {
                case "BEGIN":
                    if (Accept("TRANSACTION") || Accept("TRAN")) return BeginTransaction;
                    var block = new List<Action>();
                    while (!Accept("END"))
                    {
                        if (!Accept(";")) block.Add(Statement());
                    }
                    return () => block.ForEach(s => s());
                case "COMMIT":
                    if (!Accept("TRANSACTION")) Accept("TRAN");
                    return Commit;
                case "ROLLBACK":
                    if (!Accept("TRANSACTION")) Accept("TRAN");
                    return () =>
                    {
                        if (_session.Transaction == null) throw new SqlError(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
                        Rollback();
                    };
                case "USE":
                    var databaseName = Name();
                    return () => Use(databaseName);
                case "DECLARE":
                    var declared = new List<(string, string)>();
                    do declared.Add((Variable(), TypeName())); while (Accept(","));
                    return () =>
                    {
                        foreach (var (name, type) in declared)
                        {
                            // A repeated declaration is caught only when this statement runs,
                            // after earlier statements of the batch have taken effect; SQL Server
                            // rejects it while compiling the batch, before anything runs.
                            if (_session.Variables.ContainsKey(name)) throw new SqlError(134, 15, "The variable name '{0}' has already been declared. Variable names must be unique within a query batch or stored procedure.", name);
                            _session.Variables.Add(name, new Variable { Type = type });
                        }
                    };
                case "SET":
                    var target = Variable();
                    Expect("=");
                    var value = Value();
                    return () => Assign(target, value(null));
                case "IF":
                    var condition = Condition();
                    var then = Statement();
                    Accept(";");
                    var otherwise = IsKeyword(Peek(), "ELSE") && Accept("ELSE") ? Statement() : null;
                    return () =>
                    {
                        if (Equals(condition(null), true)) then();
                        else otherwise?.Invoke();
                    };
                case "SELECT":
                    var query = Select();
                    return () => RunSelect(query);
                case "CREATE":
                case "ALTER":
                case "DROP":
                    return Definition(keyword);
                case "GRANT":
                    return Grant();
                case "EXEC":
                case "EXECUTE":
                    return Execute();
                default:
                    throw new SqlError(2812, 16, "The SQL Server stand-in does not support '{0}'.", keyword);
            }
        }

        private string TypeName()
        {
            var type = Name().ToLowerInvariant();
            if (Accept("("))
            {
                while (!Accept(")")) Next();
            }
            return type;
        }

        private void BeginTransaction()
        {
            if (_session.TransactionCount++ == 0) _session.Transaction = _catalog.Copy();
        }

        private void Commit()
        {
            if (_session.TransactionCount == 0) throw new SqlError(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--_session.TransactionCount == 0) _session.Transaction = null;
        }

        private void Rollback()
        {
            _catalog.Restore(_session.Transaction);
            _session.Transaction = null;
            _session.TransactionCount = 0;
        }

        private void Use(string name)
        {
            var database = _catalog.Find(name) ?? throw new SqlError(911, 16, "Database '{0}' does not exist. Make sure that the name is entered correctly.", name);
            var old = Current.Name;
            _session.DatabaseId = database.Id;
            _results.DatabaseChanged(database.Name, old);
            _results.Info(5701, string.Format("Changed database context to '{0}'.", database.Name));
        }

        private void Assign(string name, object value)
        {
            if (!_session.Variables.TryGetValue(name, out var variable)) throw new SqlError(137, 15, "Must declare the scalar variable \"{0}\".", name);
            // Only bit and int targets convert the value; any other declared type keeps the value
            // as it comes, while SQL Server converts it to the variable's type, such as an int set
            // into an nvarchar variable becoming text.
            if (value != null && variable.Type == "bit") value = Convert.ToBoolean(value) ? 1 : 0;
            else if (value != null && variable.Type == "int") value = Convert.ToInt32(value, CultureInfo.InvariantCulture);
            variable.Value = value;
        }

        private Action Definition(string verb)
        {
            var what = Keyword();
            if (what == "ASYMMETRIC")
            {
                Expect("KEY");
                var key = Name();
                if (verb == "DROP") return () => DropKey(key);
                if (verb != "CREATE") throw Syntax(key);
                Expect("FROM");
                Expect("ASSEMBLY");
                var assembly = Name();
                return () => CreateKey(key, assembly);
            }
            switch (verb + " " + what)
            {
                case "CREATE ASSEMBLY":
                case "ALTER ASSEMBLY":
                    var name = Name();
                    // The owner named after AUTHORIZATION is read and not stored; no assembly here
                    // has an owner.
                    if (Accept("AUTHORIZATION")) Name();
                    Expect("FROM");
                    var image = Hex();
                    var permissionSet = "SAFE";
                    if (Accept("WITH"))
                    {
                        Expect("PERMISSION_SET");
                        Expect("=");
                        permissionSet = Keyword();
                    }
                    if (verb == "CREATE") return () => CreateAssembly(name, image, permissionSet);
                    return () => AlterAssembly(name, image, permissionSet);
                case "DROP ASSEMBLY":
                    var dropped = Name();
                    return () => DropAssembly(dropped);
                case "CREATE FUNCTION":
                    var function = Name();
                    while (!(IsKeyword(Peek(), "AS") && IsKeyword(Peek(1), "EXTERNAL"))) Next();
                    Next();
                    Next();
                    Expect("NAME");
                    var external = DottedName();
                    if (external.Count != 3) throw Syntax(string.Join(".", external));
                    return () => CreateFunction(function, external[0], external[1], external[2]);
                case "DROP FUNCTION":
                    var droppedFunction = Name();
                    return () => DropFunction(droppedFunction);
                case "ALTER DATABASE":
                    var database = Name();
                    Expect("SET");
                    Expect("TRUSTWORTHY");
                    var on = Keyword() == "ON";
                    return () => (_catalog.Find(database) ?? throw new SqlError(911, 16, "Database '{0}' does not exist. Make sure that the name is entered correctly.", database)).Trustworthy = on;
                case "CREATE LOGIN":
                    var login = Name();
                    Expect("FROM");
                    Expect("ASYMMETRIC");
                    Expect("KEY");
                    var loginKey = Name();
                    return () => CreateLogin(login, loginKey);
                case "DROP LOGIN":
                    var droppedLogin = Name();
                    return () =>
                    {
                        if (!_catalog.Logins.Remove(droppedLogin)) throw new SqlError(15151, 16, "Cannot drop the login '{0}', because it does not exist or you do not have permission.", droppedLogin);
                    };
                default:
                    throw new SqlError(2812, 16, "The SQL Server stand-in does not support '{0} {1}'.", verb, what);
            }
        }

        private void CreateAssembly(string name, byte[] image, string permissionSet)
        {
            var database = Current;
            if (database.Assemblies.ContainsKey(name)) throw new SqlError(6246, 16, "Assembly \"{0}\" already exists in database \"{1}\".", name, database.Name);
            var assembly = new StoredAssembly { Id = _catalog.NextId++, Name = name, Bytes = image, PermissionSet = permissionSet };
            database.Assemblies.Add(name, assembly);
            try
            {
                Load(database, "CREATE", assembly);
            }
            catch
            {
                database.Assemblies.Remove(name);
                throw;
            }
        }

        private void AlterAssembly(string name, byte[] image, string permissionSet)
        {
            var database = Current;
            if (!database.Assemblies.TryGetValue(name, out var old)) throw new SqlError(15151, 16, "Cannot alter the assembly '{0}', because it does not exist or you do not have permission.", name);
            var assembly = new StoredAssembly { Id = old.Id, Name = name, Bytes = image, PermissionSet = permissionSet };
            database.Assemblies[name] = assembly;
            try
            {
                Load(database, "ALTER", assembly);
                if (assembly.ClrName.Split(',')[0] != old.ClrName.Split(',')[0] || assembly.PublicKey != old.PublicKey)
                    throw new SqlError(6509, 16, "ALTER ASSEMBLY failed because the identity of the new assembly does not match that of assembly '{0}'.", name);
            }
            catch
            {
                database.Assemblies[name] = old;
                throw;
            }
        }

        /// <summary>
        /// Loads the assembly into the database's domain and checks that its permission set is
        /// authorized: by TRUSTWORTHY, or by a login from an asymmetric key of the same public key
        /// holding the matching permission.
        /// </summary>
        private void Load(Database database, string verb, StoredAssembly assembly)
        {
            try
            {
                _host.Sync(database);
            }
            catch (Exception exception) when (!(exception is SqlError))
            {
                throw new SqlError(6218, 16, "{0} ASSEMBLY for assembly '{1}' failed because the image could not be loaded: {2}", verb, assembly.Name, exception.Message);
            }
            // TRUSTWORTHY alone authorizes an UNSAFE or EXTERNAL_ACCESS assembly here; SQL Server
            // also requires the database owner to hold the matching permission, as the error text
            // below says.
            if (assembly.PermissionSet == "SAFE" || database.Trustworthy) return;
            var permission = assembly.PermissionSet == "UNSAFE" ? "UNSAFE ASSEMBLY" : "EXTERNAL ACCESS ASSEMBLY";
            var master = _catalog.Find("master");
            // Only logins made from asymmetric keys in master count here; SQL Server also accepts
            // a login made from a certificate the assembly is signed with.
            if (assembly.PublicKey.Length > 0 && _catalog.Logins.Values.Any(l => l.KeyName != null && master.Keys.TryGetValue(l.KeyName, out var key) && key == assembly.PublicKey && l.Permissions.Contains(permission))) return;
            throw new SqlError(10327, 14, "{0} ASSEMBLY for assembly '{1}' failed because assembly '{1}' is not authorized for PERMISSION_SET = {2}. The assembly is authorized when either of the following is true: the database owner (DBO) has {3} permission and the database has the TRUSTWORTHY database property on; or the assembly is signed with a certificate or an asymmetric key that has a corresponding login with {3} permission.", verb, assembly.Name, assembly.PermissionSet, permission);
        }

        private void DropAssembly(string name)
        {
            var database = Current;
            if (!database.Assemblies.TryGetValue(name, out var assembly)) throw new SqlError(15151, 16, "Cannot drop the assembly '{0}', because it does not exist or you do not have permission.", name);
            var bound = database.Functions.Values.FirstOrDefault(f => f.AssemblyId == assembly.Id);
            if (bound != null) throw new SqlError(6590, 16, "DROP ASSEMBLY failed because '{0}' is referenced by object '{1}'.", name, bound.Name);
            database.Assemblies.Remove(name);
        }

        private void CreateFunction(string name, string assemblyName, string className, string methodName)
        {
            var database = Current;
            if (database.Functions.ContainsKey(name)) throw new SqlError(2714, 16, "There is already an object named '{0}' in the database.", name);
            if (!database.Assemblies.TryGetValue(assemblyName, out var assembly)) throw new SqlError(6528, 16, "Assembly '{0}' was not found in the SQL catalog of database '{1}'.", assemblyName, database.Name);
            _host.Sync(database);
            if (!_host.HasPublicStaticMethod(database, assemblyName, className, methodName))
                throw new SqlError(6505, 16, "Could not find a public static method '{0}' of type '{1}' in assembly '{2}'.", methodName, className, assemblyName);
            database.Functions.Add(name, new ClrFunction { ObjectId = _catalog.NextId++, Name = name, AssemblyId = assembly.Id, ClassName = className, MethodName = methodName });
        }

        private void DropFunction(string name)
        {
            if (!Current.Functions.Remove(name)) throw new SqlError(3701, 11, "Cannot drop the function '{0}', because it does not exist or you do not have permission.", name);
        }

        private void CreateKey(string name, string assemblyName)
        {
            var database = Current;
            if (database.Keys.ContainsKey(name)) throw new SqlError(15282, 16, "A key with name '{0}' or user defined unique identifier already exists or you do not have permissions to create it.", name);
            if (!database.Assemblies.TryGetValue(assemblyName, out var assembly)) throw new SqlError(15151, 16, "Cannot find the assembly '{0}', because it does not exist or you do not have permission.", assemblyName);
            if (assembly.PublicKey.Length == 0) throw new SqlError(15208, 16, "The certificate, asymmetric key, or private key file is not valid or does not exist; or you do not have permissions for it. Assembly '{0}' has no strong name.", assemblyName);
            database.Keys.Add(name, assembly.PublicKey);
        }

        private void DropKey(string name)
        {
            var database = Current;
            if (!database.Keys.ContainsKey(name)) throw new SqlError(15151, 16, "Cannot drop the asymmetric key '{0}', because it does not exist or you do not have permission.", name);
            var login = database.Name == "master" ? _catalog.Logins.Values.FirstOrDefault(l => string.Equals(l.KeyName, name, StringComparison.OrdinalIgnoreCase)) : null;
            if (login != null) throw new SqlError(15580, 16, "Cannot drop asymmetric key '{0}' because there is a login mapped to it ('{1}').", name, login.Name);
            database.Keys.Remove(name);
        }

        private void CreateLogin(string name, string keyName)
        {
            if (_catalog.Logins.ContainsKey(name)) throw new SqlError(15025, 16, "The server principal '{0}' already exists.", name);
            if (!_catalog.Find("master").Keys.ContainsKey(keyName)) throw new SqlError(15151, 16, "Cannot find the asymmetric key '{0}', because it does not exist or you do not have permission.", keyName);
            _catalog.Logins.Add(name, new Login { Name = name, KeyName = keyName });
        }

        private Action Grant()
        {
            var words = new List<string>();
            while (!Accept("TO")) words.Add(Keyword());
            var permission = string.Join(" ", words);
            var login = Name();
            if (permission != "UNSAFE ASSEMBLY" && permission != "EXTERNAL ACCESS ASSEMBLY") throw new SqlError(2812, 16, "The SQL Server stand-in does not support GRANT {0}.", permission);
            return () =>
            {
                if (Current.Name != "master") throw new SqlError(4621, 16, "Permissions at the server scope can only be granted when the current database is master");
                if (!_catalog.Logins.TryGetValue(login, out var grantee)) throw new SqlError(15151, 16, "Cannot find the login '{0}', because it does not exist or you do not have permission.", login);
                grantee.Permissions.Add(permission);
            };
        }

        private Action Execute()
        {
            var procedure = DottedName();
            var name = procedure.Last().ToLowerInvariant();
            if (procedure.Count > 1 && !string.Equals(procedure[procedure.Count - 2], "sys", StringComparison.OrdinalIgnoreCase)) name = string.Join(".", procedure);
            var order = name == "sp_addsrvrolemember" ? new[] { "@loginame", "@rolename" } : new[] { "@name", "@value", "@level0type", "@level0name" };
            var arguments = new List<(string Name, Expr Value)>();
            while (Peek() != null && Peek().Kind != 'p' && !IsKeyword(Peek(), "ELSE", "END", "COMMIT", "IF"))
            {
                var parameter = Peek().Kind == 'v' && Peek(1)?.Text == "=" ? Variable() : order[Math.Min(arguments.Count, order.Length - 1)];
                Accept("=");
                arguments.Add((parameter, Value()));
                if (!Accept(",")) break;
            }
            return () =>
            {
                var values = Database.Map(arguments.Select(a => new KeyValuePair<string, object>(a.Name, a.Value(null))));
                values.TryGetValue(order[0], out var first);
                values.TryGetValue(order[1], out var second);
                switch (name)
                {
                    case "sp_addsrvrolemember":
                        if (!_catalog.Logins.TryGetValue((string)first ?? "", out var login)) throw new SqlError(15007, 16, "'{0}' is not a valid login or you do not have permission.", first);
                        if (!ServerRoles.Contains((string)second, StringComparer.OrdinalIgnoreCase)) throw new SqlError(15402, 16, "'{0}' is not a fixed server role.", second);
                        login.Roles.Add((string)second);
                        break;
                    // The level arguments are read but never used: every extended property lands
                    // on the current database itself, whereas SQL Server attaches it to the schema
                    // or object those levels name.
                    case "sp_addextendedproperty":
                        if (Current.Properties.ContainsKey((string)first)) throw new SqlError(15233, 16, "Property cannot be added. Property '{0}' already exists for 'object specified'.", first);
                        Current.Properties.Add((string)first, second);
                        break;
                    case "sp_updateextendedproperty":
                        if (!Current.Properties.ContainsKey((string)first)) throw new SqlError(15217, 16, "Property cannot be updated or deleted. Property '{0}' does not exist for 'object specified'.", first);
                        Current.Properties[(string)first] = second;
                        break;
                    default:
                        throw new SqlError(2812, 16, "Could not find stored procedure '{0}'.", string.Join(".", procedure));
                }
            };
        }

        #endregion

        #region SELECT

        private Query Select()
        {
            var query = new Query();
            do
            {
                if (Accept("*"))
                {
                    query.Items.Add((null, null, null, true));
                    continue;
                }
                if (Peek().Kind == 'v' && Peek(1)?.Text == "=")
                {
                    var variable = Variable();
                    Next();
                    query.Items.Add((null, variable, Value(), false));
                    continue;
                }
                var value = Value();
                var last = _tokens[_position - 1];
                var name = Accept("AS") ? Name() : last.Kind == 'i' || last.Kind == 'q' ? last.Text : "";
                query.Items.Add((name, null, value, false));
            }
            while (Accept(","));

            if (Accept("FROM")) query.From = Sources();
            if (Accept("WHERE")) query.Where = Condition();
            if (IsKeyword(Peek(), "ORDER"))
            {
                Next();
                Expect("BY");
                do
                {
                    var value = Value();
                    var descending = Accept("DESC");
                    if (!descending) Accept("ASC");
                    query.OrderBy.Add((value, descending));
                }
                while (Accept(","));
            }
            return query;
        }

        private (List<string> Columns, List<object[]> Rows) Evaluate(Query query)
        {
            var (columns, rows) = query.From != null ? query.From() : (new List<string>(), new List<Dictionary<string, object>> { new Dictionary<string, object>() });
            if (query.Where != null) rows = rows.Where(r => Equals(query.Where(r), true)).ToList();
            foreach (var (value, descending) in Enumerable.Reverse(query.OrderBy))
            {
                // A NULL sort key compares as equal to every value here, so rows with NULL are not
                // gathered first as SQL Server does in ascending order.
                var comparer = Comparer<Dictionary<string, object>>.Create((a, b) => Compare(value(a), value(b)) ?? 0);
                rows = descending ? rows.OrderByDescending(r => r, comparer).ToList() : rows.OrderBy(r => r, comparer).ToList();
            }

            var names = new List<string>();
            foreach (var item in query.Items)
            {
                if (item.Star) names.AddRange(columns.Select(c => c.Substring(c.LastIndexOf('.') + 1)));
                else names.Add(item.Name);
            }
            var values = rows.Select(row => query.Items.SelectMany(item => item.Star ? columns.Select(c => row[c]) : new[] { item.Value(row) }).ToArray()).ToList();
            return (names, values);
        }

        private void RunSelect(Query query)
        {
            var (names, rows) = Evaluate(query);
            if (query.Items.Any(i => i.Variable != null))
            {
                if (query.Items.Any(i => i.Variable == null)) throw new SqlError(141, 15, "A SELECT statement that assigns a value to a variable must not be combined with data-retrieval operations.");
                foreach (var row in rows)
                    for (var i = 0; i < row.Length; i++) Assign(query.Items[i].Variable, row[i]);
            }
            else
            {
                _results.ResultSet(names.ToArray(), rows);
            }
            _results.Done(rows.Count);
        }

        /// <summary>
        /// FROM with INNER and LEFT OUTER joins. Each row maps table.column, alias.column and, where
        /// unique, the bare column name to its value.
        /// </summary>
        private Func<(List<string>, List<Dictionary<string, object>>)> Sources()
        {
            var first = Source();
            var joins = new List<(Func<(List<string>, List<Dictionary<string, object>>)> Source, Expr On, bool Outer)>();
            while (true)
            {
                var outer = false;
                if (Accept("LEFT")) { Accept("OUTER"); outer = true; }
                else Accept("INNER");
                if (!Accept("JOIN")) break;
                var source = Source();
                Expect("ON");
                joins.Add((source, Condition(), outer));
            }
            return () =>
            {
                var (columns, rows) = first();
                foreach (var join in joins)
                {
                    var (joinColumns, joinRows) = join.Source();
                    var joined = new List<Dictionary<string, object>>();
                    foreach (var row in rows)
                    {
                        var matched = false;
                        foreach (var joinRow in joinRows)
                        {
                            var merged = Merge(row, joinRow);
                            if (!Equals(join.On(merged), true)) continue;
                            joined.Add(merged);
                            matched = true;
                        }
                        if (!matched && join.Outer) joined.Add(Merge(row, joinColumns.ToDictionary(c => c, c => (object)null)));
                    }
                    columns = columns.Concat(joinColumns).ToList();
                    rows = joined;
                }
                return (columns, rows);
            };
        }

        private static Dictionary<string, object> Merge(Dictionary<string, object> left, Dictionary<string, object> right)
        {
            var merged = new Dictionary<string, object>(left, StringComparer.OrdinalIgnoreCase);
            foreach (var pair in right)
                merged[pair.Key] = merged.ContainsKey(pair.Key) && pair.Key.IndexOf('.') < 0 ? Ambiguous : pair.Value;
            return merged;
        }

        private Func<(List<string>, List<Dictionary<string, object>>)> Source()
        {
            var name = DottedName();
            List<Expr> arguments = null;
            if (Accept("("))
            {
                arguments = new List<Expr>();
                if (!Accept(")"))
                {
                    do arguments.Add(Value()); while (Accept(","));
                    Expect(")");
                }
            }
            string alias = null;
            if (Accept("AS") || (Peek()?.Kind == 'i' && !IsKeyword(Peek(), "WHERE", "INNER", "LEFT", "JOIN", "ON", "ORDER", "GROUP", "ELSE", "END", "IF", "SELECT", "BEGIN", "COMMIT")))
                alias = Name();
            var qualified = string.Join(".", name);
            var prefixes = alias != null ? new[] { alias } : name.Count > 1 ? new[] { qualified, name.Last() } : new[] { qualified };
            return () =>
            {
                var (columns, rows) = View(name, arguments?.Select(a => a(null)).ToList());
                var table = rows.Select(values =>
                {
                    var row = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                    for (var i = 0; i < columns.Length; i++)
                    {
                        row[columns[i]] = values[i];
                        foreach (var prefix in prefixes) row[prefix + "." + columns[i]] = values[i];
                    }
                    return row;
                }).ToList();
                return (columns.Select(c => prefixes[0] + "." + c).ToList(), table);
            };
        }

        #endregion

        #region Expressions

        private Expr Condition()
        {
            var left = AndCondition();
            while (Accept("OR"))
            {
                var l = left;
                var right = AndCondition();
                left = row => Equals(l(row), true) || Equals(right(row), true) ? true : l(row) == null || right(row) == null ? null : (object)false;
            }
            return left;
        }

        private Expr AndCondition()
        {
            var left = NotCondition();
            while (Accept("AND"))
            {
                var l = left;
                var right = NotCondition();
                left = row => Equals(l(row), false) || Equals(right(row), false) ? false : l(row) == null || right(row) == null ? null : (object)true;
            }
            return left;
        }

        private Expr NotCondition()
        {
            if (Accept("NOT"))
            {
                var inner = NotCondition();
                return row => inner(row) is bool b ? !b : (object)null;
            }
            if (Accept("EXISTS"))
            {
                Expect("(");
                Expect("SELECT");
                var query = Select();
                Expect(")");
                // The subquery runs without the outer row, so it cannot refer to the outer query's
                // columns as a correlated EXISTS in SQL Server can, and it gives the same answer
                // for every row.
                return row => Evaluate(query).Rows.Count > 0;
            }
            if (Peek()?.Text == "(" && Peek().Kind == 'p')
            {
                Next();
                var inner = Condition();
                Expect(")");
                return inner;
            }
            var left = Value();
            if (Accept("IS"))
            {
                var not = Accept("NOT");
                Expect("NULL");
                return row => (left(row) == null) != not;
            }
            var negate = Accept("NOT");
            if (Accept("IN"))
            {
                Expect("(");
                var list = new List<Expr>();
                do list.Add(Value()); while (Accept(","));
                Expect(")");
                return row =>
                {
                    var value = left(row);
                    if (value == null) return null;
                    // A NULL in the list gives false rather than UNKNOWN when nothing matches: 1
                    // IN (2, NULL) is false and 1 NOT IN (2, NULL) is true here, while SQL Server
                    // yields NULL for both, so NOT IN drops that row there.
                    return list.Any(item => Compare(value, item(row)) == 0) != negate;
                };
            }
            if (negate) throw Syntax("NOT");
            var op = Peek()?.Kind == 'p' ? Peek().Text : null;
            if (op == "=" || op == "<>" || op == "!=" || op == "<" || op == ">" || op == "<=" || op == ">=")
            {
                Next();
                var right = Value();
                return row =>
                {
                    var result = Compare(left(row), right(row));
                    if (result == null) return null;
                    switch (op)
                    {
                        case "=": return result == 0;
                        case "<": return result < 0;
                        case ">": return result > 0;
                        case "<=": return result <= 0;
                        case ">=": return result >= 0;
                        default: return result != 0;
                    }
                };
            }
            return left;
        }

        private Expr Value()
        {
            var token = Next();
            switch (token.Kind)
            {
                case 's':
                    return row => token.Text;
                case 'n':
                    // An integer literal past the int range becomes a long here; SQL Server types
                    // it as decimal.
                    var number = token.Text.Contains(".") ? (object)decimal.Parse(token.Text, CultureInfo.InvariantCulture) : long.Parse(token.Text, CultureInfo.InvariantCulture) is var l && l <= int.MaxValue ? (object)(int)l : l;
                    return row => number;
                case 'x':
                    _position--;
                    var bytes = Hex();
                    return row => bytes;
                case 'v':
                    return row => _session.Variables.TryGetValue(token.Text, out var variable) ? variable.Value : throw new SqlError(137, 15, "Must declare the scalar variable \"{0}\".", token.Text);
                case 'p':
                    if (token.Text == "-")
                    {
                        var negated = Value();
                        // Negation always yields a decimal, so -1 is decimal here though SQL
                        // Server keeps it int.
                        return row => -Convert.ToDecimal(negated(row), CultureInfo.InvariantCulture);
                    }
                    throw Syntax(token.Text);
            }
            if (token.Kind == 'i' && string.Equals(token.Text, "NULL", StringComparison.OrdinalIgnoreCase)) return row => null;
            _position--;
            var name = DottedName();
            if (Accept("("))
            {
                var arguments = new List<Expr>();
                if (!Accept(")"))
                {
                    do arguments.Add(Value()); while (Accept(","));
                    Expect(")");
                }
                var function = string.Join(".", name).ToUpperInvariant();
                if (function != "DB_ID") throw new SqlError(195, 15, "'{0}' is not a recognized built-in function name.", string.Join(".", name));
                return row =>
                {
                    if (arguments.Count == 0) return _session.DatabaseId;
                    var argument = arguments[0](row);
                    return argument == null ? null : (object)_catalog.Find(argument.ToString())?.Id;
                };
            }
            var column = string.Join(".", name);
            return row =>
            {
                if (row == null || !row.TryGetValue(column, out var value)) throw new SqlError(207, 16, "Invalid column name '{0}'.", column);
                if (value == Ambiguous) throw new SqlError(209, 16, "Ambiguous column name '{0}'.", column);
                return value;
            };
        }

        /// <summary>
        /// SQL comparison: null when either side is NULL; strings compare case-insensitively, and
        /// a string compared with a number is converted to a number.
        /// </summary>
        private static int? Compare(object left, object right)
        {
            if (left == null || right == null) return null;
            // Strings compare ordinally, ignoring case only, where SQL Server uses a collation;
            // trailing spaces count here, so 'a' = 'a ' is false, though SQL Server pads the
            // shorter string and finds them equal.
            if (left is string a && right is string b) return string.Compare(a, b, StringComparison.OrdinalIgnoreCase);
            // uniqueidentifier order follows Guid.CompareTo here, which differs from the byte
            // order SQL Server sorts by; equality is the same.
            if (left is Guid || right is Guid) return (left is Guid g ? g : new Guid(left.ToString())).CompareTo(right is Guid h ? h : new Guid(right.ToString()));
            if (left is DateTime x && right is DateTime y) return x.CompareTo(y);
            return Convert.ToDecimal(left, CultureInfo.InvariantCulture).CompareTo(Convert.ToDecimal(right, CultureInfo.InvariantCulture));
        }

        #endregion

        #region System views

        /// <summary>
        /// Each view returns only the columns listed below, far fewer than SQL Server's, so a query
        /// naming any other column fails with error 207.
        /// </summary>
        private (string[] Columns, List<object[]> Rows) View(List<string> name, List<object> arguments)
        {
            var qualified = string.Join(".", name).ToLowerInvariant();
            // With the master prefix dropped, master.sys.assemblies, master.sys.asymmetric_keys
            // and master.sys.fn_listextendedproperty read the current database rather than master
            // as in SQL Server.
            if (qualified.StartsWith("master.sys.") || qualified.StartsWith("master.dbo.")) qualified = qualified.Substring(7);
            var database = Current;
            switch (qualified)
            {
                case "sys.configurations":
                    // Only the 'clr enabled' row exists; SQL Server lists every configuration
                    // option.
                    return (new[] { "configuration_id", "name", "value" }, new List<object[]> { new object[] { 1562, "clr enabled", _catalog.ClrEnabled ? 1 : 0 } });
                case "sys.databases":
                    return (new[] { "name", "database_id", "is_trustworthy_on" }, _catalog.Databases.Select(d => new object[] { d.Name, d.Id, d.Trustworthy ? 1 : 0 }).ToList());
                case "sys.database_recovery_status":
                    return (new[] { "database_id", "family_guid" }, _catalog.Databases.Select(d => new object[] { d.Id, d.FamilyGuid }).ToList());
                case "sys.assemblies":
                    return (new[] { "name", "assembly_id", "clr_name", "permission_set_desc" }, database.Assemblies.Values.Select(a => new object[] { a.Name, a.Id, a.ClrName, a.PermissionSet + "_ACCESS" }).ToList());
                case "sys.assembly_modules":
                    return (new[] { "object_id", "assembly_id", "assembly_class", "assembly_method" }, database.Functions.Values.Select(f => new object[] { f.ObjectId, f.AssemblyId, f.ClassName, f.MethodName }).ToList());
                case "sys.asymmetric_keys":
                    // public_key is the key as hex text, where SQL Server gives varbinary bytes.
                    return (new[] { "name", "public_key" }, database.Keys.Select(k => new object[] { k.Key, k.Value }).ToList());
                case "sys.syslogins":
                case "sys.server_principals":
                    // Only logins are listed; SQL Server's server_principals also holds the fixed
                    // server roles and other principal types.
                    return (new[] { "name" }, _catalog.Logins.Keys.Select(l => new object[] { l }).ToList());
                case "sys.dm_clr_properties":
                    return (new[] { "name", "value" }, new List<object[]>
                    {
                        new object[] { "directory", RuntimeEnvironment.GetRuntimeDirectory() },
                        new object[] { "version", RuntimeEnvironment.GetSystemVersion() },
                        new object[] { "state", _host.Initialized ? "CLR is initialized" : "Mscoree is loaded" }
                    });
                case "sys.dm_clr_appdomains":
                    return (new[] { "appdomain_address", "appdomain_id", "appdomain_name", "creation_time", "db_id", "user_id", "state", "strong_refcount", "weak_refcount", "cost", "value" },
                        _host.Domains.Select(d => new object[] { d.Address, d.AppDomain.Id, d.AppDomain.FriendlyName, d.Created, d.DatabaseId, 1, "E_APPDOMAIN_SHARED", 1, d.Loaded.Count, d.Loaded.Sum(l => l.Assembly.Bytes.Length), d.Loaded.Count }).ToList());
                case "sys.dm_clr_loaded_assemblies":
                    return (new[] { "assembly_id", "appdomain_address", "load_time" }, _host.Domains.SelectMany(d => d.Loaded.Select(l => new object[] { l.Assembly.Id, d.Address, l.LoadTime })).ToList());
                case "fn_listextendedproperty":
                case "sys.fn_listextendedproperty":
                    if (arguments == null || arguments.Count != 7) throw new SqlError(216, 16, "Parameters were not supplied for the function 'fn_listextendedproperty'.");
                    // A non-NULL level0type gives no rows, since properties exist only at database
                    // level here, and objtype and objname are always NULL.
                    var rows = arguments[1] != null ? new List<object[]>() : database.Properties
                        .Where(p => arguments[0] == null || string.Equals(p.Key, (string)arguments[0], StringComparison.OrdinalIgnoreCase))
                        .Select(p => new object[] { null, null, p.Key, p.Value }).ToList();
                    return (new[] { "objtype", "objname", "name", "value" }, rows);
                default:
                    throw new SqlError(208, 16, "Invalid object name '{0}'.", string.Join(".", name));
            }
        }

        #endregion
    }
}
