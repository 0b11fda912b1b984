/*
 * Contract for writing a table's pending row changes back through command providers.
 */
using System.Data;

namespace DataModifier.DataLayer
{
    public interface IDataTableSaver
    {
        void Save(DataTable table, ISIUDCommandsProvider provider);
    }
}
