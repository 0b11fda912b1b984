using System;
using System.Data;
using System.Data.SqlClient;
using DataModifier.DataLayer;

namespace DataModifier.Utils
{
    /// <summary>
    /// Hands out table IDs from the sequence kept in the database by the GetNextID procedure.
    /// </summary>
    public static class SequenceNumberManager
    {
        private static readonly string nextIDProcedure = "GetNextID";

        public static long GetNextID(string tableName, IDataSource dataSource)
        {
            SqlCommand command = new SqlCommand(nextIDProcedure);
            command.CommandType = CommandType.StoredProcedure;
            command.Parameters.Add(new SqlParameter("TableName", SqlDbType.VarChar, 50)).Value = tableName;
            return Convert.ToInt64(dataSource.ExecuteScalar(command));
        }
    }
}
