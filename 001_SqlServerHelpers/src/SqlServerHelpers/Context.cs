/*
 * Builds and reads back a versioned binary context holding everything needed to highlight one
 * search. BuildContextData queries the full-text catalog views and the query parser once, then
 * writes the table, column, key, language and expanded terms. The HighlightContext constructor
 * reads that byte layout back in the same order. The context keeps a connection open and fetches
 * one stored document by key in OpenDocument, either as text or through a filter chosen by file
 * extension. Terms form groups of ordered occurrences that TermGroupSet steps through as
 * positioned words arrive, and HtmlHighlighter wraps each completed group in an em element. A
 * filter may replace the language id, which later readers of LanguageId see but term comparers,
 * built earlier, do not.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Data.SqlTypes;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.SqlServer.Server;

namespace SqlServerHelpers
{
  /// <summary>
  /// Holds one highlight request: the decoded context, the document key and a connection that stays
  /// open until Dispose, so the caller must dispose it.
  /// </summary>
  internal class HighlightContext : IDisposable
  {
    /// <summary>
    /// Written first by BuildContextData and checked first by the constructor; changing the order
    /// or types of the layout means changing both methods together.
    /// </summary>
    private const byte ContextVersion = 2; // Version

    private readonly SqlConnection connection;

    private string tableName; // table, escaped
    private string schemaName; // schema, escaped
    private int propertyListId;
    private bool isFileTable;
    private SystemTypeId columnType;
    /// <summary>
    /// -1 marks a MAX-length column, which OpenDocument streams instead of reading in one piece.
    /// </summary>
    private short columnLength;
    private bool isFilestream;
    private string fixedExtension;
    private string typeColumnName;
    /// <summary>
    /// Null when the column has no collation code page or the code page is unknown; OpenDocument
    /// then falls back to Encoding.Default.
    /// </summary>
    private Encoding encoding;
    private string keyColumnName;
    private SystemTypeId keyType;
    private short keyLength;
    private readonly object documentKey;
    /// <summary>
    /// Not readonly because OpenDocument may replace it with the language a filter reports.
    /// </summary>
    private int languageId;
    private readonly bool accentSensitive;
    private readonly TermGroupSet termGroups;
    private readonly string columnName;

    public HighlightContext(byte[] contextData, object documentKey)
    {
      if (!SqlContext.IsAvailable)
      {
        throw new Exception("SQL Server context not available");
      }

      try
      {
        using (MemoryStream stream = new(contextData))
        {
          using (BinaryReader reader = new(stream, Encoding.Unicode))
          {
            // Any exception in this block, this version check included, is replaced by the single
            // Invalid context data exception below.
            if (reader.ReadByte() != ContextVersion) { throw new Exception("Context data version mismatch"); }

            this.tableName = reader.ReadString();
            this.schemaName = reader.ReadString();
            this.columnName = reader.ReadString();
            this.columnType = (SystemTypeId)reader.ReadByte();
            this.columnLength = reader.ReadInt16();

            int codePage = reader.ReadInt32();
            // -1 is written when COLLATIONPROPERTY gave NULL; a code page the runtime cannot load
            // also leaves encoding null instead of failing.
            if (codePage != -1)
            {
              try
              {
                this.encoding = Encoding.GetEncoding(codePage);
              }
              catch
              {
                this.encoding = null;
              }
            }

            this.isFilestream = reader.ReadBoolean();
            this.typeColumnName = reader.ReadString();

            this.SetLanguageId(reader.ReadInt32());

            this.accentSensitive = reader.ReadBoolean();

            this.keyColumnName = reader.ReadString();
            this.keyType = (SystemTypeId)reader.ReadByte();
            this.keyLength = reader.ReadInt16();

            this.propertyListId = reader.ReadInt32();
            this.isFileTable = reader.ReadBoolean();

            // Created before the loop because each added term builds a TermComparer that reads
            // LanguageId and AccentSensitive from this instance, so both must already be set.
            this.termGroups = new(this);

            // The count is an int, matching the placeholder that BuildContextData patches.
            int expansionCount = reader.ReadInt32();

            while (expansionCount-- > 0)
            {
              // Arguments follow the writer's order: group id (already zero-based), occurrence,
              // display term, expansion type, source term.
              this.TermGroups().AddTerm(reader.ReadInt32(), reader.ReadInt32(), reader.ReadString(), (ExpansionType)reader.ReadInt32(), reader.ReadString());
            }
          }
        }
      }
      catch
      {
        throw new Exception("Invalid context data");
      }

      // Xml columns get a fixed extension, so OpenDocument sends them down the filter path
      // and casts them to varbinary(MAX).
      if (this.columnType == SystemTypeId.Xml)
      {
        this.fixedExtension = ".xml";
      }
      // BuildContextData writes an empty string for a NULL type column; null here is what
      // OpenDocument tests to choose the plain-text path.
      if (this.typeColumnName.Length == 0)
      {
        this.typeColumnName = null;
      }

      this.documentKey = documentKey;

      Server.LoadVersion();
      Server.LoadRegistrations();

      // The connection is reused by every OpenDocument call for the life of the context.
      this.connection = Server.ContextConnection();

      this.connection.Open();
    }

    public void Dispose()
    {
      if (this.connection != null)
      {
        this.connection.Dispose();
      }
    }

    /// <summary>
    /// queryString may be null to skip term parsing, and languageId -1 means use the language
    /// recorded on the full-text column.
    /// </summary>
    public static byte[] BuildContextData(string tableName, string columnName, string queryString, int languageId)
    {
      Server.LoadVersion();

      // These flags decide whether the file-table and property-list variables and columns appear
      // in the SQL, so the ordinals read below depend on them.
      bool hasFileTables = Server.HasFileTables();
      bool hasPropertyLists = Server.HasPropertyLists();

      using (MemoryStream output = new())
      {
        using (SqlConnection connection = Server.ContextConnection())
        {
          using (SqlCommand command = connection.CreateCommand())
          {
            SqlParameterCollection parameters = command.Parameters;

            parameters.Add("@table_name", SqlDbType.NVarChar).Value = tableName;
            parameters.Add("@column_name", SqlDbType.NVarChar).Value = columnName;
            parameters.Add("@querystring", SqlDbType.NVarChar).Value = (object)queryString ?? DBNull.Value;
            // -1 becomes NULL so that ISNULL in the query falls back to ftic.language_id.
            parameters.Add("@language_id", SqlDbType.Int).Value = languageId == -1 ? DBNull.Value : (object)languageId;

            StringBuilder sql = new(
              (hasFileTables ? "DECLARE @is_filetable bit;" : null) + 
              "DECLARE @schema_name sysname;" +
              "DECLARE @type_column_name sysname;" +
              "DECLARE @stoplist_id int;" +
              (hasPropertyLists ? "DECLARE @property_list_id int;" : null) +
              "DECLARE @accent_sensitive bit;" + 
              "DECLARE @unique_index_column_name sysname;" +
              "DECLARE @unique_index_system_type_id tinyint;" + 
              "DECLARE @unique_index_max_length smallint;" +
              "DECLARE @system_type_id tinyint;" +
              "DECLARE @max_length smallint;" +
              "DECLARE @collation_codepage int;" +
              "DECLARE @is_filestream bit;"
            );

            // One SELECT assigns everything to variables; the joins through the unique index
            // supply the key column and type that OpenDocument later filters on.
            sql.Append(
              "SELECT @table_name = obj.name, " +
              (hasFileTables ? "@is_filetable = tbl.is_filetable, " : null) +
              "@schema_name = sch.name, @stoplist_id = fti.stoplist_id, " +
              (hasPropertyLists ? "@property_list_id = fti.property_list_id, " : null) +
              "@type_column_name = COL_NAME(ftic.object_id, ftic.type_column_id), @language_id = ISNULL(@language_id, ftic.language_id), " +
              "@accent_sensitive = ftc.is_accent_sensitivity_on, " +
              "@unique_index_column_name = co.name, @unique_index_system_type_id = co.system_type_id, @unique_index_max_length = co.max_length, " +
              "@system_type_id = c.system_type_id, " +
              "@max_length = c.max_length, " +
              "@collation_codepage = CAST(COLLATIONPROPERTY(c.collation_name, 'codepage') AS int), " +
              "@is_filestream = c.is_filestream "
            );

            // If no row matches the table and column, @table_name is set to NULL, and the check
            // after ExecuteReader turns that into No FTS data found.
            sql.Append(
              "FROM sys.objects obj " +
              "LEFT OUTER JOIN sys.tables tbl ON obj.object_id = tbl.object_id " +
              "INNER JOIN sys.schemas sch ON obj.schema_id = sch.schema_id " +
              "INNER JOIN sys.fulltext_index_columns ftic ON obj.object_id = ftic.object_id " +
              "INNER JOIN sys.fulltext_indexes fti ON ftic.object_id = fti.object_id " +
              "INNER JOIN sys.fulltext_catalogs ftc ON fti.fulltext_catalog_id = ftc.fulltext_catalog_id " +
              "INNER JOIN sys.indexes ix ON fti.object_id = ix.object_id AND fti.unique_index_id = ix.index_id " +
              "INNER JOIN sys.index_columns ic ON fti.object_id = ic.object_id AND fti.unique_index_id = ic.index_id " +
              "INNER JOIN sys.columns co ON ic.object_id = co.object_id AND ic.column_id = co.column_id " +
              "INNER JOIN sys.columns c ON ftic.object_id = c.object_id AND ftic.column_id = c.column_id " +
              "WHERE obj.object_id = OBJECT_ID(@table_name) AND c.name = @column_name;" +
              "IF @@ROWCOUNT = 0 SET @table_name = NULL;"
            );

            // This column order fixes the ordinals read below: 0 to 11 always, then the property
            // list id at 12 if present, then is_filetable at the next ordinal.
            sql.Append(
              "SELECT @table_name, @schema_name, @system_type_id, @max_length, @collation_codepage, @is_filestream, @type_column_name, @language_id, @accent_sensitive, @unique_index_column_name, @unique_index_system_type_id, @unique_index_max_length"
            );

            if (hasPropertyLists)
            {
              sql.Append(", @property_list_id");
            }
            if (hasFileTables)
            {
              sql.Append(", @is_filetable");
            }

            // The parser runs with the index's own stoplist and accent setting, so the expanded
            // terms match how the document was indexed; its rows form the second result set.
            if (queryString != null)
            {
              sql.Append(";SELECT group_id, occurrence, display_term, expansion_type, source_term FROM sys.dm_fts_parser(@querystring, @language_id, @stoplist_id, @accent_sensitive)");
            }

            command.CommandText = sql.ToString();

            connection.Open();

            using (SqlDataReader dataReader = command.ExecuteReader())
            {
              if (!dataReader.Read() || dataReader.IsDBNull(0))
              {
                throw new Exception("No FTS data found");
              }

              using (BinaryWriter writer = new(output, Encoding.Unicode))
              {
                writer.Write(ContextVersion);
                writer.Write(TextHelper.EscapeIdentifier(dataReader.GetString(0))); // Table, escaped
                writer.Write(TextHelper.EscapeIdentifier(dataReader.GetString(1))); // Schema, escaped
                writer.Write(TextHelper.EscapeIdentifier(columnName)); // Column, escaped
                writer.Write(dataReader.GetByte(2)); // SystemTypeId
                writer.Write(dataReader.GetInt16(3)); // Length
                // A NULL code page is stored as -1, which the constructor treats as no encoding.
                writer.Write(dataReader.IsDBNull(4) ? -1 : dataReader.GetInt32(4)); // CodePage
                writer.Write(dataReader.GetBoolean(5)); // IsFilestream
                
                if (dataReader.IsDBNull(6))
                {
                  writer.Write(string.Empty);
                }
                else
                {
                  writer.Write(TextHelper.EscapeIdentifier(dataReader.GetString(6))); // TypeColumn, escaped
                }

                writer.Write(dataReader.GetInt32(7)); // LanguageId
                writer.Write(dataReader.GetBoolean(8)); // AccentSensitive
                writer.Write(TextHelper.EscapeIdentifier(dataReader.GetString(9))); // DocumentKeyColumn, escaped
                writer.Write(dataReader.GetByte(10)); // DocumentKeySystemTypeId
                writer.Write(dataReader.GetInt16(11)); // DocumentKeyLength

                // Optional columns start at 12. When both are supported, the property list id is
                // at 12 and is_filetable at 13; without file tables, false is written and no
                // column is read.
                int ordinal = 12;
                int propertyListId = -1;

                if (hasPropertyLists)
                {
                  if (!dataReader.IsDBNull(ordinal))
                  {
                    propertyListId = dataReader.GetInt32(ordinal);
                  }
                  ordinal++;
                }

                writer.Write(propertyListId); // PropertyListId
                writer.Write(hasFileTables && !dataReader.IsDBNull(ordinal) ? dataReader.GetBoolean(ordinal) : false); // IsFileTable

                // The term count is unknown until the second result set has been read, so an int
                // is reserved here and overwritten after the loop.
                int countPosition = (int)writer.BaseStream.Position;

                writer.Write(0); // Placeholder for number of expansions

                if (dataReader.NextResult())
                {
                  int count = 0;

                  while (dataReader.Read())
                  {
                    // The parser's group_id starts at 1; storing it zero-based lets TermGroupSet
                    // use it directly as a list index, so group 1 becomes index 0.
                    writer.Write(dataReader.GetInt32(0) - 1); // GroupId
                    writer.Write(dataReader.GetInt32(1)); // Occurrence
                    writer.Write(dataReader.GetString(2)); // DisplayTerm
                    writer.Write(dataReader.GetInt32(3)); // ExpansionType
                    writer.Write(dataReader.GetString(4)); // SourceTerm

                    count++;
                  }

                  // Only reached when a second result set exists; otherwise the placeholder zero
                  // stays and means no terms.
                  writer.Seek(countPosition, SeekOrigin.Begin);
                  writer.Write(count);
                }
              }
            }
          }
        }

        // MemoryStream.ToArray still returns everything written after the BinaryWriter has closed
        // the stream.
        return output.ToArray();
      }
    }

    public int LanguageId() => languageId;

    private void SetLanguageId(int value) => languageId = value;

    public bool AccentSensitive() => accentSensitive;

    public TermGroupSet TermGroups() => termGroups;

    public string ColumnName() => columnName;

    /// <summary>
    /// Returns a TextReader over the indexed column for documentKey, or null when the stored value
    /// is NULL; readProperties only reaches the filter constructor.
    /// </summary>
    public TextReader OpenDocument(bool readProperties)
    {
      TextReader result;

      using (SqlCommand command = connection.CreateCommand())
      {
        SqlParameterCollection parameters = command.Parameters;

        SqlDbType keyDbType;

        // Maps the key's system type to a parameter type; unlisted types fail before any query
        // runs.
        switch (this.keyType)
        {
          case SystemTypeId.Int:
            keyDbType = SqlDbType.Int;
            break;
          case SystemTypeId.BigInt:
            keyDbType = SqlDbType.BigInt;
            break;
          case SystemTypeId.UniqueIdentifier:
            keyDbType = SqlDbType.UniqueIdentifier;
            break;
          case SystemTypeId.Char:
            keyDbType = SqlDbType.Char;
            break;
          case SystemTypeId.NChar:
            keyDbType = SqlDbType.NChar;
            break;
          case SystemTypeId.NVarChar:
            keyDbType = SqlDbType.NVarChar;
            break;
          case SystemTypeId.VarChar:
            keyDbType = SqlDbType.VarChar;
            break;
          case SystemTypeId.Binary:
            keyDbType = SqlDbType.Binary;
            break;
          case SystemTypeId.VarBinary:
            keyDbType = SqlDbType.VarBinary;
            break;
          case SystemTypeId.SmallInt:
            keyDbType = SqlDbType.SmallInt;
            break;
          case SystemTypeId.TinyInt:
            keyDbType = SqlDbType.TinyInt;
            break;
          case SystemTypeId.Decimal:
            keyDbType = SqlDbType.Decimal;
            break;
          case SystemTypeId.Numeric:
            keyDbType = SqlDbType.Decimal;
            break;
          case SystemTypeId.Timestamp:
            keyDbType = SqlDbType.VarBinary;
            break;
          case SystemTypeId.SqlVariant:
            keyDbType = SqlDbType.Variant;
            break;
          default:
            throw new Exception("Unsupported unique key system type");
        }

        parameters.Add("@doc_id", keyDbType, this.keyLength).Value = this.documentKey;

        StringBuilder sql = new("SELECT ", 100);

        // The extension comes first, either from the type column or as a literal from
        // fixedExtension, so the document is column 1 on the filter path and column 0 otherwise.
        if (this.typeColumnName == null)
        {
          if (this.fixedExtension != null)
          {
            sql.Append("'" + TextHelper.EscapeLiteral(this.fixedExtension) + "',");
          }
        }
        else
        {
          sql.Append("[" + this.typeColumnName + "],");
        }

        if (this.columnType == SystemTypeId.Xml)
        {
          sql.Append("CAST([" + this.ColumnName() + "] AS varbinary(MAX))");
        }
        else
        {
          sql.Append("[" + this.ColumnName() + "]");
        }

        // Schema, table, key and column names were escaped with TextHelper.EscapeIdentifier when
        // the context was built, so they go inside brackets as they are.
        sql.Append(" FROM [" + this.schemaName + "].[" + this.tableName + "] WHERE [" + this.keyColumnName + "] = @doc_id");

        command.CommandText = sql.ToString();

        // SequentialAccess requires reading columns in ordinal order, so the extension at 0 is
        // read before the document at 1. The reader is not disposed on the streaming and filter
        // paths, where it is passed on with its column ordinal.
        SqlDataReader reader = command.ExecuteReader(CommandBehavior.SingleRow | CommandBehavior.SequentialAccess);

        try
        {
          if (!reader.Read())
          {
            throw new Exception("Row not found");
          }

          if (this.fixedExtension == null && this.typeColumnName == null)
          {
            if (reader.IsDBNull(0))
            {
              reader.Close();
              return null;
            }

            // MAX-length varchar and nvarchar (columnLength -1) and the three listed types are
            // wrapped for streaming; anything else is read whole with GetString and the reader is
            // disposed at once.
            switch (this.columnType)
            {
              case SystemTypeId.NText:
              case SystemTypeId.Text:
              case SystemTypeId.Image:
              case SystemTypeId.VarChar when this.columnLength == -1:
              case SystemTypeId.NVarChar when this.columnLength == -1:
                ColumnStream stream = new(reader, 0);
                // Types named in this condition use the column's code page, or Encoding.Default
                // when there is none; the rest are read as UTF-16.
                result = new StreamReader(stream, this.columnType == SystemTypeId.Text || this.columnType == SystemTypeId.VarChar || this.columnType == SystemTypeId.Char ? (this.encoding ?? Encoding.Default) : Encoding.Unicode);
                break;
              default:
                string text = reader.GetString(0);
                reader.Dispose();
                result = new StringReader(text);
                break;
            }
          }
          else
          {
            if (reader.IsDBNull(0))
            {
              throw new Exception("Null type column");
            }

            // Leading dots and trailing whitespace are removed before the lookup, so ".docx "
            // becomes "docx".
            string extension = reader.GetString(0).TrimStart('.').TrimEnd();

            if (!Server.TryGetFilter(extension, out ComClassInfo filterInfo))
            {
              throw new Exception(string.Format("No IFilter found for \"{0}\"", extension));
            }

            // The extension is checked first, so a missing filter fails even when the document is
            // NULL.
            if (reader.IsDBNull(1))
            {
              reader.Close();
              return null;
            }

            FilterReader filter = new(filterInfo.LibraryPath(), filterInfo.ClassId(), readProperties);
            try
            {
              // The document reaches the filter as a stream, so a filter that lacks that interface
              // cannot be used.
              if (!filter.SupportsPersistStream())
              {
                throw new Exception("IFilter (" + extension + ") doesn't support IPersistStream");
              }

              ColumnIStream persistStream = new(reader, 1);
              try
              {
                // If loading fails, the stream is disposed here and the filter in the outer catch.
                filter.Load(persistStream);
              }
              catch
              {
                persistStream.Dispose();
                throw;
              }

              // A nonzero reported language replaces languageId; a WordBreaker built afterwards
              // uses it, while term comparers keep the culture chosen in the constructor.
              filter.Peek();
              if (filter.Locale() != 0)
              {
                this.SetLanguageId(filter.Locale());
              }
            }
            catch
            {
              filter.Dispose();
              throw;
            }
            result = filter;
          }
        }
        catch
        {
          reader.Dispose();
          throw;
        }
      }

      return result;
    }

    /// <summary>
    /// Returns null when Server.TryGetPropertyList finds nothing for propertyListId, which is -1
    /// when the server has no property lists or the index has none.
    /// </summary>
    public SearchPropertyList PropertyList()
    {
      if (!Server.TryGetPropertyList(this.propertyListId, out SearchPropertyList propertyList))
      {
        return null;
      }

      return propertyList;
    }

    public override string ToString() => string.Format("{0}, {1}, {2}, {3}, {4}, {5}, {6}", this.tableName, this.ColumnName(), this.typeColumnName, this.LanguageId(), this.keyColumnName, this.columnType, this.columnLength);
  }

  /// <summary>
  /// Pairs a COM class id with the library path it is loaded from, as looked up for both filters
  /// and word breakers.
  /// </summary>
  internal class ComClassInfo(Guid classId, string libraryPath)
  {
    private readonly Guid classId = classId;
    private readonly string libraryPath = libraryPath;

    public Guid ClassId() => classId;

    public string LibraryPath() => libraryPath;
  }

  internal static class TextHelper
  {
    /// <summary>
    /// Matches whole runs of characters outside the listed ranges and of surrogates that are not
    /// part of a pair, so ReplaceInvalidXmlCharacters swaps each run for one replacement. A
    /// surrogate pair stands for a character from U+10000 up, which XML allows.
    /// </summary>
    public static readonly Regex InvalidXmlCharacters = new("(?:[^" +
                                          "\\u0009" +
                                          "\\u000A" +
                                          "\\u000D" +
                                          "\\u0020-\\uD7FF" +
                                          "\\uE000-\\uFFFD" +
                                          "\\uD800-\\uDFFF]" +
                                          "|[\\uD800-\\uDBFF](?![\\uDC00-\\uDFFF])" +
                                          "|(?<![\\uD800-\\uDBFF])[\\uDC00-\\uDFFF])+", RegexOptions.Compiled);

    /// <summary>
    /// Doubling closing brackets lets a name sit inside [...] in SQL; for example a]b becomes a]]b.
    /// </summary>
    public static string EscapeIdentifier(string value) => value.Replace("]", "]]");
    /// <summary>
    /// Doubling quotes keeps a value inside a single-quoted literal; for example it's becomes
    /// it''s.
    /// </summary>
    public static string EscapeLiteral(string value) => value.Replace("'", "''");

    /// <summary>
    /// Replaces only quote, ampersand, less-than and greater-than with entities; capacity starts at
    /// one and a half times the length to limit regrowth.
    /// </summary>
    public static string HtmlEncode(string value)
    {
      int length = value.Length;

      StringBuilder result = new((int)(length * 1.5));

      for (int index = 0; index < length; index++)
      {
        char character = value[index];
        switch (character)
        {
          case '"':
            result.Append("&quot;");
            break;
          case '&':
            result.Append("&amp;");
            break;
          case '<':
            result.Append("&lt;");
            break;
          case '>':
            result.Append("&gt;");
            break;
          default:
            result.Append(character);
            break;
        }
      }

      return result.ToString();
    }

    public static string ReplaceInvalidXmlCharacters(string value, string replacement) => InvalidXmlCharacters.Replace(value, replacement);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static bool IsWhiteSpace(char character)
    {
      switch (character)
      {
        case (char)0x9: case (char)0xA: case (char)0xB: case (char)0xC: case (char)0xD: case (char)0x20:
        case (char)0x85: case (char)0xA0: case (char)0x1680: case (char)0x2000: case (char)0x2001:
        case (char)0x2002: case (char)0x2003: case (char)0x2004: case (char)0x2005: case (char)0x2006:
        case (char)0x2007: case (char)0x2008: case (char)0x2009: case (char)0x200A: case (char)0x2028:
        case (char)0x2029: case (char)0x202F: case (char)0x205F: case (char)0x3000:
          return true;
        default:
          return false;
      }
    }
  }

  /// <summary>
  /// Holds term groups indexed by zero-based group id and tracks whether any group is part way
  /// through a phrase.
  /// </summary>
  internal class TermGroupSet
  {
    private readonly HighlightContext context;
    private readonly List<TermGroup> groups;
    /// <summary>
    /// True while some group has matched the first words of a phrase but not its last;
    /// HtmlHighlighter holds back text while it is set.
    /// </summary>
    private bool matching;

    public TermGroupSet(HighlightContext context)
    {
      this.context = context;
      this.groups = new(1);
    }

    public int Count() => this.groups.Count;

    public bool IsMatching() => this.matching;

    private void SetMatching(bool value) => this.matching = value;

    /// <summary>
    /// Ids must arrive in ascending order without gaps, because an id past the end appends one
    /// group; groups[id] is that group only if every earlier id came first. The occurrence is made
    /// zero-based here.
    /// </summary>
    public void AddTerm(int groupId, int occurrence, string displayTerm, ExpansionType expansionType, string sourceTerm)
    {
      TermGroup group;

      if (groupId > this.groups.Count - 1)
      {
        group = new(this.context, groupId);
        this.groups.Add(group);
      }
      else
      {
        group = this.groups[groupId];
      }

      group.AddTerm(occurrence - 1, displayTerm, expansionType, sourceTerm);
    }

    /// <summary>
    /// Offers the word to every group, and the first group to complete wins and clears matching;
    /// otherwise matching becomes true if a group checked is mid-phrase. Length runs from the
    /// phrase start to this word's end: a start of 10 with this word at 14 and length 3 gives 7.
    /// </summary>
    public GroupMatch Match(string word, int position, int length, bool marked)
    {
      foreach (var group in this.groups)
      {
        int start = group.Match(word, position, marked);
        if (start > -1)
        {
          this.SetMatching(false);
          return new(group, start, position + length - start, group.AllMarked());
        }

        if (!this.IsMatching())
        {
          this.SetMatching(group.IsInProgress());
        }
      }

      return null;
    }

    /// <summary>
    /// Clears the in-progress flag and every group's phrase state before a new pass.
    /// </summary>
    public void Reset()
    {
      this.SetMatching(false);

      foreach (var group in this.groups)
      {
        group.Reset();
      }
    }
  }

  /// <summary>
  /// Matches one query group, a single term or a phrase, as an ordered list of occurrences expected
  /// at successive word positions.
  /// </summary>
  internal class TermGroup
  {
    private readonly HighlightContext context;
    private readonly List<TermOccurrence> occurrences;
    /// <summary>
    /// Index of the last occurrence; matching it completes the group.
    /// </summary>
    private int lastIndex = -1;
    /// <summary>
    /// Occurrence expected next; zero means no phrase is in progress.
    /// </summary>
    private int currentIndex;
    /// <summary>
    /// Position of the last matched word, used to ignore alternate words a breaker reports at the
    /// same position.
    /// </summary>
    private int lastPosition = -1;
    private int startPosition;
    private int previousPosition = -1;
    private readonly int id;
    private bool allMarked;

    public TermGroup(HighlightContext context, int id)
    {
      this.context = context;
      this.id = id;
      this.occurrences = new(1);
    }

    public int Id() => this.id;

    /// <summary>
    /// Follows the same append rule as group ids; several terms at one index become alternatives
    /// for that word.
    /// </summary>
    public void AddTerm(int occurrenceIndex, string displayTerm, ExpansionType expansionType, string sourceTerm)
    {
      TermOccurrence occurrence;

      if (occurrenceIndex + 1 > this.occurrences.Count)
      {
        occurrence = new(this.context);
        this.occurrences.Add(occurrence);
        this.lastIndex++;
      }
      else
      {
        occurrence = this.occurrences[occurrenceIndex];
      }

      occurrence.AddTerm(displayTerm, expansionType, sourceTerm);
    }

    /// <summary>
    /// Returns the phrase's start position when its last occurrence matches, else -1. For example,
    /// red at 10 matches occurrence 0, so start becomes 10 and the index moves to 1; car at 14 then
    /// matches occurrence 1, the index returns to 0 and 10 is returned.
    /// </summary>
    public int Match(string word, int position, bool marked)
    {
      if (this.occurrences[this.currentIndex].Matches(word))
      {
        if (this.currentIndex == 0)
        {
          this.SetAllMarked(marked);
        }
        else
        {
          // The group counts as marked only if every word in it was marked.
          this.SetAllMarked(this.AllMarked() & marked);
        }

        if (this.currentIndex == 0)
        {
          this.startPosition = position;
        }

        if (this.currentIndex == this.lastIndex)
        {
          // For a one-word group, a second alternate at the same position returns -1, so one word
          // is not reported twice.
          if (position == this.lastPosition)
          {
            return -1;
          }
          this.currentIndex = 0;
          this.lastPosition = this.previousPosition = position;
          return this.startPosition;
        }

        // Alternates at the same position must not advance the phrase twice.
        if (position != this.lastPosition)
        {
          this.currentIndex++;
        }
        this.lastPosition = this.previousPosition = position;
      }
      else if (this.previousPosition != position)
      {
        // A miss resets the phrase, except when it is only another alternate at the position that
        // already matched.
        this.currentIndex = 0;
      }

      return -1;
    }

    /// <summary>
    /// Clears phrase progress but keeps the occurrences and the marked flag.
    /// </summary>
    public void Reset()
    {
      this.currentIndex = 0;
      this.lastPosition = -1;
      this.startPosition = 0;
      this.previousPosition = -1;
    }

    public bool TryGetOccurrence(int index, out TermOccurrence occurrence)
    {
      if (index >= this.occurrences.Count)
      {
        occurrence = null;
        return false;
      }

      occurrence = this.occurrences[index];

      return true;
    }

    public int OccurrenceCount() => this.occurrences.Count;
    public bool IsInProgress() => this.currentIndex > 0;
    public bool AllMarked() => this.allMarked;
    private void SetAllMarked(bool value) => this.allMarked = value;
  }

  /// <summary>
  /// Compares one query term with one document word, either as a whole word in the context's
  /// culture or as an ordinal, case-insensitive prefix.
  /// </summary>
  internal class TermComparer
  {
    private readonly CultureInfo culture;
    private readonly string term;
    private readonly bool isPrefix;
    private readonly CompareOptions compareOptions = CompareOptions.IgnoreCase;

    public TermComparer(HighlightContext context, string displayTerm, ExpansionType expansionType, string sourceTerm)
    {
      int lcid = context.LanguageId();

      // LCID 0 selects the invariant culture.
      if (lcid == 0)
      {
        this.culture = CultureInfo.InvariantCulture;
      }
      else
      {
        this.culture = CultureInfo.GetCultureInfo(lcid);
      }

      // Accents are ignored when the catalog is accent-insensitive or when the term came from an
      // expansion.
      if (!context.AccentSensitive() || expansionType != ExpansionType.None)
      {
        this.compareOptions |= CompareOptions.IgnoreNonSpace;
      }

      // An unexpanded single word whose display form has the source's length uses the source text;
      // otherwise the parser's display term is used.
      this.term = expansionType == ExpansionType.None && displayTerm.Length == sourceTerm.Length && sourceTerm.IndexOf(' ') == -1 ? sourceTerm : displayTerm;
      // A star anywhere in the source term turns this into a prefix comparison.
      this.isPrefix = !(sourceTerm.IndexOf('*') == -1);
    }

    public bool Matches(string word)
    {
      if (this.isPrefix)
      {
        return word.StartsWith(this.term, StringComparison.OrdinalIgnoreCase);
      }

      return string.Compare(this.term, word, this.culture, this.compareOptions) == 0;
    }
  }

  /// <summary>
  /// Holds alternatives for one word position; a word matches if any of them does.
  /// </summary>
  internal class TermOccurrence(HighlightContext context)
  {
    private readonly HighlightContext context = context;
    private readonly List<TermComparer> comparers = new(1);

    public void AddTerm(string displayTerm, ExpansionType expansionType, string sourceTerm)
      => this.comparers.Add(new(this.context, displayTerm, expansionType, sourceTerm));

    public bool Matches(string word)
    {
      foreach (var comparer in this.comparers)
      {
        if (comparer.Matches(word))
        {
          return true;
        }
      }

      return false;
    }
  }

  /// <summary>
  /// Result of a completed group: its start, the length to the end of its last word, and unmarked,
  /// the inverse of the group's all-marked flag.
  /// </summary>
  internal class GroupMatch(TermGroup group, int start, int length, bool marked)
  {
    private readonly TermGroup group = group;
    private readonly int start = start;
    private readonly int length = length;
    private readonly bool unmarked = !marked;

    public TermGroup Group() => this.group;

    public int Start() => this.start;

    public int Length() => this.length;

    public bool Unmarked() => this.unmarked;
  }

  /// <summary>
  /// Wraps a word-breaker COM object found for the context's language and forwards each call to it.
  /// </summary>
  internal class WordBreaker : IWordBreaker, IDisposable
  {
    private IWordBreaker wordBreaker;

    public WordBreaker(HighlightContext context)
    {
      // The language is read here, so it reflects any language a filter reported in OpenDocument
      // before construction.
      if (!Server.TryGetWordBreaker(context.LanguageId(), out ComClassInfo info))
      {
        throw new Exception(string.Format("No word-breaker for LCID {0}", context.LanguageId()));
      }

      IClassFactory factory = ComLoader.GetClassFactory(info.LibraryPath(), info.ClassId()) ?? throw new Exception("GetClassFactory returned null");

      if (factory.CreateInstance(null, typeof(IWordBreaker).GUID, out object instance) != 0)
      {
        throw new Exception("Failed to create word-breaker instance");
      }

      this.wordBreaker = instance as IWordBreaker ?? throw new Exception("Failed to load word-breaker");

      // Initialized for documents rather than queries, with a maximum token size of 50.
      if (this.wordBreaker.Init(false, 50, out bool _) != 0)
      {
        throw new Exception(string.Format("Failed to initialize word-breaker for LCID {0}", context.LanguageId()));
      }
    }

    public PutWordResult Init(bool query, uint maxTokenSize, out bool license) => this.wordBreaker.Init(query, maxTokenSize, out license);
    public PutWordResult BreakText(ref CWordBuffer textSource, IWordSink wordSink, IPhraseSink phraseSink) => this.wordBreaker.BreakText(ref textSource, wordSink, phraseSink);
    public PutWordResult ComposePhrase(string noun, uint nounLength, string modifier, uint modifierLength, uint attribute, out nint phrase, ref uint phraseLength) => this.wordBreaker.ComposePhrase(noun, nounLength, modifier, modifierLength, attribute, out phrase, ref phraseLength);
    public PutWordResult GetLicenseToUse(out string license) => this.wordBreaker.GetLicenseToUse(out license);

    /// <summary>
    /// Releases the COM object once; later calls do nothing because the field is cleared.
    /// </summary>
    public void Dispose()
    {
      if (this.wordBreaker != null)
      {
        System.Runtime.InteropServices.Marshal.ReleaseComObject(this.wordBreaker);
        this.wordBreaker = null;
      }
    }
  }

  /// <summary>
  /// Builds highlighted HTML as words arrive. Text between matches is copied from the document, and
  /// each completed group is wrapped in an em element whose class is g plus the group id, such as
  /// g0.
  /// </summary>
  internal class HtmlHighlighter : xIFragmentSummarizationStrategy
  {
    public bool SummarizeOnFirstSufficientFragment => false;

    private int lastWordStart = -1;
    private xThinkHighlightParser document;
    private StringBuilder output;
    private int lastOffset;
    /// <summary>
    /// End of the last word that started a new stretch; words beginning before it overlap and do
    /// not flush text.
    /// </summary>
    private int wordEnd;

    public void InitializeSummarizer(xThinkHighlightParser document, int length)
    {
      this.document = document;
      this.output = new();
    }

    public bool AddFragment(string word, int position, int length, bool marked)
    {
      // For a word at a new, non-overlapping position, text up to the word is appended unless a
      // group is mid-phrase; then it is held so the whole phrase can be wrapped.
      if (this.lastWordStart != position && this.lastWordStart <= position + length && position >= this.wordEnd)
      {
        this.wordEnd = position + length;
        this.lastWordStart = position;
        if (!this.document.WordSink.IsMatching())
        {
          this.output.Append(this.document.GetStringFromParsedBuffer(this.lastOffset, position - this.lastOffset, true));
          this.lastOffset = position;
        }
      }

      var match = this.document.WordSink.Match(word, position, length, marked);
      if (match != null)
      {
        // Text from lastOffset to the phrase start is appended first, then the phrase inside em,
        // and lastOffset moves past the phrase so it is not copied again.
        this.output.Append(this.document.GetStringFromParsedBuffer(this.lastOffset, match.Start() - this.lastOffset, true));
        this.output.Append("<em class=\"g" + match.Group().Id() + "\">").Append(this.document.GetStringFromParsedBuffer(match.Start(), match.Length(), true)).Append("</em>");
        this.lastOffset = match.Start() + match.Length();
      }

      return true;
    }

    public bool CheckBreak(WordBreakType breakType) => true;
    /// <summary>
    /// end is inclusive: with lastOffset 20 and end 29, ten characters are appended.
    /// </summary>
    public void FinalizeOnParserReturn(int end) => this.output.Append(this.document.GetStringFromParsedBuffer(this.lastOffset, end - this.lastOffset + 1, true));
    public string getFragment() => this.output.ToString();
  }
}
