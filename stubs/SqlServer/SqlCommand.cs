// Stand-in for SQL Server's client and server (System.Data.SqlClient over SQLite): commands run
// T-SQL text or a stored procedure of the database.
using System.Collections.Generic;
using System.Data.Common;

namespace System.Data.SqlClient
{
    public sealed class SqlCommand : DbCommand
    {
        private readonly SqlParameterCollection parameters = new SqlParameterCollection();
        private string commandText = string.Empty;

        public SqlCommand()
        {
        }

        public SqlCommand(string cmdText)
        {
            CommandText = cmdText;
        }

        public SqlCommand(string cmdText, SqlConnection connection)
            : this(cmdText)
        {
            Connection = connection;
        }

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? string.Empty; }
        }

        public override int CommandTimeout { get; set; } = 30;
        public override CommandType CommandType { get; set; } = CommandType.Text;
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        public new SqlConnection Connection { get; set; }
        public new SqlParameterCollection Parameters { get { return parameters; } }

        protected override DbConnection DbConnection
        {
            get { return Connection; }
            set { Connection = (SqlConnection)value; }
        }

        protected override DbParameterCollection DbParameterCollection { get { return parameters; } }
        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Does nothing, so a running command is not stopped, unlike SqlClient's Cancel.
        /// </summary>
        public override void Cancel() { }
        /// <summary>
        /// Does nothing here, while SqlClient prepares the command on the server.
        /// </summary>
        public override void Prepare() { }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlParameter();
        }

        public override int ExecuteNonQuery()
        {
            BatchResult result = Execute();
            return result.AnyChanges ? result.RowsAffected : -1;
        }

        public override object ExecuteScalar()
        {
            ResultSet first = Execute().Results.Find(r => true);
            return first == null || first.Rows.Count == 0 ? null : first.Rows[0][0];
        }

        public new SqlDataReader ExecuteReader()
        {
            BatchResult result = Execute();
            List<ResultSet> sets = result.Results;
            // A stored procedure's reader gets only its last result set here, while SqlClient
            // returns all of them.
            if (CommandType == CommandType.StoredProcedure && result.Last != null)
                sets = new List<ResultSet> { result.Last };
            return new SqlDataReader(sets, result.AnyChanges ? result.RowsAffected : -1);
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The behavior is ignored, so flags such as CloseConnection have no effect, unlike in
            // SqlClient.
            return ExecuteReader();
        }

        private BatchResult Execute()
        {
            if (Connection == null)
                throw new InvalidOperationException("ExecuteReader: Connection property has not been initialized.");
            PhysicalSession session = Connection.Session;
            session.CurrentSpid = Connection.Spid;

            if (CommandType == CommandType.StoredProcedure)
            {
                RoutineDef def = session.Catalog.Find(CommandText);
                if (def == null || def.Kind != "P")
                    throw Errors.Create(2812, string.Format("Could not find stored procedure '{0}'.", Catalog.BareName(CommandText)), null, null);
                return new Executor(session, Connection, def.Name).ExecuteProcedure(def, parameters);
            }

            Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            // A name given twice binds the first parameter's value.
            foreach (SqlParameter p in parameters)
                if (!values.ContainsKey(p.BindName))
                    values[p.BindName] = p.Value ?? DBNull.Value;
            return new Executor(session, Connection, null).ExecuteBatch(CommandText, values);
        }
    }

    public static class SqlCommandBuilder
    {
        /// <summary>
        /// Fills the command's parameters from its stored procedure's definition: @RETURN_VALUE
        /// first, then the declared parameters in order (OUTPUT ones as InputOutput).
        /// </summary>
        public static void DeriveParameters(SqlCommand command)
        {
            // Unlike SqlClient, CommandType is not checked to be StoredProcedure: CommandText is
            // looked up as a procedure whatever the type.
            if (command.Connection == null || command.Connection.State != ConnectionState.Open)
                throw new InvalidOperationException("DeriveParameters requires an open and available Connection.");
            RoutineDef def = command.Connection.Session.Catalog.Find(command.CommandText);
            if (def == null || def.Kind != "P")
                throw new InvalidOperationException(string.Format("The stored procedure '{0}' doesn't exist.", command.CommandText));

            command.Parameters.Clear();
            SqlParameter returnValue = new SqlParameter("@RETURN_VALUE", SqlDbType.Int);
            returnValue.Direction = ParameterDirection.ReturnValue;
            command.Parameters.Add(returnValue);
            foreach (ParamDef p in def.Params)
            {
                SqlParameter parameter = new SqlParameter(p.Name, p.SqlDbType, p.Size);
                parameter.Direction = p.Output ? ParameterDirection.InputOutput : ParameterDirection.Input;
                command.Parameters.Add(parameter);
            }
        }
    }
}
