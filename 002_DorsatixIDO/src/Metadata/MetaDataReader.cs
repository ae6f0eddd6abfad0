using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata
{
    /// <summary>
    /// A reader over a metadata command, owning the connection it runs on.
    /// </summary>
    public class MetaDataReader : IDisposable
    {
        private readonly SqlConnection connection;
        private readonly SqlCommand command;
        private IDataReader reader;

        public MetaDataReader(SqlConnection connection, SqlCommand command)
        {
            this.connection = connection;
            this.command = command;
        }

        /// <summary>
        /// Runs the command on first use.
        /// </summary>
        public IDataReader DataReader
        {
            get
            {
                if (reader == null)
                    reader = command.ExecuteReader();
                return reader;
            }
        }

        public void Dispose()
        {
            if (reader != null)
                reader.Dispose();
            command.Dispose();
            connection.Dispose();
        }
    }

    public interface IMetaDataProviderBase
    {
    }

    public interface IIDOMetadataBase
    {
        IFilterCollection Filters { get; }
    }

    /// <summary>
    /// What a metadata loader builds.
    /// </summary>
    public class IDOMetadata
    {
    }

    public class DBColumnLengthBase
    {
    }

    /// <summary>
    /// A row filter of an IDO for a user or group: a filter in the IDO's property names.
    /// </summary>
    public class Filter
    {
        public Filter(string userOrGroupName, string filterText)
        {
            UserOrGroupName = userOrGroupName;
            FilterText = filterText;
        }

        public string UserOrGroupName { get; private set; }
        public string FilterText { get; private set; }
    }

    public interface IFilterCollection
    {
        /// <summary>
        /// The filters of a user or group.
        /// </summary>
        IEnumerable<Filter> this[string userOrGroupName] { get; }
        IEnumerable<Filter> All { get; }
        int Count { get; }
    }

    /// <summary>
    /// The filters of an IDO, read from table IDOFilter.
    /// </summary>
    internal class FilterCollection : MetaDataCacheObject, IFilterCollection
    {
        private readonly List<Filter> filters = new List<Filter>();

        public FilterCollection(MetaDataCacheObject owner)
            : base(owner)
        {
        }

        public void Initialize(string idoName)
        {
            using (SqlDb.CreateSuppressTransactionScope())
            using (SqlConnection con = SqlDb.ConnectionFromProfile(IDORuntime.AppConnectionProfile))
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT UserOrGroupName, FilterText FROM IDOFilter WHERE CollectionName = @idoName";
                cmd.Parameters.AddWithValue("@idoName", idoName);
                using (IDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        filters.Add(new Filter(reader.GetString(0), reader.GetString(1)));
            }
        }

        public IEnumerable<Filter> this[string userOrGroupName]
        {
            get { return filters.FindAll(f => TextUtil.CompareNoCaseInv(f.UserOrGroupName, userOrGroupName) == 0); }
        }

        public IEnumerable<Filter> All { get { return filters; } }

        public int Count { get { return filters.Count; } }
    }
}
