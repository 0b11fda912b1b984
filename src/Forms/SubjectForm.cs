/*
 * Editor for the Subject table, showing ID, Name and Available columns in a grid. The constructor
 * passes the Save and Refresh buttons and the status label to the base form, and gives it a new
 * "Subject" table with a SubjectCmdsProvider for both loading and saving. The base loading
 * sequence then calls InitGrid and SubscribeToEvents here. Validation keeps Name non-empty, at
 * cell level while a cell is edited and at row level when the user leaves a row.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using DataModifier.CommandProviders;
using DataModifier.Properties;
using DataModifier.DataLayer;

namespace DataModifier.Forms
{
    public class SubjectForm : EntityEditorForm
    {
        private const string SUBJECT_TABLE = "Subject";
        private const string SUBJECT_ID = "ID";
        private const string SUBJECT_NAME = "Name";
        private const string SUBJECT_AVAILABLE = "Available";

        private IContainer components;
        private Button btnSave;
        private Button btnRefresh;
        private DataGridView gridSubjects;
        private Label lblMessageArea;

        public SubjectForm()
        {
            InitializeComponent();
            // This must come after InitializeComponent so the controls exist when they are passed
            // to the base setters.
            SavingButton = btnSave;
            RefreshButton = btnRefresh;
            MessageArea = lblMessageArea;

            currContext.DataTable = new DataTable(SUBJECT_TABLE);
            currContext.CommandsProvider = new SubjectCmdsProvider();
        }

        protected override void InitGrid()
        {
            // With automatic columns turned off, only the three columns defined below appear.
            gridSubjects.AutoGenerateColumns = false;
            gridSubjects.DataSource = currContext.DataTable;

            DataGridViewTextBoxColumn col1 = new DataGridViewTextBoxColumn();
            // DataPropertyName binds to the DataTable column, and the validation handlers look
            // columns up by Name.
            col1.Name = col1.DataPropertyName = SUBJECT_ID;
            col1.HeaderText = SUBJECT_ID;
            col1.ValueType = typeof(long);
            // Read-only because the column holds negative temporary values until a save assigns
            // real IDs.
            col1.ReadOnly = true;
            gridSubjects.Columns.Add(col1);

            DataGridViewTextBoxColumn col2 = new DataGridViewTextBoxColumn();
            col2.Name = col2.DataPropertyName = SUBJECT_NAME;
            // The Name column's header shows the table name "Subject".
            col2.HeaderText = SUBJECT_TABLE;
            col2.ValueType = typeof(string);
            gridSubjects.Columns.Add(col2);

            DataGridViewCheckBoxColumn col3 = new DataGridViewCheckBoxColumn();
            col3.Name = col3.DataPropertyName = SUBJECT_AVAILABLE;
            col3.HeaderText = SUBJECT_AVAILABLE;
            col3.ValueType = typeof(Boolean);
            gridSubjects.Columns.Add(col3);
        }

        protected override void SubscribeToEvents()
        {
            base.SubscribeToEvents();

            gridSubjects.CellValidating += new DataGridViewCellValidatingEventHandler(gridSubjects_CellValidating);
            gridSubjects.CellEndEdit += new DataGridViewCellEventHandler(grid_CellEndEdit);
            gridSubjects.RowValidating += new DataGridViewCellCancelEventHandler(gridSubjects_RowValidating);
            // Hooked on the table rather than the grid, so a deletion from any source marks the
            // data changed.
            currContext.DataTable.RowDeleted += new DataRowChangeEventHandler(table_RowDeleted);
            gridSubjects.DataError += new DataGridViewDataErrorEventHandler(grid_DataError);
        }

        /// <summary>
        /// A row with an empty name cannot be left, except the grid's untouched new row, which it
        /// drops. This catches new rows whose Name cell was never edited, which cell validation
        /// does not see.
        /// </summary>
        void gridSubjects_RowValidating(object sender, DataGridViewCellCancelEventArgs e)
        {
            DataGridViewRow row = gridSubjects.Rows[e.RowIndex];
            DataGridViewCell cell = row.Cells[gridSubjects.Columns[SUBJECT_NAME].Index];
            // Because of the short circuit, IsNameValid is not called for the grid's new row, so
            // that row gets no error text.
            e.Cancel = !row.IsNewRow && !IsNameValid(cell);
        }

        bool IsNameValid(DataGridViewCell cell)
        {
            // A null value or empty text is invalid, while whitespace passes. The error is shown
            // on both the cell and its row.
            if (cell.Value == null || string.IsNullOrEmpty(cell.Value.ToString()))
            {
                cell.ErrorText =
                    gridSubjects.Rows[cell.RowIndex].ErrorText = 
                    "Subject name must be not empty";
                return false;
            }
            return true;
        }

        void gridSubjects_CellValidating(object sender, DataGridViewCellValidatingEventArgs e)
        {
            // Only checks cells that are being edited; a cell the user leaves without editing is
            // caught by row validation instead.
            if (!gridSubjects.IsCurrentCellInEditMode)
            {
                return;
            }
            switch (gridSubjects.Columns[e.ColumnIndex].Name)
            {
                case SUBJECT_ID:
                case SUBJECT_AVAILABLE:
                    break;
                case SUBJECT_NAME:
                    // FormattedValue is the typed text, and cancelling keeps the cell in edit mode
                    // until a name is entered.
                    if (string.IsNullOrEmpty(e.FormattedValue.ToString()))
                    {
                        e.Cancel = true;
                        gridSubjects.Rows[e.RowIndex].ErrorText =
                        gridSubjects.Rows[e.RowIndex].Cells[e.ColumnIndex].ErrorText =
                            "Subject name must be not empty";
                    }
                    break;
                default:
                    // Only the three columns added by InitGrid are expected, so any other column
                    // throws.
                    throw new NotImplementedException("Cell validating is not implemented");
            }
        }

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
            this.btnSave = new System.Windows.Forms.Button();
            this.btnRefresh = new System.Windows.Forms.Button();
            this.gridSubjects = new System.Windows.Forms.DataGridView();
            this.lblMessageArea = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.gridSubjects)).BeginInit();
            this.SuspendLayout();
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(209, 13);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 23);
            this.btnSave.TabIndex = 0;
            this.btnSave.Text = "&Save";
            this.btnSave.UseVisualStyleBackColor = true;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnRefresh.Location = new System.Drawing.Point(290, 13);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new System.Drawing.Size(75, 23);
            this.btnRefresh.TabIndex = 1;
            this.btnRefresh.Text = "&Refresh";
            this.btnRefresh.UseVisualStyleBackColor = true;
            // 
            // gridSubjects
            // 
            this.gridSubjects.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.gridSubjects.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.gridSubjects.Location = new System.Drawing.Point(12, 42);
            this.gridSubjects.Name = "gridSubjects";
            this.gridSubjects.Size = new System.Drawing.Size(353, 223);
            this.gridSubjects.TabIndex = 2;
            // 
            // lblMessageArea
            // 
            this.lblMessageArea.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.lblMessageArea.Location = new System.Drawing.Point(12, 268);
            this.lblMessageArea.Name = "lblMessageArea";
            this.lblMessageArea.Size = new System.Drawing.Size(353, 16);
            this.lblMessageArea.TabIndex = 3;
            this.lblMessageArea.Text = "Ready";
            // 
            // SubjectForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(377, 293);
            this.Controls.Add(this.lblMessageArea);
            this.Controls.Add(this.gridSubjects);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.btnSave);
            this.MinimumSize = new System.Drawing.Size(385, 320);
            this.Name = "SubjectForm";
            this.Text = "Subjects";
            ((System.ComponentModel.ISupportInitialize)(this.gridSubjects)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
