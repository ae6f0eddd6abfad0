/*
 * Read-only set of Table definitions indexed by alias, with the key column names and the primary
 * base table. IsValidAlias checks an alias without going through the indexer.
 */
using System.Collections;
using System.Collections.Generic;

using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.Metadata
{
    #region ITableCollection interface
    public interface ITableCollection
    {
        Table this[string alias] {get;}
        IEnumerable<Table> AllTables { get; }
        IEnumerable<string> KeyColumnNames { get; }
        Table PrimaryBaseTable { get; }
        int Count { get; }
        bool IsValidAlias(string alias);
    }
    #endregion ITableCollection interface
}
