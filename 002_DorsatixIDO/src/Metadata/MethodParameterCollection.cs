/*
 * Stores method parameters in a Hashtable keyed by each parameter's sequence number and exposes
 * them through ICollection.
 */
using System;
using System.Collections;

namespace Dorsatix.IDO.Metadata
{
    public class MethodParameterCollection : System.Collections.ICollection
    {
        #region Constructors/Destructor

        public MethodParameterCollection() {}

        #endregion

        #region Public Methods

        /// <summary>
        /// Adding a parameter whose sequence is already present replaces the earlier one.
        /// </summary>
        public void Add(MethodParameter param)
        {
            mParameterMap[Convert.ToInt32(param.Sequence)] = param;
        }

        #endregion

        #region Properties

        /// <summary>
        /// The index is a sequence number, not a position: with sequences 1 and 3, this[2] returns
        /// null.
        /// </summary>
        public MethodParameter this[int index]
        {
            get { return mParameterMap[index] as MethodParameter; }
        }

        #endregion

        #region ICollection Members

        public bool IsSynchronized
        {
            get { return mParameterMap.IsSynchronized; }
        }

        public int Count
        {
            get { return mParameterMap.Count; }
        }

        public object SyncRoot
        {
            get { return mParameterMap.SyncRoot; }
        }

        public void CopyTo(Array array, int index)
        {
            mParameterMap.Values.CopyTo(array, index);
        }

        #endregion

        #region IEnumerable Members

        /// <summary>
        /// Enumeration and CopyTo follow the Hashtable's own ordering of values, which is not
        /// defined as sequence order.
        /// </summary>
        public IEnumerator GetEnumerator()
        {
            return mParameterMap.Values.GetEnumerator();
        }

        #endregion

        #region Private Fields

        private Hashtable mParameterMap = new Hashtable();

        #endregion
    }
}
