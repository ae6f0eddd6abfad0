/*
 * Internal contract with one method, LoadMetadata, which takes no arguments and returns an
 * IDOMetadata.
 */
using System.Data.SqlClient;

using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Cache;
using Dorsatix.Core.Common.DataAccess;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.Metadata
{
    internal interface IIDOMetadataLoader
    {
        IDOMetadata LoadMetadata();
    }
}
