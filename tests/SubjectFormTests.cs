/*
 * Runs each test against its own server process, started from a Python script on a free loopback
 * port, with the program's default data source pointed at it. Tests open the Subjects form the way
 * Program does, drive its grid and buttons with helpers, and compare what the grid shows with the
 * rows read back through the same data layer and SubjectCmdsProvider. Message boxes are answered
 * by a timer that clicks a button while the box's modal loop runs. Dispose closes the form, stops
 * the timer and kills the server, so each test starts with an empty database and IDs from 1.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using DataModifier.CommandProviders;
using DataModifier.DataLayer;
using DataModifier.Forms;
using DataModifier.Properties;
using DataModifier.Utils;
using Xunit;

namespace DataModifier.Tests
{
    /// <summary>
    /// Drives the Subjects window as Program opens it, against the SQL Server stand-in started on
    /// a free port for each test, and checks the stored rows through the program's data layer.
    /// </summary>
    public class SubjectFormTests : IDisposable
    {
        /// <summary>
        /// Killed in Dispose; several tests kill it early to force connection errors.
        /// </summary>
        private Process server;

        /// <summary>
        /// Set by Open to the window that OpenForm returned.
        /// </summary>
        private SubjectForm form;

        /// <summary>
        /// Created by Answer; stopped once it clicks or in Dispose.
        /// </summary>
        private Timer answer;

        /// <summary>
        /// Caption of the last message box that Answer clicked.
        /// </summary>
        private string question;

        public SubjectFormTests()
        {
            // Climbs four folders from the test output directory to the script.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs", "sqlserver.py");
            int port = FreePort();
            // Quotes the path so spaces in it stay in one argument.
            ProcessStartInfo info = new ProcessStartInfo("python3", "\"" + script + "\" " + port);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            server = Process.Start(info);
            // Blocks until the script prints its first line, so no test connects before the server
            // is ready; this needs the redirect set above.
            server.StandardOutput.ReadLine();
            UseServerAt(port);
        }

        public void Dispose()
        {
            // "No" is armed before Close so that a save prompt raised by unsaved edits is answered
            // rather than blocking teardown.
            if (form != null && !form.IsDisposed)
            {
                Answer("No");
                form.Close();
            }
            if (answer != null)
            {
                answer.Stop();
            }
            // Tests that kill the server leave it already exited.
            if (!server.HasExited)
            {
                server.Kill();
            }
        }

        #region Jobs

        [Fact]
        public void StartOpensTheSubjectsWindowReady()
        {
            Open();

            Assert.True(form.Visible);
            Assert.Equal("Subjects", form.Text);
            Assert.Equal(Resources.Messages_Ready, Status);
        }

        [Fact]
        public void LoadShowsTheStoredSubjects()
        {
            // The fresh server hands out IDs 1 and 2 to these two names.
            Store("Algebra", "Biology");

            Open();
            // Each entry is "ID Name Available" as built by Describe.
            Assert.Equal(new[] { "1 Algebra True", "2 Biology True" }, GridRows());
            Assert.True(Grid.Columns["ID"].ReadOnly);
            Assert.Equal(Resources.Messages_Ready, Status);
        }

        [Fact]
        public void AddSavesNewRowsWithTheNextIDs()
        {
            Open();

            AddRow("Math", true);
            AddRow("History", false);
            Click("btnSave");

            Assert.Equal(Resources.Messages_SaveSuccess, Status);
            // History's Available was never ticked, so it stays DBNull, which prints as empty and
            // leaves the trailing space.
            Assert.Equal(new[] { "1 Math True", "2 History " }, StoredRows());
            Click("btnRefresh");
            // Refreshing reloads from the database, so the grid now matches what was saved.
            Assert.Equal(new[] { "1 Math True", "2 History " }, GridRows());
        }

        [Fact]
        public void EditUpdatesOnlyTheChangedRow()
        {
            Store("Algebra", "Biology");
            Open();

            Edit(Grid.Rows[0], "Name", "Geometry");
            Edit(Grid.Rows[0], "Available", false);
            Click("btnSave");

            Assert.Equal(Resources.Messages_SaveSuccess, Status);
            // Row 2 stays as stored, so only the edited row was written.
            Assert.Equal(new[] { "1 Geometry False", "2 Biology True" }, StoredRows());
        }

        [Fact]
        public void RefreshShowsEachStoredRowOnceAndAsksBeforeDroppingEdits()
        {
            Store("Algebra");
            Open();
            // A second client adds rows after the form has loaded.
            Store("Biology", "Chemistry");

            Click("btnRefresh");
            // Three rows and not four, because Load clears before it fills.
            Assert.Equal(new[] { "1 Algebra True", "2 Biology True", "3 Chemistry True" }, GridRows());
            Assert.False(form.Controls["btnSave"].Enabled);

            Edit(Grid.Rows[0], "Name", "Geometry");
            // The box blocks the click, so the answer is armed first; "No" keeps the edit in the
            // grid.
            Answer("No");
            Click("btnRefresh");
            Assert.Equal("Refreshing", question);
            Assert.Equal("1 Geometry True", GridRows()[0]);
        }

        [Fact]
        public void ChecksRefuseAnEmptyOrTooLongName()
        {
            Store("Algebra");
            Open();

            Edit(Grid.Rows[0], "Name", "");
            // An empty name is refused with the row's error text and the edit is cancelled, so
            // saving writes nothing.
            Assert.Equal("Subject name must be not empty", Grid.Rows[0].ErrorText);
            Grid.CancelEdit();
            Click("btnSave");
            Assert.Equal(new[] { "1 Algebra True" }, StoredRows());

            Edit(Grid.Rows[0], "Name", new string('x', 51));
            // 51 characters is refused with a MaxLength message and the row keeps its old name.
            Assert.Contains("MaxLength", Status);
            Assert.Equal("1 Algebra True", GridRows()[0]);

            DataGridViewCellCancelEventArgs leaveNewRow = new DataGridViewCellCancelEventArgs(0, Grid.NewRowIndex);
            // OnRowValidating is non-public, so reflection calls it as if the user left the blank
            // new row; that must not be cancelled.
            typeof(DataGridView).GetMethod("OnRowValidating", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Grid, new object[] { leaveNewRow });
            Assert.False(leaveNewRow.Cancel);
        }

        [Fact]
        public void ErrorsShowTheLoadAndSaveTemplates()
        {
            Store("Algebra");
            Open();
            Edit(Grid.Rows[0], "Name", "Geometry");
            // With the server gone, every later call fails to connect.
            server.Kill();
            server.WaitForExit();

            Click("btnSave");
            Assert.StartsWith(string.Format(Resources.Messages_SaveError, ""), Status);
            // The failed update leaves the row Modified, so the edit can still be saved later.
            Assert.Equal(DataRowState.Modified, ((DataTable)Grid.DataSource).Rows[0].RowState);

            Answer("No");
            form.Close();
            // Nothing listens on this new port, so loading fails within the two-second connect
            // timeout.
            UseServerAt(FreePort());
            Open();
            Assert.StartsWith(string.Format(Resources.Messages_LoadError, ""), Status);
            // Differs from the template with an empty argument, so the error detail is shown.
            Assert.NotEqual(string.Format(Resources.Messages_LoadError, ""), Status);
        }

        [Fact]
        public void DeleteRemovesTheStoredRow()
        {
            Store("Algebra", "Biology");
            Open();

            Grid.Rows[0].Selected = true;
            // Calls the grid's non-public Delete key handler on the selected row, as pressing
            // Delete would.
            typeof(DataGridView).GetMethod("ProcessDeleteKey", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(Grid, new object[] { Keys.Delete });
            Click("btnSave");

            Assert.Equal(Resources.Messages_SaveSuccess, Status);
            Assert.Equal(new[] { "2 Biology True" }, StoredRows());
            Click("btnRefresh");
            Assert.Equal(new[] { "2 Biology True" }, GridRows());
        }

        [Fact]
        public void CloseWithUnsavedChangesAsks()
        {
            Store("Algebra");
            Open();
            Edit(Grid.Rows[0], "Name", "Geometry");

            Answer("Cancel");
            // "Cancel" keeps the form open without saving; the caption shows the prompt was the
            // save question.
            form.Close();
            Assert.Equal("Saving", question);
            Assert.False(form.IsDisposed);

            server.Kill();
            server.WaitForExit();
            // "Yes" tries to save against the dead server; the failure keeps the form open.
            Answer("Yes");
            form.Close();
            Assert.False(form.IsDisposed);
            Assert.StartsWith(string.Format(Resources.Messages_SaveError, ""), Status);

            Answer("No");
            form.Close();
            // "No" closes without saving and disposes the form.
            Assert.True(form.IsDisposed);
        }

        [Fact]
        public void OpenFormKeepsOneWindowPerType()
        {
            Open();

            // While the form is open, OpenForm returns that same instance.
            Assert.Same(form, AppBaseForm.OpenForm(typeof(SubjectForm)));
            SubjectForm first = form;
            form.Close();
            Open();
            // After closing, OpenForm creates a new window.
            Assert.NotSame(first, form);
            Assert.False(form.IsDisposed);
        }

        #endregion

        #region Helpers

        private static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so the server can
            // bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private static void UseServerAt(int port)
        {
            // The two-second connect timeout keeps the failing-connection tests short.
            DataLayer.DataLayer.DefaultDataSource = new SqlDataSource(
                "Data Source=127.0.0.1," + port + ";Initial Catalog=DataModifier;User ID=DataModifier;Password=DataModifier;Connect Timeout=2");
        }

        private void Open()
        {
            form = (SubjectForm)AppBaseForm.OpenForm(typeof(SubjectForm));
            // Lets queued window messages run so the form finishes showing before the test reads
            // it.
            Application.DoEvents();
        }

        private DataGridView Grid
        {
            // Found by control name among the form's own top-level controls.
            get { return (DataGridView)form.Controls["gridSubjects"]; }
        }

        private string Status
        {
            get { return form.Controls["lblMessageArea"].Text; }
        }

        private void Click(string button)
        {
            ((Button)form.Controls[button]).PerformClick();
        }

        /// <summary>
        /// Edits a cell as a person would: makes it current, types or ticks, and leaves the edit.
        /// </summary>
        private void Edit(DataGridViewRow row, string column, object value)
        {
            // Making the cell current is required before BeginEdit edits it.
            Grid.CurrentCell = row.Cells[column];
            Grid.BeginEdit(true);
            // Text cells get an editing text box, so value must be a string there; check box cells
            // have none and take the value directly.
            if (Grid.EditingControl != null)
            {
                Grid.EditingControl.Text = (string)value;
            }
            else
            {
                ((DataGridViewCheckBoxCell)Grid.CurrentCell).EditingCellFormattedValue = value;
            }
            // Commits the edit to the bound row, which runs the form's validation.
            Grid.EndEdit();
        }

        /// <summary>
        /// Enters the grid's new row and fills the empty row that it offers. Mono's grid offers two
        /// the first time, so a second call fills the one that is already there.
        /// </summary>
        private void AddRow(string name, bool available)
        {
            // A null result means no bound new row exists yet; making the new row's cell current
            // creates one, and the search runs again.
            DataGridViewRow row = EmptyRow();
            if (row == null)
            {
                Grid.CurrentCell = Grid.Rows[Grid.NewRowIndex].Cells["Name"];
                row = EmptyRow();
            }
            Edit(row, "Name", name);
            if (available)
            {
                Edit(row, "Available", true);
            }
        }

        /// <summary>
        /// Rows with no bound item, such as the grid's placeholder new row, are skipped.
        /// </summary>
        private DataGridViewRow EmptyRow()
        {
            foreach (DataGridViewRow row in Grid.Rows)
            {
                if (row.DataBoundItem != null && row.Cells["Name"].Value == DBNull.Value)
                {
                    return row;
                }
            }
            return null;
        }

        /// <summary>
        /// Clicks the named button of the next message box, and keeps its caption.
        /// </summary>
        private void Answer(string button)
        {
            // The tick runs on the UI thread inside the message box's modal loop, every 50 ms
            // until a match is found.
            answer = new Timer();
            answer.Interval = 50;
            answer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms)
                {
                    foreach (Control control in box.Controls)
                    {
                        // Only modal forms are searched, and the timer stops before clicking, so
                        // each call answers exactly one box.
                        if (box.Modal && control.Text == button)
                        {
                            answer.Stop();
                            question = box.Text;
                            ((Button)control).PerformClick();
                            return;
                        }
                    }
                }
            };
            answer.Start();
        }

        private List<string> GridRows()
        {
            List<string> rows = new List<string>();
            foreach (DataGridViewRow row in Grid.Rows)
            {
                // Skips the unbound placeholder row, so only data rows are listed.
                if (row.DataBoundItem != null)
                {
                    rows.Add(Describe(row.Cells["ID"].Value, row.Cells["Name"].Value, row.Cells["Available"].Value));
                }
            }
            return rows;
        }

        private static string Describe(object id, object name, object available)
        {
            // DBNull prints as empty and a bool as True or False; for example (2, "History",
            // DBNull) gives "2 History ".
            return id + " " + name + " " + available;
        }

        private static DataTable Stored()
        {
            DataTable table = new DataTable("Subject");
            // Reads through the provider's select command, independently of the form's table.
            DataLayer.DataLayer.DefaultDataSource.Load(table, new SubjectCmdsProvider());
            return table;
        }

        private static List<string> StoredRows()
        {
            List<string> rows = new List<string>();
            foreach (DataRow row in Stored().Rows)
            {
                rows.Add(Describe(row["ID"], row["Name"], row["Available"]));
            }
            return rows;
        }

        /// <summary>
        /// Another client adds available subjects through the program's own data layer.
        /// </summary>
        private static void Store(params string[] names)
        {
            IDataSource source = DataLayer.DataLayer.DefaultDataSource;
            // Loading the existing rows first gives the table its columns, in the order Rows.Add
            // fills them: ID, Name, Available.
            DataTable table = Stored();
            foreach (string name in names)
            {
                // Only these new Added rows are inserted on Save; their IDs come from the same
                // sequence the program uses.
                table.Rows.Add(SequenceNumberManager.GetNextID("Subject", source), name, true);
            }
            ((IDataTableSaver)source).Save(table, new SubjectCmdsProvider());
        }

        #endregion
    }
}
