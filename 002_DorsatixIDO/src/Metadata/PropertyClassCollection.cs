/*
 * Loads every property class from the metadata provider's reader into a name-keyed map and offers
 * lookup, enumeration and a count. For each row, Load builds a PropertyClass, gives it a fresh
 * AttributeSetId and registers a matching AttributeSet with the provider. PropertyClass.Attributes
 * later finds that class's attributes through this id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Dorsatix.Core.Configuration;
using System.Data;
using System.Diagnostics;

namespace Dorsatix.IDO.Metadata
{
    public class PropertyClassCollection : MetaDataCacheObject, IPropertyClassCollection
    {
        private IMetaDataProvider metadataProvider;
        /// <summary>
        /// Keyed by class name with the default ordinal, case-sensitive comparer; 511 is only the
        /// initial capacity.
        /// </summary>
        private Dictionary<string, PropertyClass> propertyClassMap = new Dictionary<string, PropertyClass>(511);

        public PropertyClassCollection(IMetaDataProvider mdProvider)
        {
            if (mdProvider == null)
            {
                throw new ArgumentException(
                    "Invalid argument passed to IDODefinitionCollection constructor.");
            }

            this.metadataProvider = mdProvider;
        }

        public override IMetaDataProvider MDProvider
        {
            get { return this.metadataProvider; }
        }

        public void Load()
        {
            using (SqlDb.CreateSuppressTransactionScope())
            {
                using (MetaDataReader mdReader = this.MDProvider.GetPropertyClassReader())
                {
                    IDataReader dr = mdReader.DataReader;
                    // Columns read: 0 is the class name, 1 the parent class name and 2 the
                    // description. Columns 1 and 2 may be NULL and then keep their String.Empty
                    // defaults. Column 3 is an integer passed to AttributeSet.
                    while (mdReader.DataReader.Read())
                    {
                        PropertyClass propertyClass = new PropertyClass(dr.GetString(0), this);
                        if (!dr.IsDBNull(1))
                        {
                            propertyClass.ParentClassName = dr.GetString(1);
                        }

                        if (!dr.IsDBNull(2))
                        {
                            propertyClass.Description = dr.GetString(2);
                        }

                        // A new GUID on every load, so the id only links this class to the set
                        // registered below and is not stable across loads.
                        propertyClass.AttributeSetId = Guid.NewGuid();
                        this.Add(propertyClass);

                        AttributeSet attributeSet = new AttributeSet(propertyClass.AttributeSetId, dr.GetInt32(3));
                        attributeSet.InitFromPropertyClassReader(dr);
                        this.MDProvider.AttributeSets.Add(attributeSet);
                    }
                }
            }

            Trace.WriteLine(string.Format("Loaded {0} property classes", this.propertyClassMap.Count.ToString()));
        }

        public void Add(PropertyClass propertyClass)
        {
            // Indexer assignment, so a duplicate name replaces the earlier entry instead of
            // throwing.
            this.propertyClassMap[propertyClass.Name] = propertyClass;
        }

        public PropertyClass this[string className]
        {
            get
            {
                PropertyClass propertyClass;
                if (!this.propertyClassMap.TryGetValue(className, out propertyClass))
                {
                    // A missing name gives null rather than an exception. GetEffectiveAttribute
                    // relies on this when a parent class is absent.
                    propertyClass = null;
                }

                return propertyClass;
            }
        }

        public IEnumerable<PropertyClass> AllClasses
        {
            get
            {
                // Lazily enumerates the map's values; changing the map during enumeration makes
                // the iterator throw.
                foreach (PropertyClass propertyClass in this.propertyClassMap.Values)
                {
                    yield return propertyClass;
                }
            }
        }

        public int Count
        {
            get
            {
                return this.propertyClassMap.Count;
            }
        }
    }
}
