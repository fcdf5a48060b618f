/*
 * What the highlighter reads from the hosting SQL Server: its version, the IFilter registered for
 * each document type, the word breaker registered for each language, and search property lists.
 * Everything goes through the in-process context connection, so it runs only inside SQL Server.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Globalization;
using Microsoft.Win32;

namespace SqlServerHelpers
{
  /// <summary>
  /// SQL Server system_type_id values.
  /// </summary>
  internal enum SystemTypeId : byte
  {
    Image = 34,
    Text = 35,
    UniqueIdentifier = 36,
    TinyInt = 48,
    SmallInt = 52,
    Int = 56,
    SqlVariant = 98,
    NText = 99,
    Decimal = 106,
    Numeric = 108,
    BigInt = 127,
    VarBinary = 165,
    VarChar = 167,
    Binary = 173,
    Char = 175,
    Timestamp = 189,
    NVarChar = 231,
    NChar = 239,
    Xml = 241
  }

  /// <summary>
  /// expansion_type of sys.dm_fts_parser.
  /// </summary>
  internal enum ExpansionType
  {
    None = 0,
    Inflectional = 2,
    Thesaurus = 4
  }

  /// <summary>
  /// A search property list: the name of each registered property by property set and id.
  /// </summary>
  internal class SearchPropertyList
  {
    private readonly Dictionary<(Guid, int), string> names = new();

    public void Add(Guid propertySet, int propertyId, string name) => this.names[(propertySet, propertyId)] = name;

    public string Name(Guid propertySet, int propertyId) => this.names.TryGetValue((propertySet, propertyId), out string name) ? name : null;
  }

  internal static class Server
  {
    private static readonly object sync = new();
    private static int majorVersion = -1;
    private static Dictionary<string, ComClassInfo> filters;
    private static Dictionary<int, ComClassInfo> wordBreakers;
    private static Dictionary<int, SearchPropertyList> propertyLists;

    public static SqlConnection ContextConnection() => new("context connection=true");

    /// <summary>
    /// Loads the server's major version once.
    /// </summary>
    public static void LoadVersion()
    {
      lock (sync)
      {
        if (majorVersion != -1)
        {
          return;
        }

        using (SqlConnection connection = ContextConnection())
        using (SqlCommand command = new("SELECT CAST(SERVERPROPERTY('ProductVersion') AS nvarchar(128))", connection))
        {
          connection.Open();
          majorVersion = int.Parse(((string)command.ExecuteScalar()).Split('.')[0], CultureInfo.InvariantCulture);
        }
      }
    }

    /// <summary>
    /// FileTables came with SQL Server 2012 (version 11).
    /// </summary>
    public static bool HasFileTables() => majorVersion >= 11;

    /// <summary>
    /// Search property lists came with SQL Server 2012 (version 11).
    /// </summary>
    public static bool HasPropertyLists() => majorVersion >= 11;

    /// <summary>
    /// Loads once the filters of sys.fulltext_document_types, the word breakers registered under
    /// the instance's MSSearch registry key and, where the server has them, the search property
    /// lists, so that no second context connection is needed while a HighlightContext holds one.
    /// </summary>
    public static void LoadRegistrations()
    {
      lock (sync)
      {
        if (filters != null)
        {
          return;
        }

        List<(string Extension, Guid ClassId, string Path)> documentTypes = new();
        Dictionary<int, SearchPropertyList> lists = new();
        string instanceName;

        using (SqlConnection connection = ContextConnection())
        using (SqlCommand command = new("SELECT document_type, class_id, path FROM sys.fulltext_document_types;SELECT CAST(SERVERPROPERTY('InstanceName') AS nvarchar(128))" + (HasPropertyLists() ? ";SELECT property_list_id, property_set_guid, property_int_id, property_name FROM sys.registered_search_properties" : null), connection))
        {
          connection.Open();
          using (SqlDataReader reader = command.ExecuteReader())
          {
            while (reader.Read())
            {
              // path is NULL for callers outside the serveradmin role; the registry gives it then.
              documentTypes.Add((reader.GetString(0).TrimStart('.'), reader.GetGuid(1), reader.IsDBNull(2) ? null : reader.GetString(2)));
            }

            reader.NextResult();
            instanceName = reader.Read() && !reader.IsDBNull(0) ? reader.GetString(0) : "MSSQLSERVER";

            if (reader.NextResult())
            {
              while (reader.Read())
              {
                if (!lists.TryGetValue(reader.GetInt32(0), out SearchPropertyList list))
                {
                  lists[reader.GetInt32(0)] = list = new();
                }
                list.Add(reader.GetGuid(1), reader.GetInt32(2), reader.GetString(3));
              }
            }
          }
        }

        using (RegistryKey search = SearchKey(instanceName))
        {
          wordBreakers = LoadWordBreakers(search);
          propertyLists = lists;

          Dictionary<string, ComClassInfo> result = new(StringComparer.OrdinalIgnoreCase);
          foreach ((string extension, Guid classId, string path) in documentTypes)
          {
            if ((path ?? ClassPath(search, classId.ToString("B"))) is string libraryPath)
            {
              result[extension] = new(classId, libraryPath);
            }
          }
          filters = result;
        }
      }
    }

    /// <summary>
    /// The instance's MSSearch registry key, or null when the instance isn't registered.
    /// </summary>
    private static RegistryKey SearchKey(string instanceName)
    {
      using (RegistryKey names = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\Instance Names\SQL"))
      {
        return names?.GetValue(instanceName) is string instanceId ? Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Microsoft SQL Server\" + instanceId + @"\MSSearch") : null;
      }
    }

    /// <summary>
    /// A class's DLL as the instance's MSSearch\CLSID key registers it, else as its COM
    /// registration (InprocServer32) does; null when neither has it.
    /// </summary>
    private static string ClassPath(RegistryKey search, string classId)
    {
      using (RegistryKey classKey = search?.OpenSubKey(@"CLSID\" + classId))
      using (RegistryKey server = Registry.ClassesRoot.OpenSubKey(@"CLSID\" + classId + @"\InprocServer32"))
      {
        return classKey?.GetValue(null) as string ?? server?.GetValue(null) as string;
      }
    }

    private static Dictionary<int, ComClassInfo> LoadWordBreakers(RegistryKey search)
    {
      Dictionary<int, ComClassInfo> result = new();

      using (RegistryKey languages = search?.OpenSubKey("Language"))
      {
        foreach (string language in languages?.GetSubKeyNames() ?? new string[0])
        {
          using (RegistryKey key = languages.OpenSubKey(language))
          {
            if (key.GetValue("Locale") is int lcid && key.GetValue("WBreakerClass") is string classId)
            {
              using (RegistryKey classKey = search.OpenSubKey(@"CLSID\" + classId))
              {
                if (classKey?.GetValue(null) is string path)
                {
                  result[lcid] = new(new Guid(classId), path);
                }
              }
            }
          }
        }
      }

      return result;
    }

    /// <summary>
    /// The IFilter for a file extension given without its leading dot.
    /// </summary>
    public static bool TryGetFilter(string extension, out ComClassInfo info) => filters.TryGetValue(extension, out info);

    /// <summary>
    /// The word breaker for a language.
    /// </summary>
    public static bool TryGetWordBreaker(int lcid, out ComClassInfo info) => wordBreakers.TryGetValue(lcid, out info);

    /// <summary>
    /// The registered properties of a search property list; false for -1 or an unknown list.
    /// </summary>
    public static bool TryGetPropertyList(int propertyListId, out SearchPropertyList propertyList) => propertyLists.TryGetValue(propertyListId, out propertyList);
  }
}
