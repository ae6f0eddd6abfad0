/*
 * Internal contract for reading database schema facts by table name: whether the table exists, its
 * column schema map, and the default value of a column.
 */
using System.Data.SqlClient;

using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Cache;
using Dorsatix.Core.Common.DataAccess;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.Metadata
{
    internal interface IMetadataCacheOwner
    {
        string GetDefaultValueFromSchema(string tableName, string columnName);
        bool TableExists(string tableName);
        ColumnSchemaInfoMap GetTableSchema(string tableName);
    }
}
