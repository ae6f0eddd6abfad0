/*
 * Holds a fixed description of one database column: its name, default text, domain name, SQL and
 * Dorsatix types, length, precision, key position and nullability. The constructor sets every
 * value once, and read-only properties expose them. ColumnSchemaInfoMap groups the columns of one
 * table, and SchemaInfoCache keys it by lowercased column name.
 */
#define Csha
using System;
using System.Data;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.DataAccess {

internal class ColumnSchemaInfo
{
	public ColumnSchemaInfo(string columnName, string defaultValue, string columnDataType, SqlDbType sqlDataType, string dorsatixTypeName,
		int length, int precision, int keySequence, bool nullable)
	{
		this.columnName = columnName;
		this.defaultValue = defaultValue;
		this.columnDataType = columnDataType;
		this.sqlDataType = sqlDataType;
		this.dorsatixTypeName = dorsatixTypeName;
		this.length = length;
		this.precision = precision;
		this.keySequence = keySequence;
		this.nullable = nullable;
	}

	public string ColumnName { get { return this.columnName; } }
	public string Default { get { return this.defaultValue; } }
	public string ColumnDataType { get { return this.columnDataType; } }

	public SqlDbType SqlDataType { get { return this.sqlDataType; } }
	public string DorsatixTypeName { get { return this.dorsatixTypeName; } }

	/// <summary>
	/// When filled by SchemaInfoCache, Length is the character maximum length, or the numeric
	/// precision when that is null. Precision holds the numeric scale.
	/// </summary>
	public int Length { get { return this.length; } }
	public int Precision { get { return this.precision; } }
	/// <summary>
	/// The 1-based position in the primary key, or 0 for a column outside the key.
	/// </summary>
	public int KeySequence { get { return this.keySequence; } }
	public bool Nullable { get { return this.nullable; } }

	private string columnName;
	private string defaultValue;
	private string columnDataType;

	private SqlDbType sqlDataType;
	private string dorsatixTypeName;

	private int length;
	private int precision;
	private int keySequence;
	private bool nullable;
}

internal class ColumnSchemaInfoMap: System.Collections.Generic.Dictionary<string, ColumnSchemaInfo> {

}

}
