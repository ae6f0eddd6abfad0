/*
 * Runs a stored procedure as an IDO method. Invoke builds the command through a lazily created
 * AppDB and copies the method's string parameters by position after the return-value slot. It then
 * either wraps the reader of a custom load, or runs a non-query, copies output values back into
 * Parameters and returns the integer return code. Dispose also disposes an AppDB passed to the
 * constructor.
 */
using System;
using System.Data;
namespace Dorsatix.IDO.DataAccess
{
	using Dorsatix.Core.Common;
	using System.Data.SqlClient;
	using Dorsatix.IDO.Protocol;

	public class StoredProcMethod : MethodBase
	{
		public StoredProcMethod(string methodName, string storedProcName)
			: this(methodName, storedProcName, false, null)
		{
		}

		/// <summary>
		/// The procedure name is the method name, and the method is not a custom load.
		/// </summary>
		public StoredProcMethod(string methodName)
			: this(methodName, methodName)
		{
		}

		public StoredProcMethod(string methodName, string storedProcName, bool isCustomLoad, PayloadBase request)
			: this(null, methodName, storedProcName, isCustomLoad, request)
		{
		}
		public StoredProcMethod(AppDB db, string methodName, string storedProcName, bool isCustomLoad, PayloadBase request)
		{
			appDB = db;
			this.methodName = methodName;
			this.storedProcName = storedProcName;
			this.isCustomLoad = isCustomLoad;
			this.request = request;
		}

		public bool IsCustomLoad
		{
			get
			{
				return isCustomLoad;
			}
			set
			{
				isCustomLoad = value;
			}
		}

		public override Dorsatix.IDO.MethodResult Invoke()
		{
			MethodResult mr = null;
			SqlCommand cmd = DB.CreateStoredProcCmd(storedProcName);

			// The count leaves out the return-value parameter. A procedure with a return value and
			// three arguments accepts at most three method parameters.
			if (Parameters.Count > ActualParameterCount(cmd))
			{
				throw new Exception(string.Format(
					"StoredProcMethod.Invoke: too many parameters in method [{0}]",
					methodName));
			}

			for (int i = 0; i < Parameters.Count; ++i)
			{
				object paramValue = DBNull.Value;
				// Index i + 1 skips the return-value parameter at position 0.
				Type t = TypeUtil.TypeFromDbType(cmd.Parameters[i + 1].DbType);

				if (!Parameters[i].IsNull)
				{
					if (t == typeof(System.DateTime))
					{
						string val = Parameters[i].Value;
						// A date not in normalized form is passed through as the raw string.
						if (!TextUtil.ParseNormalizedString(val, typeof(System.DateTime), out paramValue))
						{
							paramValue = val;
						}
					}
					else
					{
						paramValue = Parameters[i].GetValue(t);
					}
				}

				cmd.Parameters[i + 1].Value = paramValue;
			}

			if (isCustomLoad)
			{
				// When the last procedure parameter is the IDO filter, it receives the current
				// filter, which is also appended to Parameters.
				if (IsParameterIdoFilter(cmd.Parameters[cmd.Parameters.Count - 1].ParameterName))
				{
					string idoFilter = GetIdoFilter();
					cmd.Parameters[cmd.Parameters.Count - 1].Value = idoFilter;
					Parameters.Add(idoFilter);
				}
				mr = new Dorsatix.IDO.MethodResult(DB.ExecuteReader(cmd));
			}
			else
			{
				object returnValue = 0;
				DB.ExecuteNonQuery(cmd);
				if (cmd.Parameters[0] != null)
				{
					returnValue = cmd.Parameters[0].Value;
				}

				for (int i = 0; i < Parameters.Count; ++i)
				{
					SqlParameter p = cmd.Parameters[i + 1];
					// Only parameters whose direction is not Input are copied back and marked
					// ByRef. SQL NULL becomes the IDONull text.
					if (p.Direction != ParameterDirection.Input)
					{
						if (p.Value == DBNull.Value)
						{
							Parameters[i].Value = IDONull.Value.ToString();
						}
						else
						{
							Parameters[i].SetValue(p.Value);
						}

						Parameters[i].ByRef = true;
					}
				}

				// Any return value that is not an int yields result 0.
				if (returnValue.GetType() == typeof(int))
				{
					mr = new Dorsatix.IDO.MethodResult((int)returnValue);
				}
				else
				{
					mr = new Dorsatix.IDO.MethodResult(0);
				}
			}

			return mr;
		}

		public override void Dispose()
		{
			if (appDB != null)
			{
				appDB.Dispose();
				appDB = null;
			}
		}

		/// <summary>
		/// Created on first use, and created again after Dispose clears it.
		/// </summary>
		private AppDB DB
		{
			get
			{
				if (appDB == null)
				{
					appDB = IDORuntime.Context.CreateAppDB();
				}
				return appDB;
			}
		}

		private int ActualParameterCount(IDbCommand cmd)
		{
			int numParams = 0;
			foreach (IDbDataParameter cmdParam in cmd.Parameters)
			{
				if (cmdParam.Direction != ParameterDirection.ReturnValue)
				{
					++numParams;
				}
			}
			return numParams;
		}

		private bool isCustomLoad = false;
		private string methodName = string.Empty;
		private string storedProcName = string.Empty;
		private AppDB appDB = null;
		private PayloadBase request = null;
	}
}
