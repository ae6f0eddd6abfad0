/*
 * Read-only set of Property definitions with lookup by name, enumeration and a count. Key
 * properties have their own count and are fetched by a short key sequence number.
 */
using System.Collections;
using System.Collections.Generic;

using Dorsatix.Core.Common;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO.Metadata
{
    #region IPropertyCollection interface
    public interface IPropertyCollection
    {
        Property this[string propertyName] {get;}
        int KeyPropertyCount { get; }
        IEnumerable<Property> All { get; }
        int Count { get; }
        Property GetKeyProperty(short keySequence);
    }
    #endregion IPropertyCollection interface
}
