/*
 * Loads and indexes the methods of one IDO from the metadata provider. Initialize runs three reads
 * in a fixed order: methods first, then their parameters, then result-set property names. The
 * later two reads look up each row's method by name through the indexer, so they depend on the
 * first pass having filled the map. Methods are stored by upper-cased name, which makes lookups
 * case-insensitive.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Data;

namespace Dorsatix.IDO.Metadata
{
    using Dorsatix.Core.Configuration;
    using Dorsatix.Core.DataAccess;

    internal class MethodCollection : MetaDataCacheObject, IMethodCollection
    {
        private Dictionary<string, Method> methodMap = new Dictionary<string, Method>();

        public MethodCollection(MetaDataCacheObject owner)
            : base(owner)
        {
        }

        public void Initialize(string idoName)
        {
            // With no metadata provider nothing is read and the collection stays empty.
            if (MDProvider != null)
            {
                // All three reads share the scope returned by
                // SqlDb.CreateSuppressTransactionScope, which is disposed after the last one.
                using (SqlDb.CreateSuppressTransactionScope())
                {
                    // loading methods
                    using (MetaDataReader mdr = MDProvider.GetMethodReader(idoName, DevelopmentFlag))
                    {
                        using (MGDataReader reader = new MGDataReader(mdr.DataReader))
                        {
                            while (reader.Read())
                            {
                                Method method = new Method(reader.GetString(0), this);

                                method.Description = reader.GetValue<string>(1, string.Empty);
                                method.StoredProcedure = reader.GetValue<string>(2, string.Empty);

                                // A null type column reads as 0 before the cast.
                                MethodType methodType = (MethodType) reader.GetValue<int>(3, 0);
                                // The two flags overlap: ExtCustomLoad sets both, StdCustomLoad
                                // sets only IsCustomLoad, ExtFunction sets only
                                // IsExtensionClassMethod, and any other type sets neither.
                                method.IsCustomLoad = ((methodType == MethodType.StdCustomLoad) || (methodType == MethodType.ExtCustomLoad));
                                method.IsExtensionClassMethod = ((methodType == MethodType.ExtCustomLoad) || (methodType == MethodType.ExtFunction));

                                // Only the value 1 enables the transaction flag; 0 or any other
                                // number leaves it off.
                                method.UseTransaction = (reader.GetInt16(4) == 1);

                                Add(method);
                            }
                        }
                    }

                    // loading method parameters
                    using (MetaDataReader mdr = MDProvider.GetMethodParametersReader(idoName, null, DevelopmentFlag))
                    {
                        IDataReader reader = mdr.DataReader;
                        while (reader.Read())
                        {
                            string methodName = reader.GetString(0);
                            Method method = this[methodName];
                            // Parameter rows naming a method not loaded in the first pass are
                            // dropped.
                            if (method != null)
                            {
                                // Column 2 is the sequence that keys the parameter in its
                                // collection, so two rows with the same sequence leave only the
                                // later one.
                                MethodParameter mp = new MethodParameter(reader.GetInt16(2));
                                mp.Name = reader.GetString(1);
                                mp.Input = (reader.GetInt16(7) == 1);
                                mp.Output = (reader.GetInt16(8) == 1);
                                mp.DataType = reader.GetString(3);
                                method.Parameters.Add(mp);
                            }
                        }
                    }

                    // loading method result properties
                    using (MetaDataReader mdr = MDProvider.GetMethodResultSetReader(idoName, DevelopmentFlag))
                    {
                        IDataReader reader = mdr.DataReader;
                        while (reader.Read())
                        {
                            string methodName = reader.GetString(0);
                            Method method = this[methodName];
                            // As in the parameter pass, rows for unknown methods are skipped.
                            if (method != null)
                                method.ResultSetProperties.Add(reader.GetString(1));
                        }
                    }
                }
            }
        }

        public void Add(Method method)
        {
            // Upper-casing with the invariant culture makes "Load" and "LOAD" one key; adding a
            // method whose name matches an existing one replaces it rather than failing.
            methodMap[method.Name.ToUpperInvariant()] = method;
        }

        public Method this[string methodName]
        {
            get
            {
                Method method;

                // Returns null instead of throwing for an unknown name; a null methodName throws
                // when upper-cased.
                if (!methodMap.TryGetValue(methodName.ToUpperInvariant(), out method))
                {
                    method = null;
                }

                return method;
            }
        }

        public IEnumerable<Method> All
        {
            get { return methodMap.Values; }
        }

        public int Count
        {
            get { return methodMap.Count; }
        }
    }
}
