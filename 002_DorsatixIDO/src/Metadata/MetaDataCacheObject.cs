/*
 * Base for metadata objects that reach their metadata provider through an owner chain. MDProvider
 * asks the owner, recursively, until an overriding root such as IDODefinitionCollection answers,
 * and it returns null for an object with no owner.
 */
using Dorsatix.Core;

namespace Dorsatix.IDO.Metadata
{
	public abstract class MetaDataCacheObject : MetaDataCacheObjectBase
	{
		private MetaDataCacheObject mOwner;

		protected MetaDataCacheObject() : base()
		{
		}

        protected MetaDataCacheObject(MetaDataCacheObject owner) : base(owner)
		{
			this.mOwner = owner;
		}

        public override IMetaDataProviderBase MDProviderBase
        {
            get
            {
                return this.MDProvider;
            }
        }

        public virtual IMetaDataProvider MDProvider
        {
            get
            {
                IMetaDataProvider provider = null;
        
                if (this.mOwner != null)
                    provider = this.mOwner.MDProvider;

                return provider;
            }
        }
	}
}
