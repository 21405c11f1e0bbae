/*
 * Collects reported errors as rows of a list window and opens a detail dialog for a row on
 * double-click. Each row carries a sequential id in a zero-width first column. ExceptionData
 * records hold what is needed to build that dialog later, and opened dialogs are cached by id so a
 * second double-click reshows the same instance. Close and Close All only hide windows, while
 * closing the list form itself closes and disposes every cached dialog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using GALVITEC.Controls;
using System.Windows.Forms;

namespace GMExceptionManager
{
    internal class ExceptionListForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Next row id; ids start at 0 and rise by one per added error.
        /// </summary>
        private int _nextId;
        private readonly List<ExceptionData> _exceptionList = new List<ExceptionData>();
        /// <summary>
        /// Detail dialogs keyed by row id; an entry is added only the first time its row is opened.
        /// </summary>
        private readonly Dictionary<int, GMExceptionManager.ExceptionForm> _exceptionForms;
        /// <summary>
        /// Set on MouseDown when the press is the second click, and read by the MouseUp that
        /// follows.
        /// </summary>
        private bool _nextMouseUpIsDouble;

        public ExceptionListForm()
        {
            InitializeComponent();
            InitializeListView();

            _exceptionList.Clear();
            _nextId = 0;
            _exceptionForms = new Dictionary<int, ExceptionForm>();
            if (System.Windows.Forms.Application.OpenForms.Count > 0 &&
                System.Windows.Forms.Application.OpenForms[0] != this)
                this.Icon = System.Windows.Forms.Application.OpenForms[0].Icon;
        }

        private void ExceptionListWindow_MouseDown(object sender, MouseEventArgs e)
        {
            // Set flag used to determine what a double click is supposed to do...
            _nextMouseUpIsDouble = (e.Clicks == 2);
        }

        private void ExceptionListWindow_MouseUp(object sender, MouseEventArgs e)
        {
            // Determine list view item double-clicked on
            ListViewItem clickedItem = ExceptionListWindow.HitTest(e.Location).Item;

            // Make sure the item isn't null as well... Sometimes it is (dunno why...)
            if (clickedItem != null && _nextMouseUpIsDouble)
            {
                // Make sure the item has an error/status message
                ListViewItem.ListViewSubItem errMsg = clickedItem.SubItems[2];
                // SubItems[2] is the text column; rows with empty text do not open a dialog.
                string errText = errMsg.Text;
                if (0 < errText.Length)
                {
                    // The first column holds the id written by AddExceptionToList, parsed back to
                    // the int key used by both collections.
                    int id = Int32.Parse(clickedItem.SubItems[0].Text);
                    if (_exceptionForms.ContainsKey(id))
                    {
                        var excForm = _exceptionForms[id];
                        // A cached dialog that its own close handler only hid is shown again and
                        // brought forward; one disposed by this form's FormClosing cannot be
                        // reused.
                        if (excForm != null && !excForm.IsDisposed)
                        {
                            excForm.Show();
                            excForm.TopMost = true;
                            excForm.Select();
                        }
                        else
                        {
                            MessageBox.Show("Error loading exception window, please notify engineering.");
                        }
                    }
                    else
                    {
                        // First open for this row: the data record is looked up by id, and a new
                        // dialog is built and cached.
                        ShowExceptionForm(_exceptionList.Find(p => p.Id == id));
                    }
                }
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            Hide();
        }

        private void CloseAllButton_Click(object sender, EventArgs e)
        {
            // Only hides; the cached dialogs stay in the dictionary and can be reopened from the
            // list.
            foreach (var kv in _exceptionForms)
            {
                var exc = kv.Value;
                exc.Hide();
            }

            Hide();
        }

        private void ExceptionListForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Each cached dialog is disposed after being closed, so the instances are released
            // along with the list.
            foreach (var kv in _exceptionForms)
            {
                ExceptionForm exc = kv.Value;
                exc.Close();
                exc.Dispose();
            }
        }

        // *************
        // *** Methods
        // *************
        public void AddExceptionToList(string portName, ExceptionManager.ErrorType errType, string excText, string excDetail)
        {
            // Post-increment: the first error gets id 0, the next 1.
            int id = _nextId++;

            var excData = new ExceptionData
            {
                Id = id,
                PortName = portName,
                ErrType = errType,
                Text = excText,
                Detail = excDetail
            };
            _exceptionList.Add(excData);

            // The id string becomes the hidden first column that the double-click handler parses
            // back.
            ExceptionListWindow.InsertException(id.ToString(), portName, excText);
        }

        private void InitializeListView()
        {
            var listLayout = new List<string>(2) { "Port Name", "Exception Text" };
            // Two headed columns; the designer's zero-width first column carries the id.
            ExceptionListWindow.ChangeLayout(DbListView.StatusWindowLayout.TwoColumnFixed, listLayout);
        }

        private void ShowExceptionForm(ExceptionData excData)
        {
            // Title is the port name followed by " Error"; a null port name leaves just " Error".
            string title = String.Format("{0} Error", excData.PortName);
            // excLogged is true because ExceptionManager.AddExceptionToListForm logs each entry
            // when adding it, so opening the dialog does not log again.
            var excForm = new ExceptionForm(title, excData.ErrType, excData.Text, excData.Detail, false, true);
            // Dictionary.Add throws on a duplicate key; this is reached only when the id is not
            // yet cached.
            _exceptionForms.Add(excData.Id, excForm);
            excForm.Show();
        }

        // ****************
        // *** Data Classes
        // ****************
        private class ExceptionData
        {
            /// <summary>
            /// Copy of the values passed to AddExceptionToList, used to rebuild a detail dialog on
            /// demand.
            /// </summary>
            internal int Id { get; set; }
            internal string PortName { get; set; }
            internal ExceptionManager.ErrorType ErrType { get; set; }
            internal string Text { get; set; }
            internal string Detail { get; set; }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExceptionListForm));
            this.ExceptionListWindow = new GALVITEC.Controls.DbListView();
            this.columnHeader1 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader2 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.columnHeader3 = ((System.Windows.Forms.ColumnHeader)(new System.Windows.Forms.ColumnHeader()));
            this.CloseAllButton = new System.Windows.Forms.Button();
            this.CloseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // ExceptionListWindow
            // 
            this.ExceptionListWindow.Activation = System.Windows.Forms.ItemActivation.OneClick;
            this.ExceptionListWindow.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ExceptionListWindow.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2,
            this.columnHeader3});
            this.ExceptionListWindow.FullRowSelect = true;
            this.ExceptionListWindow.GridLines = true;
            this.ExceptionListWindow.HeaderStyle = System.Windows.Forms.ColumnHeaderStyle.Nonclickable;
            this.ExceptionListWindow.Location = new System.Drawing.Point(12, 12);
            this.ExceptionListWindow.MultiSelect = false;
            this.ExceptionListWindow.Name = "ExceptionListWindow";
            this.ExceptionListWindow.PortName = null;
            this.ExceptionListWindow.Size = new System.Drawing.Size(459, 207);
            this.ExceptionListWindow.TabIndex = 2;
            this.ExceptionListWindow.UseCompatibleStateImageBehavior = false;
            this.ExceptionListWindow.View = System.Windows.Forms.View.Details;
            this.ExceptionListWindow.MouseDown += new System.Windows.Forms.MouseEventHandler(this.ExceptionListWindow_MouseDown);
            this.ExceptionListWindow.MouseUp += new System.Windows.Forms.MouseEventHandler(this.ExceptionListWindow_MouseUp);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 0;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Port Name";
            this.columnHeader2.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader2.Width = 74;
            // 
            // columnHeader3
            // 
            this.columnHeader3.Text = "Error";
            this.columnHeader3.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.columnHeader3.Width = 381;
            // 
            // CloseAllButton
            // 
            this.CloseAllButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseAllButton.Location = new System.Drawing.Point(369, 225);
            this.CloseAllButton.Name = "CloseAllButton";
            this.CloseAllButton.Size = new System.Drawing.Size(75, 23);
            this.CloseAllButton.TabIndex = 3;
            this.CloseAllButton.Text = "Close All";
            this.CloseAllButton.UseVisualStyleBackColor = true;
            this.CloseAllButton.Click += new System.EventHandler(this.CloseAllButton_Click);
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.Location = new System.Drawing.Point(288, 225);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 4;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ExceptionListForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(483, 278);
            this.ControlBox = false;
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.CloseAllButton);
            this.Controls.Add(this.ExceptionListWindow);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MinimumSize = new System.Drawing.Size(490, 294);
            this.Name = "ExceptionListForm";
            this.Text = "Error List";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExceptionListForm_FormClosing);
            this.ResumeLayout(false);

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private DbListView ExceptionListWindow;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.Button CloseAllButton;
        private System.Windows.Forms.Button CloseButton;
    }
}
