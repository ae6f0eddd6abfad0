/*
 * Finds and runs the stored procedures registered in the EventHandlers table for IDO and
 * application events. FindHandlers returns the procedures in Sequence order.
 * DorsatixConfigCache.CreateCommand builds each command, deriving a procedure's parameters once
 * per database and cloning them for each call. Fire binds each parameter by name from the event
 * context, runs the procedure, stops at the first failing result code with its @Infobar text, and
 * writes changed OUTPUT values back into the context. Application events read and write a
 * parameter set kept in EventParameters, or are queued in QueuedEvents when asynchronous;
 * suspended item events are recorded in SuspendedEvents.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text.RegularExpressions;
using System.Transactions;
using Dorsatix.Core.Common;
using Dorsatix.IDO;
using Dorsatix.IDO.Protocol;

namespace Dorsatix.EventSystem
{
    public static class EventActions
    {
        /// <summary>
        /// The return value (a result code) of a stored procedure command that has run; 0 when
        /// it has none.
        /// </summary>
        public static int SpReturnValue(SqlCommand cmd)
        {
            // Scans the parameters for the return-value slot; a value there that is not a boxed
            // int, such as null or DBNull, yields 0.
            foreach (SqlParameter p in cmd.Parameters)
                if (p.Direction == ParameterDirection.ReturnValue)
                    return p.Value is int ? (int)p.Value : 0;
            return 0;
        }
    }

    /// <summary>
    /// The event system's cached configuration: the parameters of handler procedures.
    /// </summary>
    public static class DorsatixConfigCache
    {
        /// <summary>
        /// Keyed by database and procedure name, case-insensitively, so one procedure in two
        /// databases is derived separately. The arrays are templates that are only cloned, never
        /// handed to callers.
        /// </summary>
        private static readonly Dictionary<string, SqlParameter[]> procedureParameters = new Dictionary<string, SqlParameter[]>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// After clearing, the next CreateCommand for each procedure derives its parameters again,
        /// so later changes to a procedure's signature are picked up.
        /// </summary>
        public static void Discard()
        {
            lock (procedureParameters)
                procedureParameters.Clear();
        }

        internal static SqlCommand CreateCommand(SqlConnection con, string procedure)
        {
            SqlParameter[] parameters;
            // Example: database App and procedure EvtCheck give the key "App|EvtCheck".
            string key = con.Database + "|" + procedure;
            // Derivation runs inside the lock, so concurrent first calls for one key derive it
            // once, but every caller waits on that server round trip.
            lock (procedureParameters)
            {
                if (!procedureParameters.TryGetValue(key, out parameters))
                {
                    using (SqlCommand derive = con.CreateCommand())
                    {
                        derive.CommandType = CommandType.StoredProcedure;
                        derive.CommandText = procedure;
                        // Asks the server for the procedure's parameters, including the
                        // return-value slot that SpReturnValue reads; it throws
                        // InvalidOperationException when the procedure cannot be found, which Fire
                        // catches.
                        SqlCommandBuilder.DeriveParameters(derive);
                        parameters = derive.Parameters.Cast<SqlParameter>().ToArray();
                    }
                    // Only a successful derivation is cached; a failure leaves no entry, so the
                    // next call tries again.
                    procedureParameters[key] = parameters;
                }
            }
            SqlCommand cmd = con.CreateCommand();
            cmd.CommandType = CommandType.StoredProcedure;
            cmd.CommandText = procedure;
            // Each command gets clones, so setting values on one command never changes the cached
            // template or another command's parameters.
            foreach (ICloneable p in parameters)
                cmd.Parameters.Add((SqlParameter)p.Clone());
            return cmd;
        }
    }

    /// <summary>
    /// Event handlers are rows of table EventHandlers: an event name, the IDO it handles (none
    /// for an application event), the initiator it applies to (any when none), a sequence,
    /// whether it suspends the event, and the stored procedure that handles it. A handler
    /// procedure's parameters receive the event's values that they name; its OUTPUT parameters
    /// are written back; a failing result code fails the event with its @Infobar message.
    /// </summary>
    public static class EventHandlers
    {
        private static readonly Regex parmName = new Regex(@"^Parm(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// Splits one IDO's event names by handler kind: events with suspending handlers go to the
        /// second list and the rest to the first, so an event with both kinds appears in both. A
        /// null initiator is sent as empty text, which matches handlers with no initiator.
        /// </summary>
        public static void GetIDOEventsWithHandlers(SqlConnection con, string idoName, string initiator,
            out List<string> eventsWithHandlers, out List<string> eventsWithSuspendingHandlers)
        {
            eventsWithHandlers = new List<string>();
            eventsWithSuspendingHandlers = new List<string>();
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT DISTINCT EventName, Suspends FROM EventHandlers WHERE IDOName = @ido AND (Initiator IS NULL OR Initiator = @initiator)";
                cmd.Parameters.AddWithValue("@ido", idoName);
                cmd.Parameters.AddWithValue("@initiator", initiator ?? string.Empty);
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Any nonzero Suspends value counts as suspending.
                        List<string> list = reader.GetByte(1) != 0 ? eventsWithSuspendingHandlers : eventsWithHandlers;
                        // DISTINCT applies to the name and Suspends together, so two different
                        // nonzero Suspends values could return one name twice; this check keeps
                        // each list free of duplicates.
                        if (!list.Contains(reader.GetString(0)))
                            list.Add(reader.GetString(0));
                    }
                }
            }
        }

        public static bool FireFrameworkEvent(IFrameworkContext frameworkContext, IFrameworkEventContext eventContext, SqlConnection con,
            string eventName, string userName, string configName, Guid sessionID, ref string errorMessage)
        {
            // Runs the non-suspending handlers for the context's IDO and initiator; false means a
            // handler failed, and errorMessage then says why.
            return Fire(FindHandlers(con, eventName, eventContext.IDO, eventContext.Initiator, false), eventContext, con, eventName, userName, configName, sessionID, ref errorMessage);
        }

        /// <summary>
        /// Runs the suspending handlers of an item event to validate it; the caller runs them in a
        /// save that is rolled back, with session variable Suspend_ValidatingMode set.
        /// </summary>
        public static bool TestFireSuspendableFrameworkEvent(IFrameworkContext frameworkContext, IFrameworkEventContext eventContext, SqlConnection con,
            string eventName, string userName, string configName, Guid sessionID, out string errorMessage)
        {
            errorMessage = null;
            // Same path as FireFrameworkEvent but with the suspending handlers; errorMessage
            // starts null and stays null when every handler succeeds.
            return Fire(FindHandlers(con, eventName, eventContext.IDO, eventContext.Initiator, true), eventContext, con, eventName, userName, configName, sessionID, ref errorMessage);
        }

        /// <summary>
        /// Records a suspended item event (event, IDO, initiator, the item's RowPointer, user,
        /// session, time) in table SuspendedEvents, where it waits to be processed.
        /// </summary>
        public static void SuspendFrameworkEvent(IFrameworkContext frameworkContext, IFrameworkEventContext eventContext, SqlConnection con,
            string eventName, string userName, string configName, Guid sessionID)
        {
            // Read before the insert; without a row pointer the row is stored with a NULL
            // RowPointer.
            Guid? rowPointer = eventContext.GetRowPointer();
            using (SqlCommand cmd = con.CreateCommand())
            {
                // SuspendDate comes from the server clock through getdate(), not from the caller's
                // clock.
                cmd.CommandText = "INSERT INTO SuspendedEvents (EventName, IDOName, Initiator, RowPointer, UserName, ConfigName, SessionID, SuspendDate) " +
                    "VALUES (@event, @ido, @initiator, @rowPointer, @user, @config, @session, getdate())";
                cmd.Parameters.AddWithValue("@event", eventName);
                cmd.Parameters.AddWithValue("@ido", eventContext.IDO);
                cmd.Parameters.AddWithValue("@initiator", (object)eventContext.Initiator ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@rowPointer", rowPointer.HasValue ? (object)rowPointer.Value : DBNull.Value);
                cmd.Parameters.AddWithValue("@user", (object)userName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@config", (object)configName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@session", sessionID);
                cmd.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Fires an application event. A synchronous one runs its handlers now, on the caller's
        /// connection when transactional and outside the caller's transaction otherwise, reading
        /// and writing the parameter set parameterSetID; result is the last handler's message. An
        /// asynchronous one is recorded in QueuedEvents and not run.
        /// </summary>
        public static bool FireApplicationEvent(bool synchronous, IFrameworkContext frameworkContext, string initiator, SqlConnection con,
            string eventName, string userName, string configName, Guid sessionID, ref Guid? parameterSetID, bool transactional, out string result)
        {
            result = string.Empty;
            // Asynchronous events are only queued with their parameter set id; no handler runs
            // here, and the result is always true.
            if (!synchronous)
            {
                using (SqlCommand cmd = con.CreateCommand())
                {
                    cmd.CommandText = "INSERT INTO QueuedEvents (EventName, Initiator, EventParmId, UserName, ConfigName, SessionID, QueueDate) " +
                        "VALUES (@event, @initiator, @parms, @user, @config, @session, getdate())";
                    cmd.Parameters.AddWithValue("@event", eventName);
                    cmd.Parameters.AddWithValue("@initiator", (object)initiator ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@parms", parameterSetID.HasValue ? (object)parameterSetID.Value : DBNull.Value);
                    cmd.Parameters.AddWithValue("@user", (object)userName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@config", (object)configName ?? DBNull.Value);
                    cmd.Parameters.AddWithValue("@session", sessionID);
                    cmd.ExecuteNonQuery();
                }
                return true;
            }

            // A caller without a parameter set gets a new id through the ref argument, so it can
            // read the handlers' outputs from EventParameters afterwards; a set with no rows gives
            // the handlers nothing beyond the fixed values.
            if (!parameterSetID.HasValue)
                parameterSetID = Guid.NewGuid();
            Guid parms = parameterSetID.Value;

            // Transactional firing uses the caller's connection, so handler work commits or rolls
            // back with the caller's transaction.
            if (transactional)
                return FireApplicationHandlers(con, initiator, eventName, userName, configName, sessionID, parms, out result);

            // Suppress keeps the new connection out of any ambient System.Transactions
            // transaction. A separate connection opened from the same connection string stays out
            // of the caller's SQL transaction, so handler work commits on its own.
            using (new TransactionScope(TransactionScopeOption.Suppress))
            using (SqlConnection own = new SqlConnection(con.ConnectionString))
            {
                own.Open();
                return FireApplicationHandlers(own, initiator, eventName, userName, configName, sessionID, parms, out result);
            }
        }

        private static bool FireApplicationHandlers(SqlConnection con, string initiator, string eventName, string userName, string configName,
            Guid sessionID, Guid parms, out string result)
        {
            result = string.Empty;
            // Loaded once per firing. Outputs of each handler are added here, so later handlers in
            // the sequence receive them.
            Dictionary<string, object> parameterSet = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            using (SqlCommand cmd = con.CreateCommand())
            {
                cmd.CommandText = "SELECT Name, Value FROM EventParameters WHERE EventParmId = @parms";
                cmd.Parameters.AddWithValue("@parms", parms);
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        parameterSet[reader.GetString(0)] = reader.GetValue(1);
            }

            foreach (string procedure in FindHandlers(con, eventName, null, initiator, false))
            {
                using (SqlCommand cmd = DorsatixConfigCache.CreateCommand(con, procedure))
                {
                    foreach (SqlParameter p in cmd.Parameters)
                    {
                        // Fixed names take event-level values first. Any other input parameter
                        // whose name is in the parameter set gets that value, and the rest are
                        // left as cloned.
                        string name = p.ParameterName.TrimStart('@');
                        object value;
                        if (name.Equals("EventParmId", StringComparison.OrdinalIgnoreCase)) p.Value = parms;
                        else if (name.Equals("EventName", StringComparison.OrdinalIgnoreCase)) p.Value = eventName;
                        else if (name.Equals("Initiator", StringComparison.OrdinalIgnoreCase)) p.Value = (object)initiator ?? DBNull.Value;
                        else if (name.Equals("UserName", StringComparison.OrdinalIgnoreCase)) p.Value = (object)userName ?? DBNull.Value;
                        else if (name.Equals("ConfigName", StringComparison.OrdinalIgnoreCase)) p.Value = (object)configName ?? DBNull.Value;
                        else if (name.Equals("SessionID", StringComparison.OrdinalIgnoreCase)) p.Value = sessionID;
                        else if (p.Direction != ParameterDirection.ReturnValue && parameterSet.TryGetValue(name, out value)) p.Value = value;
                    }
                    cmd.ExecuteNonQuery();

                    foreach (SqlParameter p in cmd.Parameters)
                    {
                        string name = p.ParameterName.TrimStart('@');
                        // Only InputOutput parameters are stored, the direction that derived
                        // OUTPUT parameters carry. @Infobar is skipped because it becomes result
                        // instead.
                        if (p.Direction != ParameterDirection.InputOutput || name.Equals("Infobar", StringComparison.OrdinalIgnoreCase))
                            continue;
                        using (SqlCommand write = con.CreateCommand())
                        {
                            write.CommandText = "INSERT INTO EventParameters (EventParmId, Name, Value, IsOutput) VALUES (@parms, @name, @value, 1) " +
                                "ON CONFLICT (EventParmId, Name) DO UPDATE SET Value = excluded.Value, IsOutput = 1";
                            write.Parameters.AddWithValue("@parms", parms);
                            write.Parameters.AddWithValue("@name", name);
                            // Stored as the runtime's internal text through MGType.ToInternal; a
                            // NULL output is stored as database NULL.
                            write.Parameters.AddWithValue("@value", p.Value == null || p.Value == DBNull.Value ? (object)DBNull.Value : MGType.ToInternal(p.Value));
                            write.ExecuteNonQuery();
                        }
                        parameterSet[name] = p.Value;
                    }

                    // Overwritten by each handler, so after the loop result holds the last
                    // handler's @Infobar, or the failing handler's when one fails; a failing
                    // return code skips the remaining handlers.
                    result = Infobar(cmd) ?? string.Empty;
                    if (MethodResultCode.Failed(EventActions.SpReturnValue(cmd)))
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// The procedures of the event's suspending or other handlers, in sequence.
        /// </summary>
        private static List<string> FindHandlers(SqlConnection con, string eventName, string idoName, string initiator, bool suspending)
        {
            List<string> handlers = new List<string>();
            using (SqlCommand cmd = con.CreateCommand())
            {
                // An application event (null idoName) matches only rows with a NULL IDOName, and
                // an IDO event only rows for that IDO. Handlers with a NULL Initiator apply to
                // every initiator.
                cmd.CommandText = "SELECT ProcedureName FROM EventHandlers WHERE EventName = @event " +
                    (idoName == null ? "AND IDOName IS NULL " : "AND IDOName = @ido ") +
                    "AND (Initiator IS NULL OR Initiator = @initiator) AND Suspends = @suspends ORDER BY Sequence";
                cmd.Parameters.AddWithValue("@event", eventName);
                cmd.Parameters.AddWithValue("@ido", (object)idoName ?? DBNull.Value);
                cmd.Parameters.AddWithValue("@initiator", initiator ?? string.Empty);
                // Suspending and other handlers are fetched separately; a row whose Suspends is
                // neither 0 nor 1 is returned by neither query.
                cmd.Parameters.AddWithValue("@suspends", suspending ? 1 : 0);
                using (SqlDataReader reader = cmd.ExecuteReader())
                    while (reader.Read())
                        handlers.Add(reader.GetString(0));
            }
            return handlers;
        }

        /// <summary>
        /// Runs handler procedures in sequence. For rows of a loaded collection, a handler whose
        /// parameters name properties runs once per row, on that row.
        /// </summary>
        private static bool Fire(List<string> handlers, IFrameworkEventContext context, SqlConnection con,
            string eventName, string userName, string configName, Guid sessionID, ref string errorMessage)
        {
            // PropertyNames is a comma list. For example, " Item, Qty ," gives Item and Qty, with
            // blanks trimmed and empty entries dropped.
            List<string> properties = (context.PropertyNames ?? string.Empty).Split(',').Select(p => p.Trim()).Where(p => p.Length > 0).ToList();
            foreach (string procedure in handlers)
            {
                SqlCommand cmd;
                try
                {
                    // Only InvalidOperationException, raised when an unknown procedure's
                    // parameters are derived, becomes an error message; other exceptions propagate
                    // to the caller.
                    cmd = DorsatixConfigCache.CreateCommand(con, procedure);
                }
                catch (InvalidOperationException ex)
                {
                    errorMessage = string.Format("Event handler {0} of {1}: {2}", procedure, eventName, ex.Message);
                    return false;
                }

                using (cmd)
                {
                    // A handler runs per row only when the event has rows and one of its
                    // parameters names a loaded property. For example, with Rows = 3 and a @Qty
                    // parameter under PropertyNames "Item,Qty", it runs for rows 1, 2 and 3.
                    // Otherwise it runs once with row 0, which reads through the row-less
                    // PropertyValue overloads.
                    bool perRow = context.Rows > 0 && cmd.Parameters.Cast<SqlParameter>().Any(p => properties.Contains(p.ParameterName.TrimStart('@'), StringComparer.OrdinalIgnoreCase));
                    for (int row = perRow ? 1 : 0; row <= (perRow ? context.Rows : 0); row++)
                    {
                        // Records what each parameter was sent, so WriteBack can tell which OUTPUT
                        // values the handler actually changed.
                        Dictionary<string, object> sent = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                        foreach (SqlParameter p in cmd.Parameters)
                        {
                            if (p.Direction == ParameterDirection.ReturnValue)
                                continue;
                            string name = p.ParameterName.TrimStart('@');
                            object value = ContextValue(context, name, properties, row, eventName, userName, configName, sessionID);
                            sent[name] = value;
                            p.Value = value;
                        }

                        // The same command is reused across rows; each pass overwrites every
                        // non-return parameter before executing.
                        cmd.ExecuteNonQuery();

                        // A failing result code stops this handler's remaining rows and all later
                        // handlers; values already written back for earlier rows or handlers stay
                        // in the context.
                        if (MethodResultCode.Failed(EventActions.SpReturnValue(cmd)))
                        {
                            errorMessage = Infobar(cmd) ?? string.Format("Event handler {0} failed the {1} event.", procedure, eventName);
                            return false;
                        }
                        WriteBack(context, cmd, sent, properties, row);
                    }
                }
            }
            return true;
        }

        private static object ContextValue(IFrameworkEventContext context, string name, List<string> properties, int row,
            string eventName, string userName, string configName, Guid sessionID)
        {
            Match parm = parmName.Match(name);
            string value;
            // Reserved names win over properties of the same name. RowPointer is the exception: it
            // is read as a property when loaded and from GetRowPointer otherwise.
            switch (name.ToUpperInvariant())
            {
                case "IDO": value = context.IDO; break;
                case "EVENTNAME": value = eventName; break;
                case "INITIATOR": value = context.Initiator; break;
                case "INITIATORTYPE": value = context.InitiatorType; break;
                case "INITIATORNAME": value = context.InitiatorName; break;
                case "USERNAME": value = userName; break;
                case "CONFIGNAME": value = configName; break;
                // SessionID, RecordCap, Rows and MethodParms return typed values directly and skip
                // the null mapping at the end.
                case "SESSIONID": return sessionID;
                case "FILTERSTRING": value = context.FilterString; break;
                case "LOADFLAGS": value = context.LoadFlags; break;
                case "PROPERTYNAMES": value = context.PropertyNames; break;
                case "POSTQUERYACTIONS": value = context.PostQueryActions; break;
                case "CUSTOMINSERT": value = context.CustomInsert; break;
                case "CUSTOMUPDATE": value = context.CustomUpdate; break;
                case "CUSTOMDELETE": value = context.CustomDelete; break;
                case "RECORDCAP": return context.RecordCap;
                case "ROWS": return context.Rows;
                case "METHODNAME": value = context.MethodName; break;
                case "METHODPARMS": return context.MethodParms;
                case "ROWPOINTER":
                    if (!properties.Contains(name, StringComparer.OrdinalIgnoreCase))
                    {
                        Guid? rowPointer = context.GetRowPointer();
                        return rowPointer.HasValue ? (object)rowPointer.Value : DBNull.Value;
                    }
                    value = row > 0 ? context.PropertyValue(row, name) : context.PropertyValue(name);
                    break;
                default:
                    // ParmN reads method parameter N only during a method call; for example,
                    // @Parm2 reads MethodParm(2). Without method parameters, a ParmN name falls
                    // through to the property check.
                    if (parm.Success && context.MethodParms > 0)
                        value = context.MethodParm(int.Parse(parm.Groups[1].Value));
                    else if (properties.Contains(name, StringComparer.OrdinalIgnoreCase))
                        value = row > 0 ? context.PropertyValue(row, name) : context.PropertyValue(name);
                    else
                        return DBNull.Value;
                    break;
            }
            // Both a null and the runtime's IDONull marker reach the procedure as database NULL,
            // and names that matched nothing also go as NULL.
            return value == null || IDONull.IsNull(value) ? (object)DBNull.Value : value;
        }

        /// <summary>
        /// Writes the OUTPUT parameters that a handler changed back through the context.
        /// </summary>
        private static void WriteBack(IFrameworkEventContext context, SqlCommand cmd, Dictionary<string, object> sent, List<string> properties, int row)
        {
            foreach (SqlParameter p in cmd.Parameters)
            {
                if (p.Direction != ParameterDirection.InputOutput)
                    continue;
                string name = p.ParameterName.TrimStart('@');
                // Both sides are compared as internal text, with database NULL mapped to IDONull's
                // text. An unchanged value is therefore not written back, even when the procedure
                // returns it as a different .NET type.
                string value = p.Value == null || p.Value == DBNull.Value ? IDONull.Value.ToString() : MGType.ToInternal(p.Value);
                // sent holds every non-return parameter of this pass, so each InputOutput name is
                // found.
                object before = sent[name];
                string sentText = before == DBNull.Value ? IDONull.Value.ToString() : MGType.ToInternal(before);
                if (value == sentText)
                    continue;

                Match parm = parmName.Match(name);
                // Only the custom statements, method parameters and loaded properties are written;
                // a changed output with any other name is dropped.
                if (name.Equals("CustomInsert", StringComparison.OrdinalIgnoreCase)) context.CustomInsert = value;
                else if (name.Equals("CustomUpdate", StringComparison.OrdinalIgnoreCase)) context.CustomUpdate = value;
                else if (name.Equals("CustomDelete", StringComparison.OrdinalIgnoreCase)) context.CustomDelete = value;
                else if (parm.Success && context.MethodParms > 0) context.SetMethodParm(int.Parse(parm.Groups[1].Value), value);
                else if (properties.Contains(name, StringComparer.OrdinalIgnoreCase))
                {
                    // Row 0 writes through the row-less setter, matching how ContextValue read the
                    // value.
                    if (row > 0)
                        context.SetPropertyValue(row, name, value);
                    else
                        context.SetPropertyValue(name, value);
                }
            }
        }

        private static string Infobar(SqlCommand cmd)
        {
            // Returns null when the procedure has no @Infobar parameter or left it NULL or empty,
            // so callers fall back to their own message.
            int i = cmd.Parameters.IndexOf("@Infobar");
            if (i < 0)
                return null;
            object value = cmd.Parameters[i].Value;
            return value == null || value == DBNull.Value || value.ToString().Length == 0 ? null : value.ToString();
        }
    }
}
