/*
 * Builds a small error dialog from either an Exception or a pair of message and detail strings. It
 * picks an information or error icon and borrows the icon of the first open form. Both
 * constructors fill the labels and detail text, then call CalculateFormSizes, which measures the
 * message once and stores a collapsed and an expanded size. The form starts collapsed with the
 * detail box hidden, and the Details button switches between the two stored sizes; its caption is
 * the only record of which state is shown. The string constructor can also show a Cancel button,
 * and it logs through ExceptionManager.LogException unless told the text was already logged.
 */
using System;
using System.Drawing;
using System.Text;
using GALVITEC.Controls;
using System.Windows.Forms;

namespace GMExceptionManager
{
    /// <summary>
    /// Error dialog with a type label, the message and a detail box that starts hidden and is
    /// toggled by the Details button. A close by the user only hides a modeless one, so the
    /// instance stays reusable.
    /// </summary>
    internal class ExceptionForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Vertical gap between the bottom of the measured message text and the top of the button
        /// row, used both in the height sum and when the buttons are moved.
        /// </summary>
        private const int TxtToButtonSpacing = 16;
        private const int BtnToDetailSpacing = 10;
        /// <summary>
        /// Floors for the collapsed size; they match the MinimumSize set in InitializeComponent.
        /// </summary>
        private const int FrmMinWidth = 300;
        /// <summary>
        /// Width the expanded form grows to when the collapsed width is narrower, so the detail box
        /// has room.
        /// </summary>
        private const int FrmDtlMinWidth = 480;
        private const int FrmMinHeight = 145;
        /// <summary>
        /// Height added on top of the collapsed height when details are shown, before the
        /// three-quarter screen cap is applied.
        /// </summary>
        private const int FrmDtlHeight = 300;

        /// <summary>
        /// Collapsed and expanded sizes, written only by CalculateFormSizes and read by the Details
        /// toggle.
        /// </summary>
        private int _frmWidth;
        private int _frmDtlWidth;
        private int _frmHeight;
        private int _frmDtlHeight;

        internal ExceptionForm(string title, ExceptionManager.ErrorType errType, Exception exc)
        {
            InitializeComponent();

            if (errType == ExceptionManager.ErrorType.Info)
            {
                ErrorIconPictureBox.Image = SystemIcons.Information.ToBitmap();
            }
            else
            {
                ErrorIconPictureBox.Image = SystemIcons.Error.ToBitmap();
            }

            if (!String.IsNullOrEmpty(title))
            {
                Text = title;
            }
            // Reuses the icon of the first open form, unless that form is this one.
            if(System.Windows.Forms.Application.OpenForms.Count > 0 && System.Windows.Forms.Application.OpenForms[0] != this)
                this.Icon = System.Windows.Forms.Application.OpenForms[0].Icon;
            ErrorTypeLabel.Text = ExceptionManager.ErrorString(errType);
            ExcTextLabel.Text = exc.Message;

            // Walks the InnerException chain. The outermost message is already in ExcTextLabel, so
            // only inner messages are written, and each level adds a separator and its stack
            // trace. For A wrapping B the text is dashes, A's trace and a blank line, then a blank
            // line, B's message, dashes, B's trace and a blank line.
            var currentException = exc;
            var excDetailText = new StringBuilder();
            while (currentException != null)
            {
                if (!ReferenceEquals(currentException, exc))
                {
                    excDetailText.AppendLine();
                    excDetailText.AppendLine(currentException.Message);
                }
                excDetailText.AppendLine("--------------------");
                excDetailText.AppendLine(currentException.StackTrace);
                excDetailText.AppendLine();

                currentException = currentException.InnerException;
            }
            ExcDetailTextBox.Text = excDetailText.ToString();

            // Window sizing stuffs
            CalculateFormSizes();
            Size = new Size(_frmWidth, _frmHeight);
            // Starts collapsed, which matches the Details button's initial caption of "Details".
            ExcDetailTextBox.Hide();
        }

        /// <summary>
        /// Public variant for prepared text. showCancel reveals the designer-hidden Cancel button,
        /// and excLogged true skips the logging call at the end for callers that have logged
        /// already.
        /// </summary>
        public ExceptionForm(string title, ExceptionManager.ErrorType errType, string excText, string excDetail, bool showCancel = false, bool excLogged = false)
        {
            InitializeComponent();

            if (errType == ExceptionManager.ErrorType.Info)
            {
                ErrorIconPictureBox.Image = SystemIcons.Information.ToBitmap();
            }
            else
            {
                ErrorIconPictureBox.Image = SystemIcons.Error.ToBitmap();
            }

            if (!String.IsNullOrEmpty(title))
            {
                Text = title;
            }
            if (System.Windows.Forms.Application.OpenForms.Count > 0 && System.Windows.Forms.Application.OpenForms[0] != this)
                this.Icon = System.Windows.Forms.Application.OpenForms[0].Icon;

            if (showCancel)
            {
                CancelButton.SafeSetVisible(true);
                CancelButton.SafeSetEnabled(true);
            }

            // With no detail there is nothing to expand, so the toggle button is hidden and
            // disabled, and a null is replaced so the format call below writes an empty tail.
            if (String.IsNullOrEmpty(excDetail))
            {
                ShowHideDetailsButton.SafeSetVisible(false);
                ShowHideDetailsButton.SafeSetEnabled(false);

                excDetail = String.Empty;
            }
            ErrorTypeLabel.Text = ExceptionManager.ErrorString(errType);
            ExcTextLabel.Text = excText;
            // The detail box repeats the message above a dashed separator, followed by the detail
            // text.
            ExcDetailTextBox.Text = String.Format("{0}\r\n{1}\r\n{2}", excText, "--------------------", excDetail);

            CalculateFormSizes();
            Size = new Size(_frmWidth, _frmHeight);
            ExcDetailTextBox.Hide();

            // Runs after layout, so an exception thrown by the logger leaves this constructor
            // after the form was built.
            if (!excLogged)
            {
                ExceptionManager.LogException(errType, excText, excDetail);
            }
        }

        /// <summary>
        /// Set to None when the form first loads and to Cancel by the Cancel button; Close leaves
        /// it unchanged, so callers can tell the two apart.
        /// </summary>
        public DialogResult AltDialogResult { get; private set; }

        // *****************
        // *** Event Handlers
        // *****************
        private void ShowHideDetailsButton_Click(object sender, EventArgs e)
        {
            // The caption is the state flag: any text other than exactly "Details" is treated as
            // expanded, so renaming the designer caption changes the toggle.
            if (ShowHideDetailsButton.Text.Equals("Details"))
            {
                // Uses the sizes stored by CalculateFormSizes; the detail box is anchored to the
                // bottom, so it follows the growing lower edge.
                Size = new Size(_frmDtlWidth, _frmDtlHeight);
                ExcDetailTextBox.Show();
                ShowHideDetailsButton.Text = "Hide";
            }
            else
            {
                Size = new Size(_frmWidth, _frmHeight);
                ExcDetailTextBox.Hide();
                ShowHideDetailsButton.Text = "Details";
            }
        }

        private void CloseButton_Click(object sender, EventArgs e)
        {
            // Goes through FormClosing, which turns this into a hide on a modeless form.
            Close();
        }

        private void ExceptionForm_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // A close reported as UserClosing on a modeless form is turned into a hide so the
            // instance can be shown again. A modal form, and other reasons such as application
            // exit, close normally.
            if(e.CloseReason == CloseReason.UserClosing && !Modal)
            {
                e.Cancel = true;
                Hide();
            }
        }

        private void ExceptionForm_Load(object sender, EventArgs e)
        {
            // Load runs once, before the form is first shown, so a later re-show keeps the
            // previous value.
            AltDialogResult = DialogResult.None;
        }

        private void CancelButton_Click(object sender, EventArgs e)
        {
            // Only records the choice; on a form shown with ShowDialog the button's DialogResult
            // of Cancel also closes it.
            AltDialogResult = DialogResult.Cancel;
        }

        // ***********
        // *** Layout
        // ***********
        private void CalculateFormSizes()
        {
            // Caps come from the primary monitor: half its width, with the integer division done
            // before the conversion, and three quarters of its height. On 1920 by 1080 that gives
            // 960 and 810.
            Size monSize = SystemInformation.PrimaryMonitorSize;
            double maxWid = monSize.Width/2;
            double maxHei = monSize.Height*0.75;
            SizeF stringSize;
            Graphics graph = CreateGraphics();

            // Measures the message in the form's font; the temporary Graphics is disposed right
            // after.
            stringSize = graph.MeasureString(ExcTextLabel.Text, Font);
            graph.Dispose();
            // The difference between Bounds and the client rectangle is the border and caption,
            // added so the computed sizes are outer window sizes.
            Rectangle clientArea = RectangleToScreen(ClientRectangle);
            int nonClientWid = (Bounds.Width - clientArea.Width);
            int nonClientHei = (Bounds.Height - clientArea.Height);

            // Example: label at X 26, text 200 wide and border 10 give 26*2+200+10 = 262, which
            // the floor below raises to 300.
            _frmWidth = (ExcTextLabel.Location.X*2) + (int) Math.Round(stringSize.Width, 0) + nonClientWid;

            // Set frame width to minimum size or limit to the maximum allowed size
            if (_frmWidth < FrmMinWidth)
            {
                _frmWidth = FrmMinWidth;
            }
            if (maxWid < _frmWidth)
            {
                _frmWidth = (int) maxWid;
            }

            // Label top, text height, gap, button height, bottom margin and caption. With text 13
            // high and 25 of non-client height: 60+13+16+23+10+25 = 147, just above the 145 floor.
            _frmHeight = (ExcTextLabel.Location.Y) + (int) Math.Round(stringSize.Height, 0) + TxtToButtonSpacing +
                         ShowHideDetailsButton.Size.Height + BtnToDetailSpacing + nonClientHei;

            if (_frmHeight < FrmMinHeight)
            {
                _frmHeight = FrmMinHeight;
            }
            if (maxHei < _frmHeight)
            {
                _frmHeight = (int) maxHei;
            }

            // The expanded width is at least 480 and never narrower than the collapsed width; in
            // the example 300 becomes 480. It is not capped at maxWid.
            if (_frmWidth < FrmDtlMinWidth)
            {
                _frmDtlWidth = FrmDtlMinWidth;
            }
            else
            {
                _frmDtlWidth = _frmWidth;
            }

            // 147+300 = 447 in the example, under the 810 cap.
            _frmDtlHeight = _frmHeight + FrmDtlHeight;
            if (maxHei < _frmDtlHeight)
            {
                _frmDtlHeight = (int) maxHei;
            }
            
            // Adjust control locations as needed
            ShowHideDetailsButton.Location = new Point(ShowHideDetailsButton.Location.X, 
                                                       (ExcTextLabel.Location.Y + (int)Math.Round(stringSize.Height, 0) + TxtToButtonSpacing));
            // Close and Cancel get the same top edge as the Details button above, just below the
            // measured text, so a tall message pushes the whole button row down.
            CloseButton.Location = new Point(CloseButton.Location.X, 
                                             ExcTextLabel.Location.Y + (int) Math.Round(stringSize.Height, 0) + TxtToButtonSpacing);
            CancelButton.Location = new Point(CancelButton.Location.X,
                                             ExcTextLabel.Location.Y + (int)Math.Round(stringSize.Height, 0) + TxtToButtonSpacing);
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
            this.ErrorIconPictureBox = new System.Windows.Forms.PictureBox();
            this.ErrorTypeLabel = new System.Windows.Forms.Label();
            this.ExcTextLabel = new System.Windows.Forms.Label();
            this.CloseButton = new System.Windows.Forms.Button();
            this.ShowHideDetailsButton = new System.Windows.Forms.Button();
            this.ExcDetailTextBox = new System.Windows.Forms.TextBox();
            this.CancelButton = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.ErrorIconPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // ErrorIconPictureBox
            // 
            this.ErrorIconPictureBox.Location = new System.Drawing.Point(12, 12);
            this.ErrorIconPictureBox.Name = "ErrorIconPictureBox";
            this.ErrorIconPictureBox.Size = new System.Drawing.Size(35, 35);
            this.ErrorIconPictureBox.TabIndex = 0;
            this.ErrorIconPictureBox.TabStop = false;
            // 
            // ErrorTypeLabel
            // 
            this.ErrorTypeLabel.AutoSize = true;
            this.ErrorTypeLabel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.ErrorTypeLabel.Location = new System.Drawing.Point(53, 23);
            this.ErrorTypeLabel.Name = "ErrorTypeLabel";
            this.ErrorTypeLabel.Size = new System.Drawing.Size(66, 13);
            this.ErrorTypeLabel.TabIndex = 1;
            this.ErrorTypeLabel.Text = "Error Type";
            // 
            // ExcTextLabel
            // 
            this.ExcTextLabel.AutoSize = true;
            this.ExcTextLabel.Location = new System.Drawing.Point(26, 60);
            this.ExcTextLabel.Name = "ExcTextLabel";
            this.ExcTextLabel.Size = new System.Drawing.Size(117, 13);
            this.ExcTextLabel.TabIndex = 2;
            this.ExcTextLabel.Text = "Error text goes here...";
            // 
            // CloseButton
            // 
            this.CloseButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CloseButton.Location = new System.Drawing.Point(385, 84);
            this.CloseButton.Name = "CloseButton";
            this.CloseButton.Size = new System.Drawing.Size(75, 23);
            this.CloseButton.TabIndex = 3;
            this.CloseButton.Text = "Close";
            this.CloseButton.UseVisualStyleBackColor = true;
            this.CloseButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // ShowHideDetailsButton
            // 
            this.ShowHideDetailsButton.Location = new System.Drawing.Point(12, 84);
            this.ShowHideDetailsButton.Name = "ShowHideDetailsButton";
            this.ShowHideDetailsButton.Size = new System.Drawing.Size(75, 23);
            this.ShowHideDetailsButton.TabIndex = 4;
            this.ShowHideDetailsButton.Text = "Details";
            this.ShowHideDetailsButton.UseVisualStyleBackColor = true;
            this.ShowHideDetailsButton.Click += new System.EventHandler(this.ShowHideDetailsButton_Click);
            // 
            // ExcDetailTextBox
            // 
            this.ExcDetailTextBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.ExcDetailTextBox.BackColor = System.Drawing.SystemColors.Window;
            this.ExcDetailTextBox.Location = new System.Drawing.Point(12, 124);
            this.ExcDetailTextBox.Multiline = true;
            this.ExcDetailTextBox.Name = "ExcDetailTextBox";
            this.ExcDetailTextBox.ReadOnly = true;
            this.ExcDetailTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.ExcDetailTextBox.Size = new System.Drawing.Size(448, 285);
            this.ExcDetailTextBox.TabIndex = 5;
            // 
            // CancelButton
            // 
            this.CancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.CancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.CancelButton.Enabled = false;
            this.CancelButton.Location = new System.Drawing.Point(304, 83);
            this.CancelButton.Name = "CancelButton";
            this.CancelButton.Size = new System.Drawing.Size(75, 23);
            this.CancelButton.TabIndex = 6;
            this.CancelButton.Text = "Cancel";
            this.CancelButton.UseVisualStyleBackColor = true;
            this.CancelButton.Visible = false;
            this.CancelButton.Click += new System.EventHandler(this.CancelButton_Click);
            // 
            // ExceptionForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(472, 421);
            this.Controls.Add(this.CancelButton);
            this.Controls.Add(this.ExcDetailTextBox);
            this.Controls.Add(this.ShowHideDetailsButton);
            this.Controls.Add(this.CloseButton);
            this.Controls.Add(this.ExcTextLabel);
            this.Controls.Add(this.ErrorTypeLabel);
            this.Controls.Add(this.ErrorIconPictureBox);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
            this.MinimumSize = new System.Drawing.Size(300, 145);
            this.Name = "ExceptionForm";
            this.Text = "NGTest Error";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.ExceptionForm_FormClosing);
            this.Load += new System.EventHandler(this.ExceptionForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.ErrorIconPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.PictureBox ErrorIconPictureBox;
        private System.Windows.Forms.Label ErrorTypeLabel;
        private System.Windows.Forms.Label ExcTextLabel;
        private System.Windows.Forms.Button CloseButton;
        private System.Windows.Forms.Button ShowHideDetailsButton;
        /// <summary>
        /// Read-only multiline box holding the detail text; hidden while the form is collapsed.
        /// </summary>
        private System.Windows.Forms.TextBox ExcDetailTextBox;
        private System.Windows.Forms.Button CancelButton;
    }
}
