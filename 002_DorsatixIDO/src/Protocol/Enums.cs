using System;

namespace Dorsatix.IDO.Protocol
{
    public enum RequestType
    {
        GetPropertyInfo,
        LoadCollection,
        UpdateCollection,
        Invoke,
        GetIDONames,
    }

    /// <summary>
    /// Previous and Last read backwards from the bookmark or the end; PrevRows and LastRows are
    /// their other names.
    /// </summary>
    public enum LoadCollectionType
    {
        First,
        Next,
        Previous,
        Last,
        PrevRows = Previous,
        LastRows = Last,
    }

    /// <summary>
    /// Default leaves the choice to the runtime's configured read mode. DefaultRead,
    /// ForceCommittedRead and DirtyRead are the same modes under other names.
    /// </summary>
    public enum ReadMode
    {
        Default,
        Committed,
        Uncommitted,
        DefaultRead = Default,
        ForceCommittedRead = Committed,
        DirtyRead = Uncommitted,
    }

    /// <summary>
    /// Actions of update items, and masks of them. Deleted and Remove are Delete; Invalid selects
    /// the inserts and updates, and UpdateNestedCollectionOnly the deletes, of a collection whose
    /// nested collections are saved apart.
    /// </summary>
    [Flags]
    public enum UpdateAction
    {
        Insert = 1,
        Update = 2,
        Delete = 4,
        Deleted = Delete,
        Remove = Delete,
        All = Insert | Update | Delete,
        Invalid = Insert | Update,
        UpdateNestedCollectionOnly = Delete,
    }

    /// <summary>
    /// None saves a whole collection in one transaction; Item saves each item in its own.
    /// </summary>
    public enum TxnScope
    {
        None,
        Item,
    }

    /// <summary>
    /// Every right is All, also called Full.
    /// </summary>
    [Flags]
    public enum ObjectPrivileges
    {
        None = 0,
        Read = 1,
        Write = 2,
        Invoke = 4,
        All = Read | Write | Invoke,
        Full = All,
    }

    public enum SecuredObjectType
    {
        IDO,
    }

    public enum MGSessionType
    {
        None,
        Interactive,
        Service,
    }

    public static class MGSessionTypeConverter
    {
        /// <summary>
        /// None for a text that names no session type.
        /// </summary>
        public static MGSessionType FromString(string value)
        {
            MGSessionType type;
            return Enum.TryParse(value, true, out type) ? type : MGSessionType.None;
        }
    }

    public static class PropertyNames
    {
        public const string SESSION_TYPE = "SessionType";
    }
}
