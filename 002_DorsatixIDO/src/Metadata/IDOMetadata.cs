/*
 * Caches attribute sets by Guid and fills each set's name/value strings from a data-reader row.
 * AttributeSetCollection guards its Hashtable with a private lock for every read, write, count and
 * copy, and exposes that lock as SyncRoot. AttributeSet stores every value as a string keyed by
 * AttributeName.ToString(), with Int16 and Int32 columns turned into text through TextUtil's
 * normalized formatting. The column to read comes from a static table that gives each attribute
 * one index for property rows and one for property-class rows.
 */
using System;
using System.Collections;
using Dorsatix.Core.Common;

namespace Dorsatix.IDO.Metadata
{
	public class AttributeSetCollection : IAttributeSetCollection
	{
		/// <summary>
		/// The initial capacity of 2048 only presizes the table; it does not limit how many sets it
		/// can hold.
		/// </summary>
		private Hashtable attrSetMap = new Hashtable(2048);
		private readonly object attrSetMapLock = new object();

		public AttributeSetCollection()
		{
		}
		public AttributeSet this[Guid attrSetId]
		{
			get
			{
				AttributeSet ret;
				lock (attrSetMapLock)
				{
					// An unknown id yields null.
					ret = attrSetMap[attrSetId] as AttributeSet;
				}
				return ret;
			}
			// The setter ignores the index and stores the set under its own AttributeSetId, so
			// coll[g1] = a set whose id is g2 ends up at g2.
			set	{ Add(value); }
		}
		public void Add(AttributeSet attrSet)
		{
			lock (attrSetMapLock)
			{
				// A set with an id that is already present replaces the earlier one.
				attrSetMap[attrSet.AttributeSetId] = attrSet;
			}
		}

		#region ICollection Members

		public bool IsSynchronized
		{
			get { return true; }
		}

		public int Count
		{
			get 
			{ 
				int ret;
				lock (attrSetMapLock)
				{
					ret = attrSetMap.Count;
				}
				return ret;
			}
		}

		public object SyncRoot
		{
			get { return attrSetMapLock; }
		}

		public void CopyTo(Array array, int index)
		{
			lock (attrSetMapLock)
			{
				attrSetMap.Values.CopyTo(array, index);
			}
		}

		#endregion

		#region IEnumerable Members

		public IEnumerator GetEnumerator()
		{
			IEnumerator ret ;
			lock (attrSetMapLock)
			{
				// Only creating the enumerator happens under the lock; a Hashtable enumerator
				// throws InvalidOperationException if the table changes while it is used, so
				// callers needing stable iteration can lock SyncRoot.
				ret = attrSetMap.Values.GetEnumerator();
			}

			return ret;
		}

		#endregion
	}
	/// <summary>
	/// AttributeSet contains a collection of name/value pairs that define the behavior
	/// of an attribute.
	/// </summary>
	public class AttributeSet
	{
		private Guid mAttributeSetId;
		private int mDevelopmentFlag;
		/// <summary>
		/// Keys are AttributeName.ToString() strings, and values are always strings.
		/// </summary>
		private Hashtable mAttributeSetMap = new Hashtable(10);

		public AttributeSet(Guid attributeSetId, int developmentFlag)
		{
			mAttributeSetId	= attributeSetId;
			mDevelopmentFlag = developmentFlag;
		}
		/// <summary>
		/// Returns the attribute value associated with the specified attribute name.
		/// </summary>
		public string this[AttributeName attrName] 
		{
			// An attribute that was never set returns null.
			get { return mAttributeSetMap[attrName.ToString()] as string; }
			set	{ mAttributeSetMap[attrName.ToString()] = value; }
		}
		/// <summary>
		/// Returns the unique identifier associated with the AttributeSet.
		/// </summary>
		public Guid AttributeSetId
		{
			get { return mAttributeSetId; }
		}

		public void InitFromPropertyReader(System.Data.IDataReader dr)
		{
			InitFromDataReader(dr, true);
		}
		public void InitFromPropertyClassReader(System.Data.IDataReader dr)
		{
			InitFromDataReader(dr, false);
		}
		private void InitFromDataReader(System.Data.IDataReader dr, bool isProp)
		{
			for (int i = 0; i < AttrSchemaInfoArray.Length; i++)
			{
				AttributeSchemaInfo schInfo = AttrSchemaInfoArray[i];
				int valueColIndex;
				// isProp selects which of the two column indices in the schema entry to read.
				if (isProp)
					valueColIndex = schInfo.PropertyIndex;
				else
					valueColIndex = schInfo.PropertyClassIndex;

				SetAttribute(schInfo.AttrName, dr, valueColIndex, schInfo.ColumnType);
			}
		}

		private void SetAttribute(AttributeName attrName, System.Data.IDataReader dr, int valueIndex, Type dataType)
		{
			// A database null is skipped, leaving any value already set untouched.
			if (!dr.IsDBNull(valueIndex))
			{
				// Only String, Int16 and Int32 are handled, and every table entry uses one of
				// these types.
				if (dataType == typeof(System.String))
				{
					this[attrName] = dr.GetString(valueIndex);
				}
				else if (dataType == typeof(System.Int16))
					this[attrName] = TextUtil.FormatNormalizedInt16(dr.GetInt16(valueIndex));
				else if (dataType == typeof(System.Int32))
					this[attrName] = TextUtil.FormatNormalizedInt32(dr.GetInt32(valueIndex));
			}
		}

		/// <summary>
		/// Each entry lists its name, its property-row column, its property-class-row column and
		/// its column type. For example, DataType is read from column 12 in property rows and
		/// column 4 in property-class rows; every entry here has the same offset of 8 between the
		/// two indices.
		/// </summary>
		private readonly static AttributeSchemaInfo[] AttrSchemaInfoArray = {
			new AttributeSchemaInfo(AttributeName.DataType, 12, 4, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DataLength, 13, 5, typeof(System.Int32)),
			new AttributeSchemaInfo(AttributeName.DataDecimalPos, 14, 6, typeof(System.Int32)),
			new AttributeSchemaInfo(AttributeName.IsRequired, 17, 9, typeof(System.Int16)),
			new AttributeSchemaInfo(AttributeName.IsRORecordFlag, 18, 10, typeof(System.Int16)),
			new AttributeSchemaInfo(AttributeName.IsReadOnly, 31, 23, typeof(System.Int16)),
			new AttributeSchemaInfo(AttributeName.CaseFormat, 32, 24, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.BoolTrueValue, 22, 14, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.BoolFalseValue, 23, 15, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DateFormat, 28, 20, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.JustifyFormat, 27, 19, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DisplayDecimalPos, 34, 26, typeof(System.Int32)),
			new AttributeSchemaInfo(AttributeName.DomainIDOName, 19, 11, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DomainProperty, 20, 12, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DomainListProperties, 21, 13, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.ColumnDataType, 16, 8, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DefaultValue, 15, 7, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.InputMask, 25, 17, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.InputMaskPrompt, 26, 18, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.IsHtml, 33, 25, typeof(System.Int16)),
			new AttributeSchemaInfo(AttributeName.BinaryDataFormat, 29, 21, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.LabelStringID, 24, 16, typeof(System.String)),
			new AttributeSchemaInfo(AttributeName.DefaultIMECharset, 30, 22, typeof(System.String))
		};

		/// <summary>
		/// Immutable description of one attribute's source columns and column type.
		/// </summary>
		private struct AttributeSchemaInfo
		{
			public readonly AttributeName AttrName;
			public readonly int PropertyIndex;
			public readonly int PropertyClassIndex;
			public readonly Type ColumnType;

			public AttributeSchemaInfo(AttributeName name, int propIndex, int propClassIndex, Type colType)
			{
				this.AttrName = name;
				this.PropertyIndex = propIndex;
				this.PropertyClassIndex = propClassIndex;
				this.ColumnType = colType;
			}
		}
	}
}
