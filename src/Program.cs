/*
 * Sets the program-wide SQL Server data source from the "DataModifier" connection string, then
 * runs the message loop on the Subjects window.
 */
using System;
using System.Configuration;
using System.Windows.Forms;
using DataModifier.DataLayer;
using DataModifier.Forms;

namespace DataModifier
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment for dialogs and clipboard.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // The data source must be set before the first form opens; a missing connection string
            // entry makes the indexer return null and this line throw.
            DataLayer.DataLayer.DefaultDataSource = new SqlDataSource(
                ConfigurationManager.ConnectionStrings["DataModifier"].ConnectionString);
            // Run returns when this form closes.
            Application.Run(AppBaseForm.OpenForm(typeof(SubjectForm)));
        }
    }
}
