/*
 * Read-only set of Method definitions that can be looked up by name, enumerated through All, and
 * counted.
 */
using System.Collections;
using System.Collections.Generic;

namespace Dorsatix.IDO.Metadata
{
    #region IMethodCollection interface
    public interface IMethodCollection
    {
        Method this[string methodName] {get;}
        IEnumerable<Method> All { get; }
        int Count { get; }
    }
    #endregion IMethodCollection interface
}
