/*
 * STAND-IN for SQL Server (not the real server): the in-memory state it answers from. Databases
 * hold assemblies, CLR functions, asymmetric keys and extended properties; the server holds logins
 * and the 'clr enabled' setting. A transaction is a deep copy taken at BEGIN TRANSACTION and put
 * back when the batch fails.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace StandIns.SqlServer
{
    public sealed class StoredAssembly
    {
        public int Id;
        public string Name;
        public byte[] Bytes;
        public string PermissionSet;
        /// <summary>Set once the assembly is loaded: its identity as sys.assemblies.clr_name shows it.</summary>
        public string ClrName;
        public string PublicKey;
    }

    public sealed class ClrFunction
    {
        public int ObjectId;
        public string Name;
        public int AssemblyId;
        public string ClassName;
        public string MethodName;
    }

    public sealed class Login
    {
        public string Name;
        public string Password;
        public string KeyName;
        /// <summary>
        /// Roles are only recorded: no statement here checks the caller's rights before it acts,
        /// unlike SQL Server.
        /// </summary>
        public HashSet<string> Roles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> Permissions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public Login Copy()
        {
            var copy = (Login)MemberwiseClone();
            copy.Roles = new HashSet<string>(Roles, Roles.Comparer);
            copy.Permissions = new HashSet<string>(Permissions, Permissions.Comparer);
            return copy;
        }
    }

    public sealed class Database
    {
        public int Id;
        public string Name;
        public Guid FamilyGuid = Guid.NewGuid();
        public bool Trustworthy;
        public Dictionary<string, StoredAssembly> Assemblies = Map<StoredAssembly>();
        public Dictionary<string, ClrFunction> Functions = Map<ClrFunction>();
        /// <summary>Asymmetric keys by name, each holding the public key it was taken from.</summary>
        public Dictionary<string, string> Keys = Map<string>();
        public Dictionary<string, object> Properties = Map<object>();

        public static Dictionary<string, T> Map<T>(IEnumerable<KeyValuePair<string, T>> items = null)
        {
            var map = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
            foreach (var item in items ?? Enumerable.Empty<KeyValuePair<string, T>>()) map.Add(item.Key, item.Value);
            return map;
        }

        public Database Copy()
        {
            var copy = (Database)MemberwiseClone();
            copy.Assemblies = Map(Assemblies);
            copy.Functions = Map(Functions);
            copy.Keys = Map(Keys);
            copy.Properties = Map(Properties);
            return copy;
        }
    }

    public sealed class Catalog
    {
        public bool ClrEnabled;
        public List<Database> Databases = new List<Database>();
        public Dictionary<string, Login> Logins = Database.Map<Login>();
        /// <summary>
        /// Assemblies and functions both draw ids from this one counter, so a function's object_id
        /// continues the run of assembly ids; SQL Server numbers objects apart from assemblies.
        /// </summary>
        public int NextId = 65536;

        public Catalog(string login, string password, IEnumerable<string> userDatabases, bool clrEnabled)
        {
            ClrEnabled = clrEnabled;
            Logins.Add(login, new Login { Name = login, Password = password, Roles = { "sysadmin" } });
            foreach (var name in new[] { "master", "tempdb", "model", "msdb" }.Concat(userDatabases))
                Databases.Add(new Database { Id = Databases.Count + 1, Name = name });
        }

        private Catalog() { }

        public Database Find(string name) => Databases.FirstOrDefault(d => string.Equals(d.Name, name, StringComparison.OrdinalIgnoreCase));

        public Database Find(int id) => Databases.FirstOrDefault(d => d.Id == id);

        public Catalog Copy()
        {
            return new Catalog
            {
                ClrEnabled = ClrEnabled,
                Databases = Databases.Select(d => d.Copy()).ToList(),
                Logins = Database.Map(Logins.Select(l => new KeyValuePair<string, Login>(l.Key, l.Value.Copy()))),
                NextId = NextId
            };
        }

        public void Restore(Catalog copy)
        {
            ClrEnabled = copy.ClrEnabled;
            Databases = copy.Databases;
            Logins = copy.Logins;
            NextId = copy.NextId;
        }
    }
}
