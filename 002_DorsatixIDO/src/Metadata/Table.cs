/*
 * Describes one table of an IDO by alias, name, type and join settings, and orders tables through
 * IComparable. TableTypeFromCode maps stored numeric codes to TableType. CompareTo sorts Primary
 * tables first, then Base, then Secondary, and breaks ties by alias.
 */
using System;

namespace Dorsatix.IDO.Metadata
{
    public class Table : MetaDataCacheObject, IComparable
    {
        #region Public Properties

        public string Alias
        {
            get { return tableAlias; }
        }

        public string Name
        {
            get { return tableName; }
            set { tableName = value; }
        }

        public TableType TableType
        {
            get { return tableType; }
            set { tableType = value; }
        }

        public TableJoinType JoinType
        {
            get { return joinType; }
            set { joinType = value; }
        }

        public string JoinClause
        {
            get { return joinClause; }
            set { joinClause = value; }
        }

        #endregion

        #region Constructors/Destructor

        // this constructor is used for constructing "owned" objects
        public Table(string alias, MetaDataCacheObject owner)
            : base(owner)
        {
            // set table alias now...
            tableAlias = alias;
        }

        /// <summary>
        /// Ownerless table that is always marked Primary, with an empty join clause and join type
        /// None.
        /// </summary>
        public Table(string tableName, string alias)
            : base(null)
        {
            this.tableName = tableName;
            tableAlias = alias;
            TableType = TableType.Primary;
        }

        #endregion

        #region Protected/Private Methods

        /// <summary>
        /// Only codes 1 and 3 are recognized; any other value, including 0 or 2, falls back to
        /// Secondary.
        /// </summary>
        internal static TableType TableTypeFromCode(short code)
        {
            TableType tt = TableType.Secondary;

            if (code == 1)
            {
                tt = TableType.Base;
            }
            else if (code == 3)
            {
                tt = TableType.Primary;
            }

            return tt;
        }

        /// <summary>
        /// Any non-Table object sorts after this one. Two tables of the same type compare by alias.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            int compareValue;
            Table t = obj as Table;

            if (t == null)
            {
                compareValue = -1;
            }
            else if (TableType == TableType.Primary && t.TableType != TableType.Primary)
            {
                // Primary sorts before every other type; if both tables are Primary, neither of
                // these two branches fires and the alias comparison decides.
                compareValue = -1;
            }
            else if (t.TableType == TableType.Primary && TableType != TableType.Primary)
            {
                compareValue = 1;
            }
            else if (TableType == t.TableType)
            {
                // String.CompareTo compares aliases culture-sensitively, so a Base table with
                // alias a sorts before a Base table with alias b.
                compareValue = Alias.CompareTo(t.Alias);
            }
            else if (TableType == TableType.Base)
            {
                // The remaining case has two different non-Primary types: Base sorts before
                // Secondary, so Base against Secondary gives -1 and Secondary against Base gives
                // 1.
                compareValue = -1;
            }
            else
            {
                compareValue = 1;
            }

            return compareValue;
        }

        #endregion

        #region Private Fields

        private string tableName = string.Empty;
        private string tableAlias = string.Empty;
        private string joinClause = string.Empty;
        private TableType tableType = TableType.Primary;
        private TableJoinType joinType = TableJoinType.None;

        #endregion
    }
}
