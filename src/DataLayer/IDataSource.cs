/*
 * Contract for loading table schema and rows through a select provider and for running scalar
 * commands.
 */
using System.Data;
using System.Data.Common;

namespace DataModifier.DataLayer
{
    public interface IDataSource
    {
        void LoadSchema(DataTable table, SchemaType schemaType, ISelectCommandProvider provider);

        void Load(DataTable table, ISelectCommandProvider provider);

        object ExecuteScalar(DbCommand command);
    }
}
