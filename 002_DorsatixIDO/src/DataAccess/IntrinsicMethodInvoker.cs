/*
 * Runs two built-in methods chosen by case-insensitive name: one reads an autonumber maximum
 * through a query built by CommandBuilder, the other calls a stored procedure with a table name
 * and row pointer. IsIntrinsicMethod lets a caller test a name before constructing the invoker,
 * and Invoke reads its arguments by position from the Parameters list inherited from MethodBase.
 */
using Dorsatix.IDO.Metadata;
using Dorsatix.IDO.Protocol;
using Dorsatix.Core.Common;
using System.Data.SqlClient;
using System.Data;

namespace Dorsatix.IDO.DataAccess
{
	/// <summary>
	/// Invokes the intrinsic methods of an IDO.
	/// </summary>
	internal class IntrinsicMethodInvoker : MethodBase
	{
		public const string SuspendAttachmentsMethodName = "SuspendAttachments";
		public const string SuspendAttachmentsSpName = "EventSuspendAttachmentsSp";

		string methodName;

		public IntrinsicMethodInvoker(IIDOMetadata idoDef, string methodName)
		{
			IdoDef = idoDef;
			this.methodName = methodName;
		}

		public IntrinsicMethodInvoker(IIDOMetadata idoDef, string methodName, InvokeParameterList parameters)
			: this(idoDef, methodName)
		{
			Parameters = parameters;
		}

		public static bool IsIntrinsicMethod(string methodName)
		{
			bool isIntrinsic = false;

			if (IsAutoNumberMethod(methodName) ||
				IsSuspendAttachmentsMethod(methodName))
			{
				isIntrinsic = true;
			}

			return isIntrinsic;
		}

		public static bool IsAutoNumberMethod(string methodName)
		{
			// Comparison ignores case using the invariant culture, so any casing of the name
			// matches.
			return TextUtil.CompareNoCaseInv(methodName, "SxGetAutoNumberMax") == 0;
		}

		public static bool IsSuspendAttachmentsMethod(string methodName)
		{
			return TextUtil.CompareNoCaseInv(methodName, SuspendAttachmentsMethodName) == 0;
		}

		public override MethodResult Invoke()
		{
			MethodResult result = null;

			if (IsAutoNumberMethod(methodName))
			{
				CommandBuilder builder = new CommandBuilder(IdoDef);

				// Parameter 1 is an optional where clause; when it is null, an empty string goes
				// to CreateAutoNumberQuery instead.
				string whereClause = string.Empty;
				if (!Parameters[1].IsNull)
					whereClause = Parameters[1].Value;

				// Parameter 0 is the first argument to the query builder, and the single scalar
				// the query returns becomes the method result.
				QueryCommand query = builder.CreateAutoNumberQuery(Parameters[0].Value, whereClause);

				// Obtain a connection
				using (AppDB appDB = IDORuntime.Context.CreateAppDB())
				{
					object autoNumberMax = appDB.ExecuteScalar(query.PrimaryCommand);
					result = new MethodResult(autoNumberMax);
				}
			}
			else if (IsSuspendAttachmentsMethod(methodName))
			{
				// Obtain a connection
				using (AppDB appDB = IDORuntime.Context.CreateAppDB())
				{
					SqlCommand command = appDB.CreateCommand();
					command.CommandText = SuspendAttachmentsSpName;
					command.CommandType = CommandType.StoredProcedure;
					// Parameter 0 goes to the table name and parameter 1 to the row pointer, so
					// callers must pass them in that order.
					command.Parameters.Add(new SqlParameter("@PrimaryBaseTableName", Parameters[0].Value));
					command.Parameters.Add(new SqlParameter("@PrimaryBaseTableRowPointer", Parameters[1].Value));

					appDB.ExecuteNonQuery(command);

					// The procedure's output is not read; the result is always 0 when
					// ExecuteNonQuery returns.
					result = new MethodResult(0);
				}
			}
			else
			{
				// A name that neither check matches is only rejected here, at Invoke, not at
				// construction.
				MGException.Throw("Invalid intrinsic method: {0}", methodName);
			}

			return result;
		}

		/// <summary>
		/// Nothing to release, since each branch opens and disposes its own AppDB.
		/// </summary>
		public override void Dispose()
		{
		}
	}
}
