using System.Collections.Generic;
using System.Data.SqlClient;

using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.DataAccess
{
	//----------------------------------------------------------------------------
	//	QueryCommand
	//----------------------------------------------------------------------------
    internal class QueryCommand : Command
    {
        //----------------------------
        //	Members
        //----------------------------

        private QueryInfo queryInfo;

		//----------------------------
		//	Construction
		//----------------------------
		/// <summary>
		/// Constructs a <see cref="QueryCommand"/> object.
		/// </summary>
		/// 
		/// <param name="cmdBuilder">The <see cref="cmdBuilder"/> that created this <see cref="QueryCommand"/> object.</param>
		/// <param name="cmd">The <see cref="SqlCommand"/> assigned to this <see cref="QueryCommand"/> object.</param>
		/// <param name="queryInfo">
		/// The <see cref="QueryInfo"/> object for the query.
		/// </param>
		internal QueryCommand(CommandBuilder cmdBuilder, SqlCommand cmd, QueryInfo queryInfo) : this (cmdBuilder, cmd, queryInfo, null) { this.queryInfo = queryInfo; }
		/// <summary>
		/// Constructs a <see cref="QueryCommand"/> object.
		/// </summary>
		/// 
		/// <param name="cmdBuilder">
		/// The <see cref="cmdBuilder"/> that created this <see cref="QueryCommand"/> object.
		/// </param>
		/// <param name="cmd">
		/// The <see cref="SqlCommand"/> assigned to this <see cref="QueryCommand"/> object.
		/// </param>
		/// <param name="queryInfo">
		/// The <see cref="QueryInfo"/> object that will be returned as a result of the query.
		/// </param>
		/// <param name="bookmark">
		/// The <see cref="Bookmark"/> object that will be returned as a result of the query.
		/// </param>
		internal QueryCommand(CommandBuilder cmdBuilder, SqlCommand cmd, QueryInfo queryInfo, Bookmark bookmark) : base(cmdBuilder,cmd)
		{ 
            // The three-argument constructor chains here with a null bookmark, and then sets
            // queryInfo a second time to the same value.
            this.queryInfo = queryInfo;
            // Bookmark is settable only here, so it is fixed once the command is constructed.
            Bookmark = bookmark;
		}
		//----------------------------
		//	Properties
		//----------------------------

		/// <summary>
		/// The list of query properties for this command.
		/// <remarks>
		/// This list can be modified up until the time this <see cref="QueryCommand"/> has been executed.
		/// </remarks>
		/// </summary>
		public List<string> QueryProperties { get { return queryInfo.QueryProperties; } }
        /// <summary>
        /// The <see cref="Bookmark"/> object that will be associated with the result records of this command.
        /// <remarks>
        /// If this <see cref="QueryCommand"/> object yields multiple result sets (i.e. <see cref="QueryCommand.SecondaryCommands"/>)
        /// (i.e. <see cref="IResultSets"/>), this <see cref="Bookmark"/> object will be the first bookmark in that collection.
        /// </remarks>
        /// </summary>
        public Bookmark Bookmark { get; private set; }
		/// <summary>
		/// Retrieves the secondary commands associated with this primary command.
		/// </summary>
		public override IEnumerable<SqlCommand> SecondaryCommands { get { yield break; } }
    }

    /// <summary>
    /// Collects what a query refers to: table aliases, kept without duplicates, and the names of
    /// the properties it returns.
    /// </summary>
    internal class QueryInfo
    {
        //----------------------------
        //	Members
        //----------------------------

        public readonly Core.Common.DistinctStringList ReferencedTables = new Core.Common.DistinctStringList();
        /// <summary>
        /// QueryProperties hands out this list's own List, so additions through either path change
        /// the same list.
        /// </summary>
        private PropertyList queryProps = new PropertyList();

        //----------------------------
        //	Properties
        //----------------------------

		/// <summary>
		/// The IDO <see cref="PropertyDef"/> objects listing the properties the IDO query function
		/// will be returning.
		/// </summary>
		public List<string> QueryProperties { get { return queryProps.List; } }

        //----------------------------
        //	Methods
        //----------------------------

        public void AddTableReference(string tableAlias)
        {
            ReferencedTables.Add(tableAlias);
        }
        /// <summary>
        /// Property names go into a plain List, so adding the same name twice keeps both entries.
        /// </summary>
        public void AddQueryProperty(string propertyName)
        {
            QueryProperties.Add(propertyName);
        }
    }
}
