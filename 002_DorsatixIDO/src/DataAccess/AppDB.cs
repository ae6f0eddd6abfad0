/*
 * Runs SQL commands for one application session on SQL Server and reads and writes session and
 * process variables through stored procedures. AppDB holds a session GUID; when its connection
 * opens it either runs the full session-initialization procedure or, for a sessionless connection,
 * only records a context name for the server process, and then starts listening for informational
 * messages. Execution goes through ExecuteCommand, which binds connection and timeout, logs the
 * text and turns SqlExceptions into translated MGException errors. AppDBCommandContext pairs a
 * sessionless AppDB with a TransactionScope, committed only when CompleteTransaction is called
 * before disposal.
 */
#region Using Directives

using System;
using System.Diagnostics;
using System.Data;
using System.Data.SqlClient;
using System.Text;
using System.Transactions;

using Dorsatix.Core.Common;
using Dorsatix.Core.Configuration;
using Dorsatix.IDO.Protocol;

#endregion

namespace Dorsatix.IDO.DataAccess
{
	public class AppDB : SqlDb
	{
        #region IDataAccess Members

        /// <summary>
        /// Runs the sessionID constructor chain first and sets the flag afterwards, so the flag is
        /// still false while the chained constructors run.
        /// </summary>
        public AppDB(ConnectionProfile profile, Guid sessionID, bool sessionless)
            : this(profile, sessionID)
        {
            this.SessionlessConnection = sessionless;
        }

        public AppDB(ConnectionProfile profile, Guid sessionID, ConnectionOptions options, bool sessionless)
            : this(profile, sessionID, options)
        {
            this.SessionlessConnection = sessionless;
        }

        /// <summary>
        /// Guid.Empty means no session; read by OnConnectionOpened, the log lines, the
        /// ConnectionInformation updates and GetMessageProvider.
        /// </summary>
        Guid sessionID;
        /// <summary>
        /// Text of the informational messages raised by the most recent command; ExecuteCommand
        /// clears it before each run.
        /// </summary>
        string infoMessages;

        public AppDB(ConnectionProfile profile)
            : base(profile)
        {
            sessionID = Guid.Empty;
            infoMessages = string.Empty;
        }

		public AppDB(ConnectionProfile profile, ConnectionOptions options)
			: base(profile, options)
		{
			sessionID = Guid.Empty;
			infoMessages = string.Empty;
		}

		public AppDB(ConnectionProfile profile, Guid sessionID)
			: this(profile)
		{
			// The chained constructor first sets sessionID to Guid.Empty; this assignment then
			// replaces it.
			this.sessionID = sessionID;
		}

		public AppDB(ConnectionProfile profile, Guid sessionID, ConnectionOptions options)
			: this(profile, options)
		{
			this.sessionID = sessionID;
		}

		/// <summary>
		/// Create a .NET SqlConnection instance.
		/// </summary>
		/// <remarks>
		/// Session initialization and shutdown is handled when the connection
		/// is opened/closed.
		/// </remarks>
		public static SqlConnection CreateConnection(ConnectionProfile profile, Guid sessionID)
		{
			// The session ID is stored on the AppDB before its connection is handed out, so
			// OnConnectionOpened can set up that session when the connection is opened.
			AppDB db = new AppDB(profile, sessionID);
			return db.Connection;
		}

		public void CreateSession(Guid sessionID, string userName, string configName, bool frameworkSession)
		{
			InitSession(sessionID, userName, configName, frameworkSession);
			// Stored only after InitSession succeeds, so a failing init leaves the previous
			// session ID in place for logging and later calls.
			this.sessionID = sessionID;
		}

		public void SetSessionVariable(string name, string varValue)
		{
			SetSessionVariable(name, varValue, false);
		}

		/// <summary>
		/// Set a session variable.
		/// </summary>
		/// <remarks>
		/// Special session variables that control system operation are: MessageLanguage
		/// </remarks>
		public void SetSessionVariable(string name, string varValue, bool ignoreError)
		{
			// The empty string fills parameter slot 3, which carries the procedure's error text
			// back; on failure that text becomes the exception message.
			using (var cmd = CreateStoredProcCmd("DefineVariableSp", name, varValue, string.Empty))
			{
				// The ret val is actually a result code (e.g. not a SQL return value)
				int resultCode = ExecuteSpReturningInt(cmd);

				// With ignoreError true a failed result code is dropped silently;
				// SetRegionalSettings depends on this.
				if (!ignoreError && MethodResultCode.Failed(resultCode))
					MGException.Throw(cmd.Parameters[3].Value.ToString());
			}
		}

		public string GetSessionVariable(string name)
		{
			return GetSessionVariable(name, string.Empty);
		}

		public string GetSessionVariable(string name, string defaultValue)
		{
			return GetSessionVariable(name, defaultValue, false);
		}

		public string GetSessionVariable(string name, string defaultValue, bool deleteVariable)
		{
			string variableValue = string.Empty;
			// Parameters are filled by position after creation: 1 the name, 2 the default, 3 the
			// delete flag as a byte, 4 the output value.
			using (SqlCommand cmd = CreateStoredProcCmd("GetSessionVariableSp"))
			{
				cmd.Parameters[1].Value = name;
				cmd.Parameters[2].Value = defaultValue;
				cmd.Parameters[3].Value = deleteVariable ? (byte)1 : (byte)0;
				// The output slot starts as DBNull; if the procedure leaves it so, DBNull.ToString
				// gives an empty string, not null.
				cmd.Parameters[4].Value = DBNull.Value;
				ExecuteNonQuery(cmd);
				variableValue = cmd.Parameters[4].Value.ToString();
			}
			return variableValue;
		}

		public void DeleteSessionVariable(string name)
		{
			using (var cmd = CreateStoredProcCmd("UndefineVariableSp", name, string.Empty))
			{
				ExecuteNonQuery(cmd);
			}
		}

		public void SetProcessVariable(string name, string varValue)
		{
			SetProcessVariable(name, varValue, false);
		}

		/// <summary>
		/// Set a process variable.
		/// </summary>
		/// <remarks>
		/// Process variables are visible to other sessions currently connected to the database.
		/// </remarks>
		public void SetProcessVariable(string name, string varValue, bool ignoreError)
		{
			using (var cmd = CreateStoredProcCmd("DefineProcessVariableSp", name, varValue, string.Empty))
			{
				// The return val is actually a result code (e.g. not a SQL return value)
				int resultCode = ExecuteSpReturningInt(cmd);

				if (!ignoreError && MethodResultCode.Failed(resultCode))
					MGException.Throw(cmd.Parameters[3].Value.ToString());
			}
		}

		public string GetProcessVariable(string name)
		{
			return GetProcessVariable(name, string.Empty);
		}

		public string GetProcessVariable(string name, string defaultValue)
		{
			return GetProcessVariable(name, defaultValue, false);
		}

		public string GetProcessVariable(string name, string defaultValue, bool deleteVariable)
		{
			string variableValue = string.Empty;
			using (SqlCommand cmd = CreateStoredProcCmd("GetProcessVariableSp"))
			{
				cmd.Parameters[1].Value = name;
				cmd.Parameters[2].Value = defaultValue;
				cmd.Parameters[3].Value = deleteVariable ? (byte)1 : (byte)0;
				cmd.Parameters[4].Value = DBNull.Value;
				// Unlike the session variant, this procedure takes a fifth parameter, sent as an
				// empty string.
				cmd.Parameters[5].Value = string.Empty;
				ExecuteNonQuery(cmd);
				variableValue = cmd.Parameters[4].Value.ToString();
			}
			return variableValue;
		}

		public void DeleteProcessVariable(string name)
		{
			using (var cmd = CreateStoredProcCmd("UndefineProcessVariableSp", name, string.Empty))
			{
				ExecuteNonQuery(cmd);
			}
		}

		public void SetMessageLanguage(int localeID)
		{
			SetMessageLanguage(localeID, false);
		}

		private void SetMessageLanguage(int localeID, bool ignoreError)
		{
			// Assign the language variable SQL side so that messages are loaded using the correct locale
			string messageLanguage = TextUtil.FormatNormalizedInt32(localeID);
			SetSessionVariable("MessageLanguage", messageLanguage, ignoreError);
		}

		public void SetClientLocaleID(int localeID)
		{
			SetClientLocaleID(localeID, false);
		}

		private void SetClientLocaleID(int localeID, bool ignoreError)
		{
			string clientLocaleID = TextUtil.FormatNormalizedInt32(localeID);
			SetSessionVariable("ClientLocaleID", clientLocaleID, ignoreError);
		}

		public void SetRegionalSettings(RegionalSettings settings)
		{
			// Every call here passes ignoreError true, so one rejected value does not stop the
			// rest. Separators are sent only when non-empty and the group size only when positive,
			// so DigitsInGroup 0 leaves RegionalGroupingSize unset.
			SetMessageLanguage(settings.MessageLanguageID, true);
			SetClientLocaleID(settings.LocaleID, true);
			if (!string.IsNullOrEmpty(settings.DecimalSeparator))
				SetSessionVariable("RegionalDecimalSeparator", settings.DecimalSeparator, true);
			if (!string.IsNullOrEmpty(settings.DigitGroupSeparator))
				SetSessionVariable("RegionalGroupingSeparator", settings.DigitGroupSeparator, true);
			if (settings.DigitsInGroup > 0)
				SetSessionVariable("RegionalGroupingSize", TextUtil.FormatNormalizedInt32(settings.DigitsInGroup), true);
		}

		/// <summary>
		/// Associate the specified clientInfo string with the current session
		/// </summary>
		/// <param name="clientInfo">Client string such as Windows.Forms</param>
		public void SetSessionClientInfo(string clientInfo)
		{
			using (SqlCommand cmd = new SqlCommand())
			{
				// CommandType stays at its default of text; the row is matched on the stored
				// sessionID, which is Guid.Empty until a session ID is supplied.
				cmd.CommandText = "UPDATE [ConnectionInformation] SET [CreationContext] = @context " + "WHERE [ConnectionID] = @id";
				cmd.Parameters.AddWithValue("@context", clientInfo);
				cmd.Parameters.AddWithValue("@id", sessionID);
				ExecuteNonQuery(cmd);
			}
		}

		/// <summary>
		/// Record the session type and session hash for the current session
		/// </summary>
		public void SetSessionType(MGSessionType sessionType, string sessionHash)
		{
			using (SqlCommand cmd = new SqlCommand())
			{
				cmd.CommandText = "UPDATE [ConnectionInformation] SET [SessionType] = @sessionType, [SessionSpec] = @sessionHash " + "WHERE [ConnectionID] = @id";
				cmd.Parameters.AddWithValue("@sessionType", (int)sessionType);
				cmd.Parameters.AddWithValue("@sessionHash", sessionHash);
				cmd.Parameters.AddWithValue("@id", sessionID);
				ExecuteNonQuery(cmd);
			}
		}

		public void CloseSession()
		{
			// Closes the session this object holds; the overload closes any session by ID without
			// changing the stored one.
			CloseSession(this.sessionID);
		}

		public void CloseSession(Guid sessionID)
		{
			using (var cmd = CreateStoredProcCmd("CloseSessionSp", sessionID))
			{
				ExecuteNonQuery(cmd);
			}
		}

		public IMessageProvider GetMessageProvider()
		{
			// A new provider is built on each call, bound to the current profile and session ID.
			return new MessageProvider(Profile, this.sessionID);
		}

		public int ExecuteSpReturningInt(SqlCommand cmd)
		{
			ExecuteNonQuery(cmd);

			// After execution the procedure's return value is read back from cmd; callers treat it
			// as a result code.
			return EventSystem.EventActions.SpReturnValue(cmd);
		}

        public T ExecuteScalar<T>(SqlCommand cmd) where T : struct
        {
            T result = default(T);
            object value = ExecuteScalar(cmd);

            // The type must match exactly: an int column read as ExecuteScalar<long> returns 0,
            // not a converted value, and null or DBNull also yield default(T).
            if (value != null && value.GetType() == typeof(T))
                result = (T)value;

            return result;
        }

        public string ExecuteString(SqlCommand cmd)
        {
            string result = null;
            object value = ExecuteScalar(cmd);

            // A DBNull or any non-string value gives null.
            if (value != null && value.GetType() == typeof(string))
                result = value.ToString();

            return result;
        }

		public object ExecuteScalar(SqlCommand cmd)
		{
			return ExecuteCommand(cmd, AppDBExecResult.Scalar);
		}

		public IDataReader ExecuteReader(SqlCommand cmd)
		{
			// The reader is returned open on this object's connection; the caller owns it and must
			// dispose it.
			return ExecuteCommand(cmd, AppDBExecResult.DataReader) as IDataReader;
		}

		public void ExecuteNonQuery(string commandText)
		{
			using (SqlCommand cmd = new SqlCommand(commandText))
			{
				ExecuteNonQuery(cmd);
			}
		}

		public void ExecuteNonQuery(SqlCommand cmd)
		{
			ExecuteCommand(cmd, AppDBExecResult.NonQuery);
		}

		public object ExecuteCommand(SqlCommand cmd, AppDBExecResult execResult)
		{
			object result = null;
			try
			{
				// Every command is rebound to this object's connection and profile timeout,
				// replacing whatever the caller set.
				cmd.Connection = this.Connection;
				cmd.CommandTimeout = Profile.DBTimeout;
				LogSqlCommand(cmd);
				// Clearing first makes InfoMessages reflect only this command, and the flag lets
				// HandleInfoMessage accept messages only during the call. For readers the flag
				// drops once ExecuteReader returns, so messages raised while rows are read later
				// are not recorded.
				infoMessages = string.Empty;
				executingCommand = true;
				if (execResult == AppDBExecResult.NonQuery)
				{
					result = cmd.ExecuteNonQuery();
				}
				else if (execResult == AppDBExecResult.Scalar)
				{
					result = cmd.ExecuteScalar();
				}
				else
				{
					result = cmd.ExecuteReader();
				}
			}
			catch (SqlException sqlex)
			{
				// Logs the combined error text, procedure name, error number and session ID on
				// separate lines; the caller then receives an MGException whose text comes from
				// the message provider's translation, not the raw SqlException.
				IDORuntime.Log(LogMessageTypes.Error, "AppDB.Execute SqlException: {4}Procedure: {1}{4}Number: {2}{4}Session ID: {3}{4}{4}{0}", ExtractSqlErrors(sqlex), sqlex.Procedure ?? "<none>", sqlex.Number.ToString(), this.sessionID, Environment.NewLine);
				MGException.Throw(TranslateSqlException(sqlex));
			}
			catch (Exception ex)
			{
				IDORuntime.Log(LogMessageTypes.Error, "Error executing SQL command: {0}", MGException.GetDiagnosticInfo(ex));
				// Failures other than SqlException are logged and rethrown unchanged.
				throw;
			}
			finally
			{
				// Reset in finally so a failed command does not leave later info messages being
				// captured.
				executingCommand = false;
			}
			return result;
		}

		public override SqlCommand CreateStoredProcCmd(string spName)
		{
			SqlCommand cmd;
            // Procedure metadata comes from a cache per profile; the cache entry is disposed at
            // the end of the using, but the command built from it goes to the caller, who disposes
            // it.
            StoredProcInfoCache cache = StoredProcInfoCache.ForProfile(Profile);
            using (var info = cache[spName])
            {
                // An unknown procedure name throws instead of returning a command.
                if (info.Value == null)
                    MGException.Throw("Stored procedure {0} not found", spName);

                cmd = info.Value.CreateCommand();
                cmd.Connection = this.Connection;
            }
			return cmd;
		}

		public bool SessionlessConnection { get; private set; }

		public string InfoMessages
		{
			get { return infoMessages; }
		}

		internal void InitializeSessionContext(Guid sessionID, string contextName)
		{
			// Goes through ExecuteCommand, so it is logged, timed out and error-translated like
			// any other command.
			ExecuteNonQuery(CreateInitSessionContextCommand(sessionID, contextName));
		}

		internal static void InitializeSessionContext(SqlConnection con, Guid sessionID, string contextName)
		{
			// The static form executes directly on the given connection, without ExecuteCommand's
			// logging, timeout or translation.
			SqlCommand cmd = CreateInitSessionContextCommand(sessionID, contextName);
			cmd.Connection = con;
			cmd.ExecuteNonQuery();
		}

        protected override void OnConnectionOpened()
        {
            // Base handling runs first. With a session ID, a sessionless connection only records
            // its context name, while a normal one runs the full InitSession. The handler is
            // attached after this setup, so info messages raised by it on the first open do not
            // reach HandleInfoMessage.
            base.OnConnectionOpened();

            // If we have a session ID, init the DB context
            if (sessionID != Guid.Empty)
            {
                if (SessionlessConnection)
                {
                    InitializeSessionContext(sessionID, "Sessionless Connection");
                }
                else
                {
                    InitSession(sessionID, null, null, false);
                }
            }

            Connection.InfoMessage += HandleInfoMessage;
        }

		#region Private Methods

		private string ExtractSqlErrors(SqlException sqlex)
		{
			// One error returns just its message. With two, the first is appended through
			// SqlError's ToString form rather than its Message, and the second follows on a new
			// line as its message alone.
			if (sqlex.Errors.Count == 1)
			{
				return sqlex.Errors[0].Message;
			}
			StringBuilder errorBuilder = new StringBuilder();
			foreach (SqlError err in sqlex.Errors)
			{
				if (errorBuilder.Length > 0)
				{
					errorBuilder.AppendFormat("{1}{0}", err.Message, Environment.NewLine);
				}
				else
				{
					errorBuilder.Append(err);
				}
			}
			return errorBuilder.ToString();
		}

		// Private members
		bool executingCommand = false; // used to verify info messages only get logged during command execution

		private void HandleInfoMessage(object sender, SqlInfoMessageEventArgs e)
		{
			// Entries numbered 8625 are skipped; each other entry adds one line via
			// ExtractTaggedMessages, then trailing CR and LF are trimmed. The result replaces
			// infoMessages, so when one command raises several info events only the last event's
			// text remains.
			if (executingCommand && e.Errors.Count > 0)
			{
				StringBuilder str = new StringBuilder();
				foreach (SqlError sqlInfo in e.Errors)
				{
					if (sqlInfo.Number != 8625)
					{
						str.AppendLine(DbInterface.ExtractTaggedMessages(sqlInfo));
					}
				}
				infoMessages = (str.ToString()).TrimEnd(new char[] { '\r', '\n' });
				IDORuntime.Log(LogMessageTypes.IDOTrace, "Session ID: {0} SQL command returned info message:\n{1}", this.sessionID, infoMessages);
			}
		}

		private static SqlCommand CreateInitSessionContextCommand(Guid sessionID, string contextName)
		{
			SqlCommand cmd = new SqlCommand();
			// Updates the row for the current server process (@@SPID) and inserts a new row only
			// when no row matched, so repeated calls on one connection rewrite the same row.
			cmd.CommandText =
			"UPDATE [dbo].[SessionContextNames] SET [SessionID] = @sessionID, [ContextName] = @contextName WHERE [ProcessID] = @@SPID\r\n" +
			"IF @@ROWCOUNT = 0\r\n" +
			"INSERT [dbo].[SessionContextNames] ([SessionID], [ContextName]) VALUES (@sessionID, @contextName)";
			cmd.CommandType = CommandType.Text;
			cmd.Parameters.AddWithValue("@sessionID", sessionID);
			cmd.Parameters.AddWithValue("@contextName", contextName);
			return cmd;
		}

		private void InitSession(Guid sessionID, string userName, string configName, bool frameworkSession)
		{
			// frameworkSession is sent as byte 1 or 0; user name and config name may be null, as
			// OnConnectionOpened passes them.
			using (SqlCommand cmd = CreateStoredProcCmd("InitSession2SubSp", sessionID, userName, configName, (frameworkSession ? (byte)1 : (byte)0)))
			{
				ExecuteNonQuery(cmd);
			}

            // Init the SQL Server context name.
            if (IDORuntime.InIDOCall)
            {
                // The SQL context name is set only inside an IDO call, using the initiator name of
                // the current call context.
                string contextName = IDORuntime.Context.InitiatorName;
                using (var cmd = CreateStoredProcCmd("SetSessionContextNameSp", contextName))
                {
                    ExecuteNonQuery(cmd);
                }
            }
		}

		private string TranslateSqlException(SqlException sqlex)
		{
			IMessageProvider msgProvider = GetMessageProvider();

			return msgProvider.TranslateSqlException(sqlex);
		}

		private void LogSqlCommand(SqlCommand cmd)
		{
			// Only the command text is logged; parameter values are not.
			IDORuntime.Log(LogMessageTypes.IDOTrace, "Session ID: {0} Exec SQL:\n{1}", sessionID, cmd.CommandText);
		}

		/// <summary>
		/// With Conditional("DEBUG"), calls to this method are compiled away unless DEBUG is
		/// defined. Parameters with a null name print as &lt;null&gt;.
		/// </summary>
		[Conditional("DEBUG")]
		void DebugLogSqlCommandParameters(SqlCommand cmd)
		{
			StringBuilder str = new StringBuilder();
			for (int i = 0; i < cmd.Parameters.Count; i++)
			{
				SqlParameter parameter = cmd.Parameters[i];
				if (parameter != null)
				{
					str.AppendFormat("{0}={1}\n", parameter.ParameterName == null ? "<null>" : parameter.ParameterName, TextUtil.FormatNormalizedString(parameter.Value));
				}
			}
			IDORuntime.Log(LogMessageTypes.IDOTrace, str.ToString());
		}

		#endregion

        #endregion
    }

    /// <summary>
    /// Owns a sessionless AppDB and a transaction scope created from it; the work commits only if
    /// CompleteTransaction is called before Dispose.
    /// </summary>
    public class AppDBCommandContext : IDisposable
    {
        AppDB db;
        TransactionScope txnScope;

        public AppDBCommandContext(ConnectionProfile profile, Guid sessionID, TransactionScopeOption scopeOption)
        {
            // Sessionless, so opening the connection records only the context name instead of
            // running InitSession.
            db = new AppDB(profile, sessionID, true);
            txnScope = db.CreateTransactionScope(scopeOption);
        }

        public AppDB DB
        {
            get { return db; }
        }

        public void CompleteTransaction()
        {
            // Ensure we're not disposed
            if (txnScope == null)
                throw new ObjectDisposedException(GetType().Name);

            txnScope.Complete();
        }

        /// <summary>
        /// The database object is disposed before the scope; disposing the scope without a prior
        /// Complete rolls the transaction back.
        /// </summary>
        public void Dispose()
        {
            if (db != null)
                db.Dispose();

            if (txnScope != null)
                txnScope.Dispose();
        }
    }
}
