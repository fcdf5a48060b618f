/*
 * The functions SQL Server calls once the manager has installed the assembly (CREATE FUNCTION ...
 * EXTERNAL NAME ThinkHighlight.SqlClr.<Method>). They run only inside SQL Server, on its context
 * connection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.SqlServer.Server;
using SqlServerHelpers;

public static class SqlClr
{
  /// <summary>
  /// The context that HitHighlight and the document functions take; a NULL language means the
  /// language of the full-text column.
  /// </summary>
  [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
  public static SqlBytes HitHighlightContext(SqlString table_name, SqlString column_name, SqlString querystring, SqlInt32 language_id)
  {
    return new SqlBytes(HighlightContext.BuildContextData(table_name.Value, column_name.Value, querystring.IsNull ? null : querystring.Value, language_id.IsNull ? -1 : language_id.Value));
  }

  /// <summary>
  /// The document as HTML with its hits in em elements, cut by the strategy (baseline,
  /// top-fragment or complete) to max_length; NULL for a NULL document.
  /// </summary>
  [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
  public static SqlString HitHighlight(SqlBytes context, SqlString strategy, SqlInt32 max_length, object doc_id)
  {
    string fragment = Highlight(context, strategy, max_length, doc_id);
    return fragment == null ? SqlString.Null : new SqlString(fragment);
  }

  [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read)]
  public static SqlXml HitHighlightEx(SqlBytes context, SqlString strategy, SqlInt32 max_length, object doc_id)
  {
    string fragment = Highlight(context, strategy, max_length, doc_id);
    if (fragment == null)
    {
      return SqlXml.Null;
    }

    XmlReaderSettings settings = new() { ConformanceLevel = ConformanceLevel.Fragment };
    return new SqlXml(XmlReader.Create(new StringReader(TextHelper.ReplaceInvalidXmlCharacters(fragment, "\uFFFD")), settings));
  }

  /// <summary>
  /// One row with the document's text, none for a NULL document.
  /// </summary>
  [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read, FillRowMethodName = nameof(FillTextRow), TableDefinition = "text nvarchar(max)")]
  public static IEnumerable DocumentText(SqlBytes context, object doc_id)
  {
    List<string> rows = new();
    if (IsNull(context, doc_id))
    {
      return rows;
    }

    using (HighlightContext highlightContext = new(context.Value, doc_id))
    using (TextReader document = highlightContext.OpenDocument(false))
    {
      if (document != null)
      {
        rows.Add(document.ReadToEnd());
      }
    }

    return rows;
  }

  public static void FillTextRow(object row, out SqlChars text)
  {
    text = new SqlChars((string)row);
  }

  /// <summary>
  /// The property values the document's filter reports, named from the index's search property
  /// list, ordered by property set and id as SQL Server orders them.
  /// </summary>
  [SqlFunction(DataAccess = DataAccessKind.Read, SystemDataAccess = SystemDataAccessKind.Read, FillRowMethodName = nameof(FillPropertyRow), TableDefinition = "propset uniqueidentifier, propid int, name nvarchar(64), value nvarchar(max)")]
  public static IEnumerable DocumentProperties(SqlBytes context, object doc_id)
  {
    List<object[]> rows = new();
    if (IsNull(context, doc_id))
    {
      return rows;
    }

    using (HighlightContext highlightContext = new(context.Value, doc_id))
    using (TextReader document = highlightContext.OpenDocument(true))
    {
      if (document is FilterReader filter)
      {
        filter.ReadToEnd();
        SearchPropertyList propertyList = highlightContext.PropertyList();
        foreach (var property in filter.Properties.OrderBy(p => new SqlGuid(p.PropertySet)).ThenBy(p => p.PropertyId))
        {
          rows.Add(new object[] { property.PropertySet, property.PropertyId, propertyList?.Name(property.PropertySet, property.PropertyId), property.Value });
        }
      }
    }

    return rows;
  }

  public static void FillPropertyRow(object row, out SqlGuid propset, out SqlInt32 propid, out SqlString name, out SqlChars value)
  {
    object[] values = (object[])row;
    propset = new SqlGuid((Guid)values[0]);
    propid = new SqlInt32((int)values[1]);
    name = values[2] == null ? SqlString.Null : new SqlString((string)values[2]);
    value = values[3] == null ? SqlChars.Null : new SqlChars((string)values[3]);
  }

  private static bool IsNull(SqlBytes context, object doc_id) => context.IsNull || doc_id == null || doc_id is DBNull || doc_id is INullable { IsNull: true };

  /// <summary>
  /// The document is opened before the word breaker is built, because its filter may report
  /// another language.
  /// </summary>
  private static string Highlight(SqlBytes context, SqlString strategy, SqlInt32 max_length, object doc_id)
  {
    if (IsNull(context, doc_id))
    {
      return null;
    }

    using (HighlightContext highlightContext = new(context.Value, doc_id))
    using (TextReader document = highlightContext.OpenDocument(false))
    {
      if (document == null)
      {
        return null;
      }

      using (WordBreaker wordBreaker = new(highlightContext))
      using (xThinkHighlightParser parser = new(highlightContext, wordBreaker))
      {
        return parser.ExtractFragment(strategy.Value, max_length.Value, document);
      }
    }
  }
}
