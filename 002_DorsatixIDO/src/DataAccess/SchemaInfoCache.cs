/*
 * Reads column metadata for a table or view from INFORMATION_SCHEMA and caches it per table for
 * the life of the instance. Every public lookup goes through GetTableColumnInfo. That method
 * creates the shared map on first use, then locks it and either returns the cached entry or runs
 * QueryTableColumnInfo and stores the result. Table and column names are matched
 * case-insensitively through lowercased keys. A table with no schema rows is cached as null, so
 * later lookups report it missing without querying again.
 */
#define Csha
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Text.RegularExpressions;
using Dorsatix.Core.DataAccess;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess {

internal class SchemaInfoCache
{
	public SchemaInfoCache(string connectString) {
		this.sqlConnectString = connectString;
	}

	public bool TableExists(string table) {
		return ! (null == GetTableColumnInfo (table));
	}

	public ColumnSchemaInfo GetColumnSchemaInfo(string table, string column) {
		ColumnSchemaInfo info = null;
		ColumnSchemaInfoMap columnInfoMap = GetTableColumnInfo (table);
		if (columnInfoMap != null) {
			// Keys were lowercased when stored, so "CustName" finds "custname". An unknown table
			// or column gives null.
			string lowercaseName = column.ToLower ();
			if (columnInfoMap.ContainsKey (lowercaseName)) {
				info = columnInfoMap [lowercaseName];
			}
		}
		return info;
	}

	/// <summary>
	/// Returns the lowercased map keys rather than the names in their stored case, or null for an
	/// unknown table.
	/// </summary>
	public string[] GetColumnNames(string table) {
		ColumnSchemaInfoMap columnInfoMap = GetTableColumnInfo (table);
		string[] columnNames = null;
		if (columnInfoMap != null) {
			columnNames = new string [columnInfoMap.Keys.Count];
			columnInfoMap.Keys.CopyTo (columnNames, 0);
		}
		return columnNames;
	}

	public ColumnSchemaInfoMap GetTableColumnInfo(string table) {
		ColumnSchemaInfoMap columnInfoMap = null;
		TableColumnSchemaMap tableColumnSchemaMapLocal = GetTableColumnSchemaMap ();
		// The database query runs while this lock is held. Callers for any table wait on one
		// another, but each table is queried at most once per instance.
		lock (tableColumnSchemaMapLocal) {
			string lowercaseTableName = table.ToLower ();
			if (! tableColumnSchemaMapLocal.ContainsKey (lowercaseTableName)) {
				columnInfoMap = QueryTableColumnInfo (table);
				tableColumnSchemaMapLocal[lowercaseTableName] = columnInfoMap;
			}
			else {
				columnInfoMap =  tableColumnSchemaMapLocal[lowercaseTableName];
			}
		}
		return columnInfoMap;
	}

	private TableColumnSchemaMap GetTableColumnSchemaMap() {
		TableColumnSchemaMap tableColumnSchemaMapLocal = null;
		lock (tableColumnSchemaMapCreateLock) {
			if (tableColumnSchemaMap == null) {
				tableColumnSchemaMap = new TableColumnSchemaMap ();
			}
			tableColumnSchemaMapLocal = tableColumnSchemaMap;
		}
		return tableColumnSchemaMapLocal;
	}

	private ColumnSchemaInfoMap QueryTableColumnInfo(string table) {
		ColumnSchemaInfoMap columnInfoMap = null;

		using (SqlConnection conn = new SqlConnection (sqlConnectString)) {
			conn.Open ();

			SqlCommand cmd = conn.CreateCommand ();
			cmd.CommandText = COLUMN_SCHEMA_QUERY;
			cmd.CommandType = System.Data.CommandType.Text;

			SqlParameter tableOrViewParam = cmd.Parameters.Add ("@tableOrView", System.Data.SqlDbType.NVarChar);
			tableOrViewParam.Value = table;

			using (MGDataReader rdr = new MGDataReader (cmd.ExecuteReader())) {
				while (rdr.Read ()) {
					// The map is created on the first row, so a name with no schema rows yields
					// null.
					if (null == columnInfoMap) {
						columnInfoMap = new ColumnSchemaInfoMap ();
					}

					string columnName;
					string columnDefault = string.Empty;
					string columnDataType = string.Empty;
					string dorsatixTypeName = string.Empty;
					int columnLength = 0;
					int numericPrecision = 0;
					int keySequence = 0;

					bool nullable = true;

					columnName = rdr.GetString (0);
					columnDefault = rdr.GetValue<string>(1, string.Empty);
					string sqlServType = rdr.GetString (2);
					SqlDbType sqlDataType = TypeUtil.SqlDbTypeFromSqlTypeName(sqlServType);

					// A SQL type with no Dorsatix equivalent leaves the type name empty, and
					// DynamicIDODefinition skips such columns.
					if (TypeUtil.DorsatixTypeExistsForSqlDbType(sqlDataType)) {
						dorsatixTypeName = TypeUtil.DorsatixTypeFromSqlDbType (sqlDataType);
					}

					columnDataType = rdr.GetValue<string>(3, string.Empty);

					if (! rdr.IsDBNull (4))
						columnLength = rdr.GetInt32 (4);
					else if (! rdr.IsDBNull (5))
						columnLength = System.Convert.ToInt32 (rdr.GetByte (5));
					// Column 6 is NUMERIC_SCALE. For decimal(10,2), the length becomes 10 from
					// NUMERIC_PRECISION and numericPrecision becomes 2.
					numericPrecision = rdr.GetValue<int>(6, 0);

					// The query has already dropped one outer pair of characters; this strips the
					// rest. ('abc') arrives as 'abc' and becomes abc, (N'x') becomes x, and ((0))
					// arrives as (0) and becomes 0.
					if (Regex.IsMatch (columnDefault, "^'.*'$")) {
						columnDefault = columnDefault.Substring (1, columnDefault.Length - 2);
					}
					else if (Regex.IsMatch (columnDefault, "^N'.*'$")) {
						columnDefault = columnDefault.Substring (2, columnDefault.Length - 3);
					}
					else if (Regex.IsMatch (columnDefault, "^\\(.+\\)$")) {
						columnDefault = columnDefault.Substring (1, columnDefault.Length - 2);
					}

					// IS_NULLABLE holds YES or NO, with NO passed as the fallback.
					nullable = rdr.GetValue<string>(7, "NO") == "YES";
					keySequence = rdr.GetValue<int>(8, 0);

					ColumnSchemaInfo info = new ColumnSchemaInfo (columnName, columnDefault, columnDataType, sqlDataType,
						dorsatixTypeName, columnLength, numericPrecision, keySequence, nullable);

					// A later row with the same lowercased name replaces the earlier one.
					columnInfoMap [columnName.ToLower()] = info;
				}
				rdr.Close ();
			}
		}
		return columnInfoMap;
	}

	/// <summary>
	/// Selects name, default, DATA_TYPE, DOMAIN_NAME, character length, numeric precision, numeric
	/// scale, IS_NULLABLE and primary-key position, in that order. The CASE turns known function
	/// defaults into literals, gives NULL for newid(), and otherwise removes the first and last
	/// characters.
	/// </summary>
	private const string COLUMN_SCHEMA_QUERY =
@"SELECT   cols.COLUMN_NAME
        , CASE cols.COLUMN_DEFAULT
            WHEN N'(getdate())'         THEN N'getdate()'
            WHEN N'(suser_sname())'     THEN ( SELECT '''' + suser_sname() + '''' )
            WHEN N'(user_name())'       THEN ( SELECT '''' + user_name() + '''' )
            WHEN N'(suser_id())'        THEN CONVERT( NVARCHAR, suser_id() )
            WHEN N'(user_id())'         THEN CONVERT( NVARCHAR, user_id() )
            WHEN N'(user_id())'         THEN CONVERT( NVARCHAR, user_id() )
            WHEN N'([dbo].[UserNameSp]())'  THEN CONVERT( NVARCHAR, [dbo].[UserNameSp]() )
            WHEN N'(newid())'           THEN NULL
            ELSE                        SUBSTRING( COLUMN_DEFAULT, 2, LEN( COLUMN_DEFAULT ) - 2 )
          END
        , cols.DATA_TYPE
        , cols.DOMAIN_NAME
        , cols.CHARACTER_MAXIMUM_LENGTH
        , cols.NUMERIC_PRECISION
        , cols.NUMERIC_SCALE
        , cols.IS_NULLABLE
        , (SELECT kcu.ORDINAL_POSITION
        FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE kcu
        LEFT OUTER JOIN INFORMATION_SCHEMA.TABLE_CONSTRAINTS tc
                     ON tc.TABLE_NAME = kcu.TABLE_NAME
                    AND tc.CONSTRAINT_NAME = kcu.CONSTRAINT_NAME
        WHERE kcu.TABLE_NAME = cols.TABLE_NAME
          AND tc.CONSTRAINT_TYPE = N'PRIMARY KEY'
          AND kcu.COLUMN_NAME = cols.COLUMN_NAME) AS KEY_SEQ
FROM INFORMATION_SCHEMA.COLUMNS cols
WHERE TABLE_NAME = @tableOrView";

	private string sqlConnectString;
	private TableColumnSchemaMap tableColumnSchemaMap;
	private readonly object tableColumnSchemaMapCreateLock = new object ();

	private class TableColumnSchemaMap : Dictionary<string, ColumnSchemaInfoMap> { }
}

}
