/*
 * Read-only set of PropertyClass definitions with lookup by class name, enumeration through
 * AllClasses, and a count.
 */
using System.Collections;
using System.Collections.Generic;

using Dorsatix.IDO.DataAccess;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.Metadata
{
    #region IPropertyClassCollection interface
    public interface IPropertyClassCollection
    {
        PropertyClass this[string className] {get;}
        IEnumerable<PropertyClass> AllClasses { get; }
        int Count { get; }
    }
    #endregion IPropertyClassCollection interface
}
