using System.Data.SqlClient;

namespace Dorsatix.Core.Framework
{
    /// <summary>
    /// Base of a metadata cache, which reads its metadata over connections it opens.
    /// </summary>
    public abstract class MetaDataCacheBase
    {
        /// <summary>
        /// An open connection; the caller disposes it.
        /// </summary>
        public abstract SqlConnection GetConnection();
    }
}
