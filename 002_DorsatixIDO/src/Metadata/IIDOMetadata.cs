/*
 * Describes the read-only shape of an IDO: its tables, properties, methods, primary-key and lock
 * properties, and extension classes. An internal view adds the inherits-from name, the replace
 * flag and the lock owner. The enums classify methods, property kinds, table joins and table
 * roles, as well as property attribute bits and display formats.
 */
using System;

using Dorsatix.IDO.DataAccess;
using Dorsatix.IDO.ObjectModel.Constraint;
using Dorsatix.IDO.Protocol;
using Dorsatix.Core.Common;
using Dorsatix.Core.Common.Utility;

namespace Dorsatix.IDO.Metadata
{
    #region IIDOMetadata interface
    public interface IIDOMetadata : IIDOMetadataBase
    {
        string Name { get; }
        ITableCollection Tables { get; }
        IPropertyCollection Properties { get; }
        IMethodCollection Methods { get; }

        Property[] PrimaryKeyProperties { get; }
        ExtensionClassInfo[] ExtensionClassInfos { get; }

        bool IsPrimaryKey(string propertyName);
        Property[] GetLockProperties(string tableAlias);
        Property[] GetPrimaryLockProperties();
        Property GetPrimaryRowIDProperty();
        Property GetSuspendFlagProperty();
    }

    internal interface IIDOMetadataInternal : IIDOMetadata, IIDOMetadataBase
    {
        string InheritsFrom { get; }
        bool ReplaceFlag { get; }
        string LockedBy { get; }
    }
    #endregion IIDOMetadata interface

    #region MethodType enum
    public enum MethodType
    {
        StdFunction = 0,
        StdCustomLoad = 1, 
        ExtFunction = 2,
        ExtCustomLoad = 3,
    }
    #endregion MethodType enum

    #region PropertyImpl enum
    public enum PropertyImpl
    {
        Bound = 0,
        Derived = 1,
        Unbound = 2,
        Subcollection = 3
    }
    #endregion PropertyImpl enum

    #region TableJoinType enum
    public enum TableJoinType
    {
        /// <summary>
        /// None is -1, so default(TableJoinType) is Inner (0), not None.
        /// </summary>
        None = -1,
        Inner = 0,
        Outer = 1
    }
    #endregion TablejoinType enum

    #region TableType enum
    /// <summary>
    /// The values are 0, 1, 3 and 5, so casting a stored 2 or 4 gives a TableType with no name.
    /// </summary>
    public enum TableType
    {
        Secondary = 0,
        Base = 1,
        Primary = 3,
        SpecialBase = 5
    }
    #endregion TableType enum

    #region PropertyAttributeFlags enum
    /// <summary>
    /// Bits combine, so Nullable | Required is 0x30. ReadOnly (0x0001) and ReadOnlyRecordFlag
    /// (0x10000) are separate bits, so testing for one never matches the other.
    /// </summary>
    [Flags]
    public enum PropertyAttributeFlags
    {
        None = 0x0000,
        ReadOnly = 0x0001,
        Nullable = 0x0010,
        Required = 0x0020,
        Uppercase = 0x0040,
        PseudoKey = 0x0400,
        AutoNumber = 0x4000,
        ReadOnlyRecordFlag = 0x10000,
    }
    #endregion PropertyAttributeFlags enum

    #region DataFormat enum
    /// <summary>
    /// Each value is a single bit, but the enum has no [Flags] attribute. UpperCase | JustifyLeft
    /// is 5, and ToString on that value prints 5.
    /// </summary>
    public enum DataFormat
    {
        None = 0x0000, 
        UpperCase = 0x0001,
        MixedCase = 0x0002,
        JustifyLeft = 0x0004,
        JustifyRight = 0x0008, 
        JustifyCenter = 0x0010, 
        DateOnly = 0x0020,
        TimeOnly = 0x0040,
        DateAndTime = 0x0080,
        HtmlText = 0x0100,      // string contains htmltext
    }
    #endregion DataFormat enum
}
