/*
 * Represents metadata data types as a fixed set of shared instances, each identified by its
 * display name. The constructor is private, so these fields are the only instances. Parse maps a
 * stored type name back to its instance through a dictionary built once on first use, and any name
 * not in it yields Unknown.
 */
using System;
using System.Collections.Generic;

namespace Dorsatix.IDO.Metadata
{
	public class DataType : IComparable
	{
		public static DataType Binary = new DataType("Binary");
		public static DataType Byte = new DataType("Byte");
		public static DataType Date = new DataType("Date");
		public static DataType Decimal = new DataType("Decimal");
		public static DataType Float = new DataType("Float");
        public static DataType Guid = new DataType("GUID");
		public static DataType LongInt = new DataType("Long Integer");
		public static DataType NumSortedString = new DataType("NumSortedString");
		public static DataType ShortInt = new DataType("Short Integer");
		public static DataType String = new DataType("String");
        /// <summary>
        /// The name of Subcollection is "Object", so Parse("Object") returns this instance.
        /// </summary>
        public static DataType Subcollection = new DataType("Object");
        public static DataType Unknown = new DataType(string.Empty);

        /// <summary>
        /// Lock and lazily built name-to-type map used by Parse; the keys are the exact type names
        /// and are matched case-sensitively.
        /// </summary>
        private static object dataTypeMapLock = new object();
        private static Dictionary<string, DataType> dataTypeMap = null;

		private string typeName;

		private DataType(string typeName)
		{
			this.typeName = typeName;
		}

		public string ToString()
		{
			return typeName;
		}

		/// <summary>
		/// Lookup is case-sensitive: "GUID" gives Guid, but "Guid" or any other unlisted text gives
		/// Unknown.
		/// </summary>
		public static DataType Parse(string typeName)
		{
			DataType type = DataType.Unknown;

			lock (dataTypeMapLock)
			{
				if(dataTypeMap == null)
				{
					dataTypeMap = new Dictionary<string,DataType>();
					dataTypeMap[DataType.Binary.ToString()] = DataType.Binary;
					dataTypeMap[DataType.Byte.ToString()] = DataType.Byte;
					dataTypeMap[DataType.Date.ToString()] = DataType.Date;
					dataTypeMap[DataType.Decimal.ToString()] = DataType.Decimal;
					dataTypeMap[DataType.Float.ToString()] = DataType.Float;
					dataTypeMap[DataType.Guid.ToString()] = DataType.Guid;
					dataTypeMap[DataType.LongInt.ToString()] = DataType.LongInt;
					dataTypeMap[DataType.NumSortedString.ToString()] = DataType.NumSortedString;
					dataTypeMap[DataType.ShortInt.ToString()] = DataType.ShortInt;
					dataTypeMap[DataType.String.ToString()] = DataType.String;
					dataTypeMap[DataType.Subcollection.ToString()] = DataType.Subcollection;
					dataTypeMap[DataType.Unknown.ToString()] = DataType.Unknown;
				}
			}
		
			if (dataTypeMap.ContainsKey(typeName))
			{
				type = dataTypeMap[typeName];
			}

			return type;
		}

		#region IComparable Members

		/// <summary>
		/// Compares the type name with another data type's name, or with the argument as given.
		/// </summary>
		public int CompareTo(object obj)
		{
			DataType other = obj as DataType;
			// string.CompareTo compares culture-sensitively, and a null argument sorts before any
			// name. An argument that is neither a DataType nor a string makes it throw
			// ArgumentException.
			return this.typeName.CompareTo(other != null ? other.typeName : obj);
		}

		#endregion
	}
}
