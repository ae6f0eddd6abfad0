/*
 * Extends IMetaDataProviderBase with the property class and attribute set collections. It adds
 * factories for MetaDataReader objects that list IDOs and read each part of an IDO's schema:
 * tables, properties, methods with their parameters and result sets, key columns, property
 * classes, custom assemblies and UET properties.
 */
using System.Data.SqlClient;

using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Options;

namespace Dorsatix.IDO.Metadata
{
    #region IMetaDataProvider interface
    public interface IMetaDataProvider : IMetaDataProviderBase
    {
        IPropertyClassCollection PropertyClasses { get; }
        IAttributeSetCollection AttributeSets { get;}
        
        #region Metadata Read Methods
        
        //Readers to enumerate IDOs
        MetaDataReader GetIDOListReader(string projectFilter);
        MetaDataReader GetIDOReader(string projectFilter, string idoFilter, string userID);
        
        //Readers for schema definitions
        MetaDataReader GetTablesReader(string idoName, int developmentFlag);
        MetaDataReader GetPropertyReader(string idoName, int developmentFlag);
        MetaDataReader GetMethodReader(string idoName, int developmentFlag);
        MetaDataReader GetMethodParametersReader(string idoName, string methodFilter, int developmentFlag);
        MetaDataReader GetMethodResultSetReader(string idoName, int developmentFlag);
        MetaDataReader GetKeyColumnReader(string idoName, int developmentFlag);
        MetaDataReader GetPropertyClassReader();
        /// <summary>
        /// Unlike the other schema readers, this one takes a nullable developmentFlag, and
        /// includeAssemblyImage chooses whether the assembly image is part of the read.
        /// </summary>
        MetaDataReader GetCustomAssemblyReader(string assemblyName, int? developmentFlag, bool includeAssemblyImage);
        MetaDataReader GetUETPropertyReader(string tableName, string alias);
        #endregion Metadata Read Methods
    }
    #endregion IMetaDataProvider interface
}
