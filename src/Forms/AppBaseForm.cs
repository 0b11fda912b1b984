/*
 * Base form that reuses an open instance of a form type through a static FormList shared by every
 * subclass. OpenForm brings an existing instance to the front, or creates a new one by reflection
 * and shows it. Each instance adds itself to the list in Load and removes itself on FormClosed, so
 * a type is listed only while its form is open. Status messages go to an optional MessageArea
 * control: ShowError, ShowSuccess and ShowInfo all call SetStatus.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;
using System.Reflection;

namespace DataModifier.Forms
{
    public class AppBaseForm : Form
    {
        #region Static members

        #region Fields

        /// <summary>
        /// Shared by all subclasses and keyed by each form's concrete runtime type.
        /// </summary>
        private static FormList formList = new FormList();

        #endregion

        #region Members

        public static AppBaseForm OpenForm(Type formType)
        {
            return OpenForm(formType, null, null);
        }

        public static AppBaseForm OpenForm(Type formType, object[] args)
        {
            return OpenForm(formType, args, null);
        }

        public static AppBaseForm OpenForm(Type formType, IWin32Window owner)
        {
            return OpenForm(formType, null, owner);
        }

        /// <summary>
        /// Null args become an empty array, which selects the parameterless constructor.
        /// DeclaredOnly with NonPublic lets a constructor declared on formType be used even when it
        /// is not public.
        /// </summary>
        public static AppBaseForm OpenForm(Type formType, object[] args, IWin32Window owner)
        {
            AppBaseForm res = formList.FindForm(formType);
            if (res == null)
            {
                if (args == null)
                {
                    args = new object[0];
                }
                try
                {
                    // CreateInstance with a null member name calls the constructor that matches
                    // args.
                    res = (AppBaseForm)formType.InvokeMember(null,
                        BindingFlags.DeclaredOnly | 
                        BindingFlags.Public | BindingFlags.NonPublic |
                        BindingFlags.Instance | BindingFlags.CreateInstance,
                        null, null, args);
                }
                catch (TargetInvocationException tiex)
                {
                    // If construction throws, the message is shown, res stays null and nothing is
                    // displayed.
                    MessageBox.Show(tiex.Message);
                }
                if (res == null)
                {
                    return null;
                }
                if (owner == null)
                {
                    // Showing the form raises Load, and that handler registers the new instance in
                    // formList.
                    res.Show();
                }
                else
                {
                    res.Show(owner);
                }
            }
            else
            {
                // When an instance already exists, no new form is created, and args and owner are
                // ignored.
                res.BringToFront();
            }
            return res;
        }

        #endregion
        #endregion

        public AppBaseForm()
        {
            InitializeComponent();
            Load += new EventHandler(AppBaseForm_Load);
            FormClosed += new FormClosedEventHandler(AppBaseForm_FormClosed);
        }

        private void AppBaseForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            // GetType() returns the subclass type, so this removes the same key that the Load
            // handler added.
            formList.RemoveForm(GetType(), this);
        }

        private void AppBaseForm_Load(object sender, EventArgs e)
        {
            // If two instances of one type load, the first one stays registered.
            if (!formList.Forms.ContainsKey(GetType()))
            {
                formList.AddForm(GetType(), this);
            }
        }

        public Control MessageArea
        {
            get { return messageArea; }
            set { messageArea = value; }
        }

        /// <summary>
        /// properties is a tag such as "error" or "success". This base ignores it and writes only
        /// the text, and messages are dropped when no MessageArea is set.
        /// </summary>
        protected virtual void SetStatus(string message, object properties)
        {
            if (MessageArea != null)
            {
                MessageArea.Text = message;
            }
        }

        protected virtual void ShowError(Exception ex)
        {
            ShowError(ex.Message);
        }

        protected virtual void ShowError(string message)
        {
            SetStatus(message, "error");
        }

        protected virtual void ShowSuccess(string message)
        {
            SetStatus(message, "success");
        }

        protected virtual void ShowInfo(string message)
        {
            SetStatus(message, "info");
        }

        private IContainer components;

        private Control messageArea;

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
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Text = "AppBaseForm";
        }
    }
}
