/*
 * Adds insert, update and delete command setup to a provider that already supplies the select
 * command.
 */
using System.Data.Common;

namespace DataModifier.DataLayer
{
    public interface ISIUDCommandsProvider : ISelectCommandProvider
    {
        void InitInsertCommand(DbCommand command);

        void InitUpdateCommand(DbCommand command);

        void InitDeleteCommand(DbCommand command);
    }
}
