/*
 * Wraps the outcome of an IDO method. A null value means void; otherwise the value can be an int
 * return code or a data reader.
 */
using System;
using System.Data;

namespace Dorsatix.IDO
{
	public class MethodResult : IDisposable
	{
		public MethodResult()
		{
		}

		public MethodResult(object returnValue)
		{
			mValue = returnValue;
		}

		public bool IsVoid
		{
			get
			{
				return mValue == null;
			}
		}

		public bool IsInt32
		{
			get
			{
				return ResultType == typeof(int);
			}
		}

		public Type ResultType
		{
			get
			{
				if (mValue != null)
				{
					return mValue.GetType();
				}
				return null;
			}
		}

		public object Value
		{
			get
			{
				return mValue;
			}
		}

		#region IDisposable Members
		/// <summary>
		/// Disposes the value only when it is a data reader; any other value is left untouched.
		/// </summary>
		public void Dispose()
		{
			IDataReader rdr = mValue as IDataReader;
			if (rdr != null)
			{
				rdr.Dispose();
				rdr = null;
			}
		}
		#endregion

		private object mValue = null;
	}

}
