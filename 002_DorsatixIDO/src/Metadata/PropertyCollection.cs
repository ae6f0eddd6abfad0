/*
 * Loads the properties of one IDO from the metadata provider and indexes them by name and, for key
 * properties, by key sequence. Each row also yields a fresh attribute set registered with the
 * provider under a new Guid, which is how Property.GetEffectiveAttribute later finds that
 * property's attributes. Non-derived IDOs then get the two virtual properties _ItemId and
 * _ItemWarnings.
 */
using System;
using System.Collections.Generic;
using System.Text;

using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.Core.DataAccess;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.Metadata
{
    internal class PropertyCollection : MetaDataCacheObject, IPropertyCollection
    {
        public PropertyCollection (MetaDataCacheObject owner)
            : base(owner)
        {
        }

        public void Initialize(string idoName)
        {
            using (SqlDb.CreateSuppressTransactionScope())
            {
                using (MetaDataReader mdr = MDProvider.GetPropertyReader(idoName, DevelopmentFlag))
                {
                    using (MGDataReader reader = new MGDataReader(mdr.DataReader))
                    {
                        while (reader.Read())
                        {
                            // common...
                            string propertyName = reader.GetString(0);
                            // A null key sequence reads as 0, which keeps the property out of the
                            // key map.
                            short keySeq = reader.GetValue<short>(7, (short) 0);

                            // create property object
                            Property property = new Property(propertyName, keySeq, this);

                            property.PropertyClass = reader.GetValue<string>(2, string.Empty);
                            // The implementation code is turned into text and parsed back as an
                            // enum, so a code such as 1 maps to the PropertyImpl member with that
                            // value.
                            property.Implementation = (PropertyImpl) Enum.Parse(typeof (PropertyImpl), reader.GetInt16(3).ToString());
                            property.TableAlias = reader.GetValue<string>(6, string.Empty);
                            property.ColumnName = reader.GetValue<string>(4, string.Empty);
                            property.PseudoKey = (reader.GetValue<short>(10, (short)0) != 0);
                            property.Expression = reader.GetValue<string>(9, string.Empty);
                            property.SubcollectionName = reader.GetValue<string>(8, string.Empty);

                            // Note: the propety attribute set is not resolved, thus we have to create a temporary attribute set instance
                            // that will be resolved later by setting it as the resolver for the attribute set.
                            property.AttributeSetId = Guid.NewGuid();
                            AttributeSet attributeSet = new AttributeSet(property.AttributeSetId, reader.GetInt32(11));
                            // The attribute set reads from the same underlying data reader,
                            // positioned on the current row.
                            attributeSet.InitFromPropertyReader(mdr.DataReader);

                            MDProvider.AttributeSets.Add(attributeSet);

                            // add property to our collection
                            Add(property);
                        }
                    }
                }
            }

            // add derived 'virtual' properties...
            if (!IsDerivedIDO)
            {
                // Virtual properties have key sequence 0, so they enter only the name map.
                Add(VirtualProperty.CreateItemID(this));
                Add(VirtualProperty.CreateItemWarnings(this));
            }
        }

        /// <summary>
        /// Name lookups are case-sensitive, unlike MethodCollection's. Adding a name already
        /// present replaces the earlier property, and a repeated key sequence likewise replaces the
        /// earlier key property.
        /// </summary>
        public void Add(Property property)
        {
            // add property to the name map
            propertyMap[property.Name] = property;

            // add property to key map (if its a key property)
            if (property.KeySequence > 0)
            {
                keyPropertyMap[property.KeySequence] = property;
            }
        }

        public Property this[string propertyName]
        {
            get
            {
                Property property;

                // Returns null for an unknown name rather than throwing.
                if (!propertyMap.TryGetValue(propertyName, out property))
                {
                    property = null;
                }

                return property;
            }
        }

        /// <summary>
        /// Counts distinct key sequences above zero; for example, sequences 1 and 2 give 2.
        /// </summary>
        public int KeyPropertyCount
        {
            get { return keyPropertyMap.Count; }
        }

        public IEnumerable<Property> All
        {
            get { return propertyMap.Values; }
        }

        public int Count
        {
            get { return propertyMap.Count; }
        }

        public Property GetKeyProperty(short keySequence)
        {
            Property property;

            if (!keyPropertyMap.TryGetValue(keySequence, out property))
            {
                property = null;
            }

            return property;
        }

        private Dictionary<String, Property> propertyMap = new Dictionary<String, Property>();
        private Dictionary<Int16, Property> keyPropertyMap = new Dictionary<Int16, Property>();
    }
}
