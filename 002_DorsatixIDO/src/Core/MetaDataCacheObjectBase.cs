using Dorsatix.IDO.Metadata;

namespace Dorsatix.Core
{
    /// <summary>
    /// Base of the metadata objects: each has an owner, whose development flag, derived-IDO flag
    /// and owner path it reports unless it overrides them.
    /// </summary>
    public abstract class MetaDataCacheObjectBase
    {
        private readonly MetaDataCacheObjectBase owner;

        protected MetaDataCacheObjectBase()
        {
        }

        protected MetaDataCacheObjectBase(MetaDataCacheObjectBase owner)
        {
            this.owner = owner;
        }

        public virtual int DevelopmentFlag
        {
            get { return owner == null ? 0 : owner.DevelopmentFlag; }
        }

        public virtual bool IsDerivedIDO
        {
            get { return owner != null && owner.IsDerivedIDO; }
        }

        /// <summary>
        /// The dotted path of the owning objects; empty at the root.
        /// </summary>
        public virtual string OwnedBy
        {
            get { return owner == null ? string.Empty : owner.OwnedBy; }
        }

        public virtual IMetaDataProviderBase MDProviderBase
        {
            get { return null; }
        }
    }
}
