/*
 * A non-generic ICollection of AttributeSet objects that adds get and set by the set's Guid and an
 * Add method.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Cache;
using Dorsatix.IDO.DataAccess;

namespace Dorsatix.IDO.Metadata
{
    #region IAttributeSetCollection interface
    public interface IAttributeSetCollection : ICollection
    {
        AttributeSet this[Guid attrSetId] { get; set; }
        void Add(AttributeSet attrSet);
    }
    #endregion IAttributeSetCollection interface
}
