/*
 * Builds a fixed-size dialog whose labels are filled from the running assembly's attributes once
 * InitializeComponent has created them; the caller supplies the logo, window icon and optional
 * extra text. The OK button is both the accept and the cancel button, so Enter, Esc and a click
 * all close the dialog with DialogResult.OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DorteVel;

namespace GALVITEC.Forms
{
    /// <summary>
    /// About box showing the logo and the running program's title, version, product, copyright,
    /// company and description, read by DorteVel.AssemblyInfo. Extra text, when given, follows the
    /// description.
    /// </summary>
    internal class StandardAboutBox : Form
    {
        private PictureBox logoPictureBox;
        private Label productNameLabel;
        private Label versionLabel;
        private Label copyrightLabel;
        private Label companyNameLabel;
        private TextBox descriptionTextBox;
        private Button okButton;

        public StandardAboutBox(Image logo, Icon icon, string extraText)
        {
            // This must come first, because every control field is null until it has run.
            InitializeComponent();

            this.Text = String.Format("About {0}", AssemblyInfo.AssemblyTitle);
            this.Icon = icon;
            this.logoPictureBox.Image = logo;
            this.productNameLabel.Text = AssemblyInfo.AssemblyProduct;
            this.versionLabel.Text = String.Format("Version {0}", AssemblyInfo.AssemblyVersion);
            this.copyrightLabel.Text = AssemblyInfo.AssemblyCopyright;
            this.companyNameLabel.Text = AssemblyInfo.AssemblyCompany;
            this.descriptionTextBox.Text = AssemblyInfo.AssemblyDescription;
            // A null extraText adds nothing, while an empty string still appends a line break
            // after the description.
            if (extraText != null)
                this.descriptionTextBox.AppendText(Environment.NewLine + extraText);
        }

        private void InitializeComponent()
        {
            this.logoPictureBox = new PictureBox();
            this.productNameLabel = new Label();
            this.versionLabel = new Label();
            this.copyrightLabel = new Label();
            this.companyNameLabel = new Label();
            this.descriptionTextBox = new TextBox();
            this.okButton = new Button();
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // logoPictureBox
            // 
            this.logoPictureBox.Location = new Point(12, 12);
            this.logoPictureBox.Name = "logoPictureBox";
            this.logoPictureBox.Size = new Size(120, 160);
            this.logoPictureBox.SizeMode = PictureBoxSizeMode.Zoom;
            this.logoPictureBox.TabStop = false;
            // 
            // productNameLabel
            // 
            this.productNameLabel.AutoEllipsis = true;
            this.productNameLabel.Location = new Point(144, 12);
            this.productNameLabel.Name = "productNameLabel";
            this.productNameLabel.Size = new Size(270, 17);
            // 
            // versionLabel
            // 
            this.versionLabel.AutoEllipsis = true;
            this.versionLabel.Location = new Point(144, 35);
            this.versionLabel.Name = "versionLabel";
            this.versionLabel.Size = new Size(270, 17);
            // 
            // copyrightLabel
            // 
            this.copyrightLabel.AutoEllipsis = true;
            this.copyrightLabel.Location = new Point(144, 58);
            this.copyrightLabel.Name = "copyrightLabel";
            this.copyrightLabel.Size = new Size(270, 17);
            // 
            // companyNameLabel
            // 
            this.companyNameLabel.AutoEllipsis = true;
            this.companyNameLabel.Location = new Point(144, 81);
            this.companyNameLabel.Name = "companyNameLabel";
            this.companyNameLabel.Size = new Size(270, 17);
            // 
            // descriptionTextBox
            // 
            this.descriptionTextBox.Location = new Point(144, 104);
            this.descriptionTextBox.Multiline = true;
            this.descriptionTextBox.Name = "descriptionTextBox";
            this.descriptionTextBox.ReadOnly = true;
            this.descriptionTextBox.ScrollBars = ScrollBars.Vertical;
            this.descriptionTextBox.Size = new Size(270, 68);
            this.descriptionTextBox.TabStop = false;
            // 
            // okButton
            // 
            this.okButton.DialogResult = DialogResult.OK;
            this.okButton.Location = new Point(339, 184);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // StandardAboutBox
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.okButton;
            this.ClientSize = new Size(426, 219);
            this.Controls.Add(this.logoPictureBox);
            this.Controls.Add(this.productNameLabel);
            this.Controls.Add(this.versionLabel);
            this.Controls.Add(this.copyrightLabel);
            this.Controls.Add(this.companyNameLabel);
            this.Controls.Add(this.descriptionTextBox);
            this.Controls.Add(this.okButton);
            this.Font = new Font("Tahoma", 8.25F);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "StandardAboutBox";
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            ((System.ComponentModel.ISupportInitialize)(this.logoPictureBox)).EndInit();
            this.ResumeLayout(false);
        }
    }
}
