/*
 * Serves as the base event context for one IDO. It reports the IDO's name and the initiator
 * details held in IDORuntime.Context, and for every other question it gives a neutral answer:
 * empty strings, zero rows, a record cap of -1, the text of IDONull.Value, null blobs and no row
 * pointer. Every setter here drops its input. Most members are virtual so a subclass can supply
 * real data for a particular kind of request. Every *IsApplicable flag returns true at this level.
 */
using System;

using Dorsatix.EventSystem;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.IDO
{
    internal class EventSystemFrameworkContext : IFrameworkEventContext
    {
        /// <summary>
        /// Kept from the constructor and never replaced. IDO reads its Name on each access, so a
        /// null ido here makes IDO throw.
        /// </summary>
        private IVirtualIDO ido;

        public EventSystemFrameworkContext(IVirtualIDO ido)
        {
            this.ido = ido;
        }

        /// <summary>
        /// Lets subclasses reach the wrapped IDO without a public setter.
        /// </summary>
        protected IVirtualIDO EventIDO
        {
            get { return ido; }
        }
        #region IFrameworkContext Members

        public string IDO
        {
            get { return ido.Name; }
        }

        public string InitiatorType
        {
            get { return IDORuntime.Context.InitiatorType; }
        }

        public string InitiatorName
        {
            get { return IDORuntime.Context.InitiatorName; }
        }

        public string Initiator
        {
            get { return IDORuntime.Context.Initiator; }
        }

        /// <summary>
        /// An empty string stands for "nothing supplied" in these request-detail getters;
        /// subclasses override the ones their request type carries.
        /// </summary>
        public virtual string FilterString
        {
            get { return string.Empty; }
        }

        public virtual string LoadFlags
        {
            get { return string.Empty; }
        }

        public virtual string PropertyNames
        {
            get { return string.Empty; }
        }

        public virtual string PostQueryActions
        {
            get { return string.Empty; }
        }

        /// <summary>
        /// The setter discards the value, so the getter keeps returning an empty string unless a
        /// subclass overrides both accessors.
        /// </summary>
        public virtual string CustomInsert
        {
            get { return string.Empty; }
            set {}
        }

        public virtual string CustomUpdate
        {
            get { return string.Empty; }
            set {}
        }

        public virtual string CustomDelete
        {
            get { return string.Empty; }
            set {}
        }

        /// <summary>
        /// Unlike the neighbouring members, VariableName and VariableValue are not virtual, so
        /// subclasses cannot change them. Here they always read as empty, and writes to
        /// VariableValue are ignored.
        /// </summary>
        public string VariableName
        {
            get { return string.Empty; }
        }

        public string VariableValue
        {
            get { return string.Empty; }
            set {}
        }

        /// <summary>
        /// -1 is returned as the record cap and 0 as the row count, so a caller looping over Rows
        /// does nothing.
        /// </summary>
        public virtual int RecordCap
        {
            get { return -1; }
        }

        public virtual int Rows
        {
            get { return 0; }
        }

        /// <summary>
        /// Returns the string form of IDONull.Value rather than an empty string, for any row number
        /// and property name; the blob variant below returns null instead.
        /// </summary>
        public virtual string PropertyValue(int rowNumber, string propertyName)
        {
            return IDONull.Value.ToString();
        }

        public virtual byte[] PropertyValueAsBlob(int rowNumber, string propertyName)
        {
            return null;
        }

        /// <summary>
        /// Setters accept any row or name and do nothing; values written through this base context
        /// are lost.
        /// </summary>
        public virtual void SetPropertyValue(int rowNumber, string propertyName, string propertyValue)
        {}

        public virtual void SetPropertyValue(int rowNumber, string propertyName, byte[] propertyValue)
        {}

        public virtual string PropertyValue(string propertyName)
        {
            return IDONull.Value.ToString();
        }

        public virtual byte[] PropertyValueAsBlob(string propertyName)
        {
            return null;
        }

        public virtual void SetPropertyValue(string propertyName, string propertyValue)
        {}

        public virtual void SetPropertyValue(string propertyName, byte[] propertyValue)
        {}

        public virtual bool PropertyModified(string propertyName)
        {
            return false;
        }

        /// <summary>
        /// A null Guid? means no row is identified.
        /// </summary>
        public virtual Guid? GetRowPointer()
        {
            return null;
        }

        public virtual string MethodName
        {
            get { return string.Empty; }
        }

        public virtual int MethodParms
        {
            get { return 0; }
        }

        /// <summary>
        /// Returns the IDONull text for any position, including out-of-range ones, because nothing
        /// is indexed here.
        /// </summary>
        public virtual string MethodParm(int parmPosition)
        {
            return IDONull.Value.ToString();
        }

        public virtual void SetMethodParm(int parmPosition, string internalValue)
        {}


        /// <summary>
        /// Every applicability flag answers true here; a subclass overrides the flag alongside the
        /// member it governs when that member does not apply.
        /// </summary>
        public virtual bool CustomInsertIsApplicable
        {
            get { return true; }
        }

        public virtual bool CustomUpdateIsApplicable
        {
            get { return true; }
        }

        public virtual bool CustomDeleteIsApplicable
        {
            get { return true; }
        }

        public virtual bool VariableNameIsApplicable
        {
            get { return true; }
        }

        public virtual bool VariableValueIsApplicable
        {
            get { return true; }
        }

        public virtual bool RecordCapIsApplicable
        {
            get { return true; }
        }

        public virtual bool PropertyValue_row_IsApplicable
        {
            get { return true; }
        }

        public virtual bool RowsIsApplicable
        {
            get { return true; }
        }

        public virtual bool PropertyValueIsApplicable
        {
            get { return true; }
        }

        public virtual bool PropertyModifiedIsApplicable
        {
            get { return true; }
        }

        public virtual bool MethodNameIsApplicable
        {
            get { return true; }
        }

        public virtual bool MethodParmsIsApplicable
        {
            get { return true; }
        }

        public virtual bool MethodParmIsApplicable
        {
            get { return true; }
        }
        #endregion
    }
}
