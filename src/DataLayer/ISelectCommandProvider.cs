/*
 * Fills in a command's text, type and parameters for reading rows.
 */
using System.Data.Common;

namespace DataModifier.DataLayer
{
    public interface ISelectCommandProvider
    {
        void InitSelectCommand(DbCommand command);
    }
}
