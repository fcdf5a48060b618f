/*
 * STAND-IN for SQL Server (not the real server): its CLR hosting. As SQL Server does, each
 * database that holds assemblies gets an application domain of its own, named db.dbo[runtime].N,
 * into which its assemblies are really loaded; changing or dropping an assembly unloads the domain
 * and loads what remains into a new one. sys.dm_clr_* are read from here.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace StandIns.SqlServer
{
    /// <summary>
    /// Lives in a database's application domain and loads assemblies there.
    /// </summary>
    public sealed class AssemblyLoader : MarshalByRefObject
    {
        private readonly Dictionary<string, Assembly> _assemblies = new Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Loads the image and returns its clr_name and its public key in hex (empty without a strong name).
        /// </summary>
        public string[] Load(string name, byte[] image)
        {
            var assembly = Assembly.Load(image);
            _assemblies[name] = assembly;
            var identity = assembly.GetName();
            assembly.ManifestModule.GetPEKind(out var kinds, out var machine);
            var architecture = machine == ImageFileMachine.AMD64 ? "amd64"
                : (kinds & PortableExecutableKinds.Required32Bit) != 0 ? "x86"
                : machine == ImageFileMachine.IA64 ? "ia64" : "msil";
            var token = identity.GetPublicKeyToken();
            var clrName = string.Format("{0}, version={1}, culture={2}, publickeytoken={3}, processorarchitecture={4}",
                identity.Name, identity.Version, string.IsNullOrEmpty(identity.CultureName) ? "neutral" : identity.CultureName,
                token == null || token.Length == 0 ? "null" : Hex(token), architecture);
            return new[] { clrName.ToLowerInvariant(), Hex(identity.GetPublicKey() ?? new byte[0]) };
        }

        public bool HasPublicStaticMethod(string assemblyName, string className, string methodName)
        {
            var type = _assemblies[assemblyName].GetType(className, false, true);
            return type != null && type.IsPublic && type.GetMethod(methodName, BindingFlags.Public | BindingFlags.Static | BindingFlags.IgnoreCase) != null;
        }

        private static string Hex(byte[] bytes) => string.Concat(bytes.Select(b => b.ToString("x2")));

        public override object InitializeLifetimeService() => null;
    }

    public sealed class ClrHost
    {
        public sealed class Domain
        {
            public AppDomain AppDomain;
            public AssemblyLoader Loader;
            public int DatabaseId;
            public DateTime Created;
            public List<(StoredAssembly Assembly, DateTime LoadTime)> Loaded = new List<(StoredAssembly, DateTime)>();
            public string Address => "0x" + AppDomain.Id.ToString("x16");
        }

        private readonly Dictionary<int, Domain> _domains = new Dictionary<int, Domain>();
        private int _created;

        public IEnumerable<Domain> Domains => _domains.Values;

        public bool Initialized => _created > 0;

        /// <summary>
        /// Makes the database's domain hold exactly its assemblies, unloading it when they changed.
        /// </summary>
        public void Sync(Database database)
        {
            var wanted = database.Assemblies.Values.OrderBy(a => a.Id).ToList();
            if (_domains.TryGetValue(database.Id, out var domain))
            {
                if (domain.Loaded.Select(l => l.Assembly).SequenceEqual(wanted)) return;
                _domains.Remove(database.Id);
                AppDomain.Unload(domain.AppDomain);
            }
            if (wanted.Count == 0) return;

            var setup = new AppDomainSetup { ApplicationBase = Path.GetDirectoryName(typeof(ClrHost).Assembly.Location) };
            var appDomain = AppDomain.CreateDomain(database.Name + ".dbo[runtime]." + ++_created, null, setup);
            domain = new Domain
            {
                AppDomain = appDomain,
                Loader = (AssemblyLoader)appDomain.CreateInstanceAndUnwrap(typeof(AssemblyLoader).Assembly.FullName, typeof(AssemblyLoader).FullName),
                DatabaseId = database.Id,
                Created = DateTime.Now
            };
            _domains.Add(database.Id, domain);
            foreach (var assembly in wanted)
            {
                var identity = domain.Loader.Load(assembly.Name, assembly.Bytes);
                assembly.ClrName = identity[0];
                assembly.PublicKey = identity[1];
                domain.Loaded.Add((assembly, DateTime.Now));
            }
        }

        public bool HasPublicStaticMethod(Database database, string assemblyName, string className, string methodName)
        {
            return _domains[database.Id].Loader.HasPublicStaticMethod(assemblyName, className, methodName);
        }
    }
}
