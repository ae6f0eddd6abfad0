/*
 * Reads a column-oriented data set handed over as untyped arrays. An outer array holds one array
 * of row values per column, and a separate three-dimensional byte array carries per-cell bit
 * flags, read through LoadSetFlags. Every typed getter checks the cell's null flag first and only
 * then fetches the column, so a null cell yields null or a MinValue sentinel. Column indexes are
 * range-checked in GetColumn; row indexes are not.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;



namespace Dorsatix.IDO.Legacy
{
    public class ComBitflagArrayBase
    {
        /// <summary>
        /// Stays null if the constructor argument is not an Array, and any flag read then throws.
        /// </summary>
        private System.Array mBitflagArray;

        protected ComBitflagArrayBase(object bitflagArray) 
        {
            this.mBitflagArray = bitflagArray as System.Array; 
        }

        /// <summary>
        /// Flags are packed eight columns per byte, most significant bit first, and the array is
        /// indexed as (byte, flag, row). Example: col 10 reads byte 1 with mask 0x80 &gt;&gt; 2 =
        /// 0x20.
        /// </summary>
        protected bool GetBitFlag(int row, int col, int flagIndex)
        {
            int byteIndex = col / 8;
            byte mask = (byte)(0x80 >> (col % 8));

            byte flagValue = (byte)this.mBitflagArray.GetValue(byteIndex,  flagIndex, row);
            return (flagValue & mask) != 0;
        }
    }

    public class LoadSetFlags : ComBitflagArrayBase
    {
        /// <summary>
        /// The first 24 bit positions in each flag row are not data columns, so data column 0 maps
        /// to bit 24.
        /// </summary>
        private const int ReservedFlagCount = 24;

        private const int NullFlagIndex = 0;

        public LoadSetFlags(object bitflagArray)
            : base(bitflagArray)
        { }

        public bool IsNull(int row, int col)
        {
            // Example: col 5 becomes bit 29, which GetBitFlag reads as byte 3, mask 0x04, in flag
            // plane 0.
            return GetBitFlag(row, col + LoadSetFlags.ReservedFlagCount, NullFlagIndex);
        }
    }

    public class ComLoadSet
    {
        private System.Array mDataSet;
        private LoadSetFlags mDataSetFlags;
        private string[] mPropertyNames;


        public ComLoadSet(string[] propertyNames, object dataSet, object dataSetFlags)
        {
            this.mDataSet = dataSet as System.Array;
            this.mDataSetFlags = new LoadSetFlags(dataSetFlags);
            // Copies the names so later changes to the caller's array do not shift this set's name
            // lookups.
            this.mPropertyNames = new string[propertyNames.Length];
            propertyNames.CopyTo(this.mPropertyNames, 0);
        }

        public int ColumnCount
        {
            get
            {
                int count = 0;

                if (this.mDataSet != null)
                {
                    count = this.mDataSet.Length;
                }

                return count;
            }
        }

        public int RowCount
        {
            get
            {
                int count = 0;

                // The row count is taken from column 0 alone; other columns are not compared
                // against it.
                if (ColumnCount > 0)
                {
                    System.Array ary = GetColumn(0);
                    if (ary != null)
                    {
                        count = ary.Length;
                    }
                }

                return count;
            }
        }

        public string GetColumnPropertyName(int propertyIndex)
        {
            return mPropertyNames[propertyIndex];
        }

        /// <summary>
        /// Linear, case-sensitive search that returns the first matching position, or -1 when no
        /// name matches.
        /// </summary>
        public int IndexOf(string propertyName)
        {
            int index = 0;
            bool found = false;

            while (!found && mPropertyNames != null && index < mPropertyNames.Length)
            {
                if (propertyName == mPropertyNames[index])
                {
                    found = true;
                }
                else 
                {
                    index++;
                }
            }

            if (!found)
            {
                index = -1;   
            }

            return index;
        }

        public bool IsNull(int row, int col)
        {
            return this.mDataSetFlags.IsNull(row, col);
        }

        public object GetValue(int row, int col)
        {
            object val = null;
            // The null flag is read before GetColumn checks the column index.
            if (!IsNull(row, col))
            {
                System.Array ary = GetColumn(col);
                if (ary != null)
                {
                    val = ary.GetValue(row);
                }
            }

            return val;
        }

        public string GetString(int row, int col)
        {
            string val = null;

            if (!IsNull(row, col))
            {
                System.Array ary = GetColumn(col);
                if (ary != null)
                {
                    val = ary.GetValue(row).ToString();
                }
            }

            return val;
        }

        public int GetInt32(int row, int col)
        {
            // Int32.MinValue stands for a null cell, so callers cannot tell it from a stored
            // Int32.MinValue. The unboxing cast needs the element to be a boxed int; any other
            // boxed type throws InvalidCastException.
            int val = Int32.MinValue;

            if (!IsNull(row, col))
            {
                System.Array ary = GetColumn(col);
                if (ary != null)
                {
                    val = (int)ary.GetValue(row);
                }
            }

            return val;
        }

        public short GetInt16(int row, int col)
        {
            short val = Int16.MinValue;

            if (!IsNull(row, col))
            {
                System.Array ary = GetColumn(col);
                if (ary != null)
                {
                    val = (short)ary.GetValue(row);
                }
            }

            return val;
        }

        public DateTime GetDateTime(int row, int col)
        {
            DateTime val = DateTime.MinValue;

            if (!IsNull(row, col))
            {
                System.Array ary = GetColumn(col);
                if (ary != null)
                {
                    val = (DateTime)ary.GetValue(row);
                }
            }

            return val;
        }

        #region Private Methods

        private System.Array GetColumn(int index)
        {
            if (index < 0 || index >= ColumnCount)
            {
                Trace.WriteLine("ComLoadSet.GetColumn: index out of range", "Exception");
                throw new ArgumentOutOfRangeException();
            }
            // Returns null when the column entry is not itself an Array; the getters then keep
            // their default value.
            return this.mDataSet.GetValue(index) as Array;
        }

        private System.Array GetColumn(string propertyName)
        {
            // An unknown name gives index -1, which the range check above turns into
            // ArgumentOutOfRangeException.
            return GetColumn(IndexOf(propertyName));
        }

        #endregion
    }
}
