/*
 * Loads, saves and runs scalar commands through SqlClient, using command providers that only
 * configure commands the data source creates. Reads go through a select adapter whose connection
 * comes from the connection string. Saving builds an adapter with insert, update and delete
 * commands on one connection and lets the adapter pick a command per row. Scalar calls take a
 * command built elsewhere and attach a fresh connection. Nothing is cached between calls, so
 * changing ConnectionString affects only later calls.
 */
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace DataModifier.DataLayer
{
    /// <summary>
    /// SQL Server data source. Each call opens its own connection; the commands are initialised by
    /// the providers.
    /// </summary>
    public class SqlDataSource : IDataSource, IDataTableSaver
    {
        private string connectionString;

        public string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value; }
        }

        #region Constructors

        public SqlDataSource(string connectionString)
        {
            ConnectionString = connectionString;
        }

        #endregion

        #region IDataSource Members

        /// <summary>
        /// FillSchema adds columns and key and constraint information to the table without adding
        /// rows; schemaType chooses whether the adapter's table mappings apply.
        /// </summary>
        public void LoadSchema(DataTable table, SchemaType schemaType, ISelectCommandProvider provider)
        {
            using (SqlDataAdapter adapter = CreateSelectAdapter(provider))
            {
                adapter.FillSchema(table, schemaType);
            }
        }

        /// <summary>
        /// Replaces the table's rows with the ones the select procedure returns.
        /// </summary>
        public void Load(DataTable table, ISelectCommandProvider provider)
        {
            using (SqlDataAdapter adapter = CreateSelectAdapter(provider))
            {
                // Fill merges into existing rows only when a primary key is present and appends
                // otherwise, so clearing first stops repeated loads from duplicating rows; unsaved
                // edits in the table are discarded.
                table.Clear();
                adapter.Fill(table);
            }
        }

        public object ExecuteScalar(DbCommand command)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            {
                // The caller's command is rebound to this call's connection, so any connection it
                // carried before is replaced.
                command.Connection = connection;
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        #endregion

        #region IDataTableSaver Members

        /// <summary>
        /// Update sends the insert command for Added rows, update for Modified and delete for
        /// Deleted, then accepts the changes; if a command throws, the failing row keeps its state.
        /// </summary>
        public void Save(DataTable table, ISIUDCommandsProvider provider)
        {
            using (SqlConnection connection = new SqlConnection(ConnectionString))
            using (SqlDataAdapter adapter = new SqlDataAdapter())
            {
                adapter.InsertCommand = connection.CreateCommand();
                adapter.UpdateCommand = connection.CreateCommand();
                adapter.DeleteCommand = connection.CreateCommand();
                provider.InitInsertCommand(adapter.InsertCommand);
                provider.InitUpdateCommand(adapter.UpdateCommand);
                provider.InitDeleteCommand(adapter.DeleteCommand);
                // The adapter opens the closed connection for the update and closes it again
                // afterwards.
                adapter.Update(table);
            }
        }

        #endregion

        /// <summary>
        /// Fill and FillSchema open and close this closed connection themselves, so callers never
        /// open it.
        /// </summary>
        private SqlDataAdapter CreateSelectAdapter(ISelectCommandProvider provider)
        {
            SqlDataAdapter adapter = new SqlDataAdapter(new SqlCommand());
            adapter.SelectCommand.Connection = new SqlConnection(ConnectionString);
            provider.InitSelectCommand(adapter.SelectCommand);
            return adapter;
        }
    }
}
