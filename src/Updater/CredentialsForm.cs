/*
 * Edits a NetworkCredential owned by the caller in place rather than returning new values, so the
 * caller reads the result from its own object after the dialog closes.
 */
using System;
using System.Drawing;
using System.Net;
using System.Windows.Forms;

namespace Updater
{
    /// <summary>
    /// Asks for one user name and password. OK writes them into the credential given to the
    /// constructor; Cancel leaves it as it was.
    /// </summary>
    internal class CredentialsForm : Form
    {
        private readonly NetworkCredential _credentials;

        private Label userLabel;
        private TextBox UsernameBox;
        private Label passLabel;
        private TextBox PasswordBox;
        private Button okButton;
        private Button cancelButton;

        internal CredentialsForm(NetworkCredential credentials, UpdaterConfig config)
        {
            InitializeComponent();

            _credentials = credentials;
            if (config != null) Icon = config.WindowIcon;

            // credentials must not be null; a null config only leaves the form's default icon.
            UsernameBox.Text = credentials.UserName;
            PasswordBox.Text = credentials.Password;
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            _credentials.UserName = UsernameBox.Text;
            _credentials.Password = PasswordBox.Text;
            // okButton has no DialogResult of its own, so this handler copies both fields first
            // and then closes the modal dialog by setting it here.
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            userLabel = new Label();
            UsernameBox = new TextBox();
            passLabel = new Label();
            PasswordBox = new TextBox();
            okButton = new Button();
            cancelButton = new Button();
            SuspendLayout();

            // userLabel
            userLabel.AutoSize = true;
            userLabel.Location = new Point(12, 15);
            userLabel.Name = "userLabel";
            userLabel.Text = "Username";

            // UsernameBox
            UsernameBox.Location = new Point(80, 12);
            UsernameBox.Name = "UsernameBox";
            UsernameBox.Size = new Size(150, 21);
            UsernameBox.TabIndex = 0;

            // passLabel
            passLabel.AutoSize = true;
            passLabel.Location = new Point(12, 42);
            passLabel.Name = "passLabel";
            passLabel.Text = "Password";

            // PasswordBox
            PasswordBox.Location = new Point(80, 39);
            PasswordBox.Name = "PasswordBox";
            PasswordBox.PasswordChar = '●';
            PasswordBox.Size = new Size(150, 21);
            PasswordBox.TabIndex = 1;

            // okButton
            okButton.Location = new Point(74, 72);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 2;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += OkButton_Click;

            // cancelButton
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(155, 72);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 3;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;

            // CredentialsForm
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(242, 107);
            Controls.Add(userLabel);
            Controls.Add(UsernameBox);
            Controls.Add(passLabel);
            Controls.Add(PasswordBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Font = new Font("Tahoma", 8.25F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "CredentialsForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Credentials";
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
