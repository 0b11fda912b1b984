/*
 * Sets up ADO.NET commands that call stored procedures to select, insert, update and delete one
 * entity, and adds SqlParameters mapped to DataTable columns so a data adapter can fill them from
 * each row. The procedure names are either four explicit strings or an entity name with Select,
 * Insert, Update and Delete put in front of it. Insert and update get the parameters that
 * AddAllColumns adds, and subclasses extend that list. Update and delete also get an Original_ID
 * parameter read from the row's original version, so a procedure can find the row by the key it
 * was stored under.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using DataModifier.DataLayer;

namespace DataModifier.CommandProviders
{
    public abstract class SqlCommandsProviderBase : ISIUDCommandsProvider, ISelectCommandProvider
    {
        protected static readonly string unsupported = "<unsupported>";

        /// <summary>
        /// Joined with idFieldName, this gives the "Original_ID" parameter name used by update and
        /// delete.
        /// </summary>
        protected static readonly string originalPrefix = "Original_";

        protected static readonly string idFieldName = "ID";

        string selectProcedure;

        public string SelectProcedure
        {
            get { return selectProcedure; }
            set { selectProcedure = value; }
        }

        string insertProcedure;

        public string InsertProcedure
        {
            get { return insertProcedure; }
            set { insertProcedure = value; }
        }

        string updateProcedure;

        public string UpdateProcedure
        {
            get { return updateProcedure; }
            set { updateProcedure = value; }
        }

        string deleteProcedure;

        public string DeleteProcedure
        {
            get { return deleteProcedure; }
            set { deleteProcedure = value; }
        }

        /// <summary>
        /// This name is fixed and names the parameter, while KeyColumnName names the DataTable
        /// column that the parameter reads its value from.
        /// </summary>
        public string IDFieldName
        {
            get { return idFieldName; }
        }

        public string OriginalIDFieldName
        {
            get { return originalPrefix + idFieldName; }
        }

        string keyColumnName;

        /// <summary>
        /// Both ID parameters read from this column, and the parameterless constructor sets it to
        /// "ID".
        /// </summary>
        public string KeyColumnName
        {
            get { return keyColumnName; }
            set { keyColumnName = value; }
        }

        #region Constructors

        public SqlCommandsProviderBase()
        {
            keyColumnName = idFieldName;
        }

        /// <summary>
        /// For example, "Subject" gives SelectSubject, InsertSubject, UpdateSubject and
        /// DeleteSubject.
        /// </summary>
        public SqlCommandsProviderBase(string entityName)
            : this("Select" + entityName, "Insert" + entityName, "Update" + entityName, "Delete" + entityName)
        {
        }

        /// <summary>
        /// Chaining to this() first sets KeyColumnName to "ID" before the procedure names are
        /// assigned.
        /// </summary>
        public SqlCommandsProviderBase(string select, string insert, string update, string delete) : this()
        {
            SelectProcedure = select;
            InsertProcedure = insert;
            UpdateProcedure = update;
            DeleteProcedure = delete;
        }

        #endregion

        #region ISIUDCommandsProvider Members

        #region ISelectCommandProvider Members

        public virtual void InitSelectCommand(DbCommand command)
        {
            command.CommandText = SelectProcedure;
            command.CommandType = CommandType.StoredProcedure;
            // Because of we need values of all table columns
            // there is no requirement to add input parameters, return by default.
        }

        #endregion

        public virtual void InitInsertCommand(DbCommand command)
        {
            command.CommandText = InsertProcedure;
            command.CommandType = CommandType.StoredProcedure;
            AddAllColumns(command.Parameters);
        }

        /// <summary>
        /// Update sends both the current ID and Original_ID, so a procedure can match the stored
        /// row even when the ID value was edited.
        /// </summary>
        public virtual void InitUpdateCommand(DbCommand command)
        {
            command.CommandText = UpdateProcedure;
            command.CommandType = CommandType.StoredProcedure;

            AddAllColumns(command.Parameters);
            AddOriginalIDParameter(command.Parameters);
        }

        /// <summary>
        /// The delete procedure finds the row by the key it was stored under.
        /// </summary>
        public virtual void InitDeleteCommand(DbCommand command)
        {
            command.CommandText = DeleteProcedure;
            command.CommandType = CommandType.StoredProcedure;
            AddOriginalIDParameter(command.Parameters);
        }
        #endregion

        protected virtual void AddAllColumns(DbParameterCollection parameters)
        {
            // Size 0 is used because BigInt has a fixed size, and the source column makes an
            // adapter fill this parameter from each row's current value.
            parameters.Add(new SqlParameter(IDFieldName, SqlDbType.BigInt, 0, KeyColumnName));
        }

        protected virtual void AddOriginalIDParameter(DbParameterCollection parameters)
        {
            SqlParameter par = new SqlParameter(OriginalIDFieldName, SqlDbType.BigInt, 0, KeyColumnName);
            // Original makes the parameter read the value the row held when it was loaded or last
            // accepted, not the edited value.
            par.SourceVersion = DataRowVersion.Original;
            parameters.Add(par);
        }

        /// <summary>
        /// Turns null into DBNull.Value, which a parameter needs in order to send SQL NULL; any
        /// other value is returned as is. For example, null gives DBNull.Value and 5 gives 5.
        /// </summary>
        protected object GetValueOrDBNull(object obj)
        {
            if (obj != null)
            {
                return obj;
            }
            else
            {
                return DBNull.Value;
            }
        }

    }
}
