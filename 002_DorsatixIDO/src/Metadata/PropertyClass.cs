using System;

namespace Dorsatix.IDO.Metadata
{
    /// <summary>
    /// One property class row with an optional parent class, forming the inheritance chain used to
    /// resolve attributes.
    /// </summary>
    public class PropertyClass : MetaDataCacheObject
    {
        private string mName = String.Empty;
        private string mParentClassName = String.Empty;
        private string mDescription = String.Empty;
        private Guid mAttributeSetId = Guid.Empty;

        public PropertyClass(string className, MetaDataCacheObject owner)
            : base(owner)
        {
            this.mName = className;
        }

        public string Name
        {
            get
            {
                return this.mName;
            }
        }

        public string ParentClassName
        {
            get
            {
                return this.mParentClassName;
            }

            set
            {
                this.mParentClassName = value;
            }
        }

        public string Description
        {
            get
            {
                return this.mDescription;
            }

            set
            {
                this.mDescription = value;
            }
        }

        public Guid AttributeSetId
        {
            get
            {
                return this.mAttributeSetId;
            }

            set
            {
                this.mAttributeSetId = value;
            }
        }

        public AttributeSet Attributes
        {
            get
            {
                // Looked up through the provider's attribute sets on each access, by the id
                // assigned when the class was loaded.
                return this.MDProvider.AttributeSets[this.AttributeSetId];
            }
        }

        /// <summary>
        /// Gets the property class's attribute value for the requested attribute, or, if not explicitly defined
        /// for this class, the inherited attribute value for the nearest class in the inheritance chain that defines
        /// the requested attribute.  If the requested attribute is not defined by this class or any class
        /// in its inheritance chain, null is returned.
        /// </summary>
        /// <param name="attrName"></param>
        /// <returns></returns>
        public string GetEffectiveAttribute(AttributeName attrName)
        {
            AttributeSet attrSet = this.Attributes;
            string currValue = null;

            if (attrSet != null)
            {
                 // A null value means this class does not define the attribute, which makes the
                 // search fall through to the parent.
                 currValue = attrSet[attrName];
            }

            // Recursion stops at a class with an empty parent name or at a parent name that is not
            // in the cache. A chain in which a class is its own ancestor is not checked here and
            // would recurse without end.
            if ((currValue == null) && (ParentClassName != String.Empty))
            {
                PropertyClass parentClass = MDProvider.PropertyClasses[this.ParentClassName];
                if (parentClass != null)
                {
                    currValue = parentClass.GetEffectiveAttribute(attrName);
                }
            }

            return currValue;
        }
        
    }



}
