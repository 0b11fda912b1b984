/*
 * Supplies the Subject stored-procedure commands (SelectSubject, InsertSubject, UpdateSubject,
 * DeleteSubject) and adds Name and Available parameters after the ID.
 */
using System.Data.Common;
using System.Data.SqlClient;
using System.Data;
using DataModifier.DataLayer;

namespace DataModifier.CommandProviders
{
    public class SubjectCmdsProvider : SqlCommandsProviderBase
    {
        #region Constructors

        public SubjectCmdsProvider() : base("Subject")
        {
        }

        #endregion

        protected override void AddAllColumns(DbParameterCollection parameters)
        {
            // The base call runs first, so ID stays the first parameter in the collection.
            base.AddAllColumns(parameters);

            parameters.Add(new SqlParameter("Name", SqlDbType.VarChar, 50, "Name"));
            parameters.Add(new SqlParameter("Available", SqlDbType.Bit, 0/*Not Applicable*/, "Available"));
        }
    }
}
