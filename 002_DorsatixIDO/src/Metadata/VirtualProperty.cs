/*
 * Provides the unbound, read-only string properties _ItemId and _ItemWarnings that
 * PropertyCollection adds to non-derived IDOs, answering attribute lookups from fixed values
 * instead of metadata.
 */
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata
{
    internal class VirtualProperty : Property
    {
        #region Constructor/Destructor/CreateItemID

        /// <summary>
        /// Key sequence 0 and the Unbound implementation keep it out of the key map and give it no
        /// qualified column name.
        /// </summary>
        private VirtualProperty(string name, MetaDataCacheObject owner)
            : base(name, 0, owner)
        {
            Implementation = PropertyImpl.Unbound;
            Expression = string.Empty;
        }

        #endregion
 
        #region Properties/GetEffectiveAttribute

        public override bool IsItemID
        {
            get { return (Name == "_ItemId"); }
        }

        public override bool IsItemWarnings
        {
            get { return (Name == "_ItemWarnings"); }
        }

        /// <summary>
        /// Bypasses attribute sets and property classes entirely: DataLength, DataType and
        /// IsReadOnly get fixed answers and every other attribute is null, so PropertyAttributes
        /// sees a read-only String with no other settings.
        /// </summary>
        public override string GetEffectiveAttribute(AttributeName attrName)
        {
            string attrValue = null;

            if (attrName == AttributeName.DataLength)
            {
                attrValue = TextUtil.FormatNormalizedInt32(2800);
            }
            else if (attrName == AttributeName.DataType)
            {
                attrValue = "String";
            }
            else if (attrName == AttributeName.IsReadOnly)
            {
                attrValue = "1";
            }

            return attrValue;
        }

        #endregion

        #region Factory methods

        public static Property CreateItemID(MetaDataCacheObject owner)
        {
            return new VirtualProperty("_ItemId", owner);
        }

        public static Property CreateItemWarnings(MetaDataCacheObject owner)
        {
            return new VirtualProperty("_ItemWarnings", owner);
        }

        #endregion
    }
}
