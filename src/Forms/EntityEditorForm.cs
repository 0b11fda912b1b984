/*
 * Base editor for one DataTable shown in a grid. It loads the schema and rows through
 * DataLayer.DefaultDataSource with a select provider, records unsaved edits in Changed, and saves
 * through the same source with an insert/update/delete provider. On Load, ProcessDataFormLoading
 * runs LoadFormDataSchema, InitGrid, LoadFormData and SubscribeToEvents in that order as one long
 * operation, so a failed step is rethrown and stops the later steps. New rows get negative
 * temporary IDs from an auto-increment column, and before saving DetermineIDs replaces each
 * negative or null ID with one from SequenceNumberManager. Subclasses supply the table, the
 * provider, the buttons and the grid columns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DataModifier.DataLayer;
using DataModifier.Properties;
using DataModifier.Utils;

namespace DataModifier.Forms
{
    public class EntityEditorForm : AppBaseForm
    {
        #region Fields

        private IContainer components;

        /// <summary>
        /// Set to true by a grid edit or a row deletion, and set back to false by a load or save
        /// outside a long operation. It drives the save button and the prompts shown on refresh and
        /// on closing.
        /// </summary>
        private bool changed;

        private Button savingButton;

        private Button refreshButton;

        /// <summary>
        /// Keeps each outer flag so nested Begin/End pairs restore it. For example: Begin pushes
        /// false and sets true, Begin pushes true, End restores true, and End restores false.
        /// </summary>
        Stack<bool> previousIsLongOperationFlags = new Stack<bool>();

        /// <summary>
        /// While this is true, TransmitException rethrows load and save errors and Changed is left
        /// unchanged.
        /// </summary>
        private bool IsLongOperation;

        #endregion

        /// <summary>
        /// Holds the table, its name, the ID column index and the providers that the parameterless
        /// load and save calls use.
        /// </summary>
        protected class EntityEditorContext
        {
            private DataTable dataTable;

            private string tableName;

            /// <summary>
            /// No initializer or static constructor assigns this, so it stays 0 and the ID is taken
            /// to be the table's first column.
            /// </summary>
            public static readonly int DefaultIDColumnIndex;

            private int idColumnIndex;

            ISelectCommandProvider selectCommandProvider;

            ISIUDCommandsProvider commandsProvider;

            public EntityEditorContext()
            {
                IDColumnIndex = DefaultIDColumnIndex;
            }

            public DataTable DataTable
            {
                get { return dataTable; }
                // Setting a table also resets TableName and IDColumnIndex from it, while setting
                // null keeps the previous values.
                set 
                { 
                    dataTable = value;
                    if (dataTable != null)
                    {
                        TableName = dataTable.TableName;
                        IDColumnIndex = DefaultIDColumnIndex;
                    }
                }
            }

            public string TableName
            {
                get { return tableName; }
                set { tableName = value; }
            }

            public int IDColumnIndex
            {
                get { return idColumnIndex; }
                set { idColumnIndex = value; }
            }

            public ISelectCommandProvider SelectCommandProvider
            {
                get { return selectCommandProvider; }
                set { selectCommandProvider = value; }
            }

            public ISIUDCommandsProvider CommandsProvider
            {
                get { return commandsProvider; }
                set
                {
                    // One provider serves both roles, and setting SelectCommandProvider afterwards
                    // replaces only the select side.
                    selectCommandProvider = commandsProvider = value;
                }
            }
        }


        protected EntityEditorContext currContext = new EntityEditorContext();

        /// <summary>
        /// Default texts come from resources, and the two error templates are formatted with the
        /// exception message as their first argument.
        /// </summary>
        protected class EntityEditorMessages
        {
            public string Saving, SaveErrorTemplate, SaveSuccess;

            public string Loading, LoadErrorTemplate, LoadSuccess;

            public EntityEditorMessages()
            {
                Saving = Resources.Messages_Saving;
                SaveErrorTemplate = Resources.Messages_SaveError;
                SaveSuccess = Resources.Messages_SaveSuccess ;

                Loading = Resources.Messages_Loading;
                LoadErrorTemplate = Resources.Messages_LoadError;
                LoadSuccess = Resources.Messages_Ready;
            }
        }

        protected EntityEditorMessages messages = new EntityEditorMessages();

        #region Properties

        protected bool Changed 
        {
            get { return changed; }
            set
            {
                changed = value;
                // Enabled is written only when it differs from the new value.
                if (savingButton != null && changed != savingButton.Enabled)
                {
                    savingButton.Enabled = changed;
                }
            }
        }

        /// <summary>
        /// The click handler is removed from the old button before it is added to the new one, so
        /// replacing a button never leaves two handlers, and null just detaches.
        /// </summary>
        protected Button SavingButton
        {
            set
            {
                if (savingButton != null)
                {
                    savingButton.Click -= new EventHandler(savingButton_Click);
                }
                savingButton = value;
                if (savingButton != null)
                {
                    savingButton.Click += new EventHandler(savingButton_Click);
                }
            }
        }

        protected Button RefreshButton
        {
            set
            {
                if (refreshButton != null)
                {
                    refreshButton.Click -= new EventHandler(refreshButton_Click);
                }
                refreshButton = value;
                if (refreshButton != null)
                {
                    refreshButton.Click += new EventHandler(refreshButton_Click);
                }
            }
        }

        #endregion

        public EntityEditorForm()
        {
            InitializeComponent();
        }

        protected void BeginLongOperation()
        {
            previousIsLongOperationFlags.Push(IsLongOperation);
            IsLongOperation = true;
        }

        protected void EndLongOperation()
        {
            try
            {
                IsLongOperation = previousIsLongOperationFlags.Pop();
            }
            catch 
            {
                IsLongOperation = false;
            }
        }

        #region Loading and Saving management

        protected virtual void LoadFormDataSchema(DataTable table, ISelectCommandProvider provider)
        {
            // The table and provider are kept in currContext, so later parameterless calls reuse
            // them.
            currContext.DataTable = table;
            currContext.SelectCommandProvider = provider;
            EntityEditorForm_LoadFormDataSchema();
        }

        protected virtual void LoadFormDataSchema()
        {
            EntityEditorForm_LoadFormDataSchema();
        }

        /// <summary>
        /// Runs between BeginInit and EndInit on the table so the schema columns are applied as a
        /// batch. The ID column becomes the temporary auto-increment ID.
        /// </summary>
        void EntityEditorForm_LoadFormDataSchema()
        {
            currContext.DataTable.BeginInit();
            try
            {
                DataLayer.DataLayer.DefaultDataSource.LoadSchema(currContext.DataTable, SchemaType.Source, currContext.SelectCommandProvider);
                // This runs after LoadSchema because the column at IDColumnIndex exists only once
                // the schema has been loaded.
                SetupVirtualIDColumn(currContext.DataTable.Columns[currContext.IDColumnIndex]);
            }
            catch (Exception ex)
            {
                ShowError(string.Format(messages.LoadErrorTemplate, ex.Message));
                // Outside a long operation the error is only shown, and inside one it is rethrown;
                // in both cases finally still calls EndInit.
                TransmitException(ex);
            }
            finally
            {
                currContext.DataTable.EndInit();
            }
        }

        protected virtual void LoadFormData(DataTable table, ISelectCommandProvider provider)
        {
            currContext.DataTable = table;
            currContext.SelectCommandProvider = provider;
            EntityEditorForm_LoadFormData();
        }

        protected virtual void LoadFormData()
        {
            EntityEditorForm_LoadFormData();
        }

        void EntityEditorForm_LoadFormData()
        {
            ShowInfo(messages.Loading);
            Cursor.Current = Cursors.WaitCursor;
            // Mono's grid adds a row of its own when its current position moves to a row that it
            // has not shown yet, so the view offers no new row until a refresh has settled the
            // position; a second refresh shows the new row once.
            currContext.DataTable.DefaultView.AllowNew = false;
            // Suspends notifications, index upkeep and constraints while rows arrive, and the
            // finally block restores them even when loading fails.
            currContext.DataTable.BeginLoadData();
            try
            {
                DataLayer.DataLayer.DefaultDataSource.Load(currContext.DataTable, currContext.SelectCommandProvider);
                // Inside a long operation Changed is left as it is.
                if (!IsLongOperation)
                {
                    Changed = false;
                }
                ShowInfo(messages.LoadSuccess);
            }
            catch (Exception ex)
            {
                ShowError(string.Format(messages.LoadErrorTemplate, ex.Message));
                TransmitException(ex);
            }
            finally
            {
                currContext.DataTable.EndLoadData();
                ((CurrencyManager)BindingContext[currContext.DataTable]).Refresh();
                currContext.DataTable.DefaultView.AllowNew = true;
                ((CurrencyManager)BindingContext[currContext.DataTable]).Refresh();
                Cursor.Current = Cursors.Default;
            }
        }

        protected virtual void SaveFormData(DataTable table, ISIUDCommandsProvider provider)
        {
            currContext.DataTable = table;
            currContext.CommandsProvider = provider;
            EntityEditorForm_SaveFormData();
        }

        protected virtual void SaveFormData()
        {
            EntityEditorForm_SaveFormData();
        }

        void EntityEditorForm_SaveFormData()
        {
            // With nothing changed, the data source is not called and no message is shown.
            if (!Changed)
            {
                return;
            }
            ShowInfo(messages.Saving);
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // Mono's grid leaves the values of the row being edited proposed when it loses the
                // focus.
                foreach (DataRow row in currContext.DataTable.Rows)
                {
                    row.EndEdit();
                }
                // Runs before Save, so inserted rows carry real keys instead of negative temporary
                // ones.
                DetermineIDs();
                ((IDataTableSaver)DataLayer.DataLayer.DefaultDataSource).Save(currContext.DataTable, currContext.CommandsProvider);
                // A failed save skips this and leaves Changed true, and the closing handler reads
                // that value to keep the window open.
                if (!IsLongOperation)
                {
                    Changed = false;
                }

                ShowSuccess(messages.SaveSuccess);
            }
            catch (Exception ex)
            {
                ShowError(string.Format(messages.SaveErrorTemplate, ex.Message));
                TransmitException(ex);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }
        #endregion

        void DetermineIDs()
        {
            DataRowCollection rows = currContext.DataTable.Rows;
            currContext.DataTable.BeginLoadData();
            try
            {
                for (int i = 0; i < rows.Count; i++)
                {
                    // Deleted rows are skipped because their current values can't be read and they
                    // need no new ID.
                    if (rows[i].RowState != DataRowState.Deleted)
                    {
                        DetermineRowID(rows[i], currContext.IDColumnIndex, currContext.TableName);
                    }
                }
            }
            finally
            {
                currContext.DataTable.EndLoadData();
            }
        }

        protected static void DetermineRowID(DataRow row, int idColumnIndex, String tableName)
        {
            // A null ID counts as -1. For example, a temporary -3 is replaced from the sequence,
            // while 42 is kept.
            long recordID = row[idColumnIndex] == DBNull.Value ?
                -1 : Convert.ToInt64(row[idColumnIndex]);
            if (recordID < 0)
            {
                row[idColumnIndex] = SequenceNumberManager.GetNextID(
                    tableName, DataLayer.DataLayer.DefaultDataSource);
            }
        }

        /// <summary>
        /// A seed of -1 and step of -1 give new rows -1, -2, -3 and so on, and DetermineRowID spots
        /// those rows by their negative sign.
        /// </summary>
        protected virtual void SetupVirtualIDColumn(DataColumn column)
        {
            if (column != null)
            {
                column.AutoIncrement = true;
                column.AutoIncrementSeed = -1;
                column.AutoIncrementStep = -1;
            }
        }

        /// <summary>
        /// A failure in any loading step lands in this catch, and finally restores the
        /// long-operation flag.
        /// </summary>
        protected virtual void ProcessDataFormLoading()
        {
            try
            {
                BeginLongOperation();
                ExecuteLoadingConsecution();
                ShowInfo(messages.LoadSuccess);
            }
            catch (Exception ex1)
            {
                ShowError(string.Format(messages.LoadErrorTemplate, ex1.Message));
            }
            finally
            {
                EndLongOperation();
            }
        }

        /// <summary>
        /// The schema must exist before InitGrid binds the grid, and handlers are attached only
        /// after the first load has filled the table.
        /// </summary>
        protected virtual void ExecuteLoadingConsecution()
        {
            LoadFormDataSchema();
            InitGrid();
            LoadFormData();
            SubscribeToEvents();
        }

        protected virtual void InitGrid()
        {
        }

        protected virtual void SubscribeToEvents()
        {
        }

        protected void TransmitException(Exception ex)
        {
            // Outside a long operation the caller has already shown the error, so nothing more
            // happens.
            if (IsLongOperation)
            {
                throw ex;
            }
        }

        #region Action event handlers

        private void EntityEditorForm_Load(object sender, EventArgs e)
        {
            ProcessDataFormLoading();
        }

        private void savingButton_Click(object sender, EventArgs e)
        {
            SaveFormData();
        }

        private void refreshButton_Click(object sender, EventArgs e)
        {
            // Asks before discarding edits, with No as the default button.
            if (Changed)
            {
                if (DialogResult.No == MessageBox.Show(
                    "There are changes made in data." + Environment.NewLine +
                    "Reloading causes to loss of changes made." + Environment.NewLine +
                    "Continue?",
                    "Refreshing", MessageBoxButtons.YesNo, 
                    MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
                {
                    return;
                }
            }
            LoadFormData();
        }

        private void EntityEditorForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (Changed)
            {
                if (e.Cancel) // Attempt to save and got error
                {
                    if (DialogResult.Yes == MessageBox.Show(
                        "There are errors in data. Saving is not possible." + Environment.NewLine +
                        "Do you want to close form without saving?", "Saving",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2))
                    {
                        e.Cancel = false;
                    }
                }
				else // Was not attempt to save: closed by user
                {
                    // res starts as No. Yes tries to save, Cancel keeps the form open, and No
                    // closes without saving.
                    DialogResult res = DialogResult.No;
                    if (DialogResult.Yes == (res = MessageBox.Show("Changes were made. Would you like to save?",
                       "Saving", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation)))
                    {
                        // A failed save leaves the changes, and the window stays open.
                        SaveFormData();
                        e.Cancel = Changed;
                    }
                    if (DialogResult.Cancel == res)
                    {
                        e.Cancel = true;
                    }
                }
            }
            else
            {
                // When nothing changed, closing is allowed even if Cancel was already set.
                e.Cancel = false;
            }
        }

        #endregion

        #region Grid Events Handling

        protected void grid_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            DataGridView grid = sender as DataGridView;
            if (grid != null)
            {
                // Clears error texts left by validation once an edit has been committed.
                grid.Rows[e.RowIndex].ErrorText = string.Empty;
                grid.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText = string.Empty;
            }
            // Every finished edit marks the data changed, even when the value is the same as
            // before.
            Changed = true;
            ShowInfo(DataModifier.Properties.Resources.Messages_Ready);
        }

        protected void table_RowDeleted(object sender, DataRowChangeEventArgs e)
        {
            Changed = true;
        }

        protected void grid_DataError(object sender, DataGridViewDataErrorEventArgs e)
        {
            // Only commit errors that carry an exception are shown; with this handler attached,
            // the grid does not show its own error dialog.
            if (e.Exception != null && e.Context == DataGridViewDataErrorContexts.Commit)
            {
                ShowError(e.Exception);
            }
        }
        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.Name = "EntityEditorForm";
            this.Text = "EntityEditorForm";
            this.Load += new System.EventHandler(this.EntityEditorForm_Load);
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.EntityEditorForm_FormClosing);
            this.ResumeLayout(false);
        }
    }
}
