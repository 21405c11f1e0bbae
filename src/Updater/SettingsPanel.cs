/*
 * Copies every setting from Settings.Default into the controls when constructed, and writes all of
 * them back and saves only from the OK handler; Cancel closes through its DialogResult and never
 * touches Settings. The OK handler takes its firmware-changed flag from the stored values before
 * overwriting them, then saves, raises the event and closes. One handler, shared by both radio
 * buttons and also run once by the constructor, enables the folder box and browse button only
 * while a user folder is chosen.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Updater.Properties;

namespace Updater
{
    /// <summary>
    /// Edits the updater's settings. OK stores and saves them; when the firmware location or the
    /// subdirectory scan changed, FirmwareDirectoryChanged is raised so the firmware is reloaded.
    /// Cancel leaves the settings as they were.
    /// </summary>
    internal class SettingsPanel : Form
    {
        private GroupBox firmwareGroup;
        private RadioButton localDirectoryButton;
        private RadioButton userDirectoryButton;
        private TextBox directoryBox;
        private Button browseButton;
        private CheckBox scanSubdirectoriesBox;
        private Label threadsLabel;
        private NumericUpDown updateThreads;
        private CheckBox passiveModeBox;
        private Label httpPortLabel;
        private NumericUpDown httpPort;
        private Label httpsPortLabel;
        private NumericUpDown httpsPort;
        private CheckBox useHttpsBox;
        private Button okButton;
        private Button cancelButton;

        internal SettingsPanel(UpdaterConfig config)
        {
            InitializeComponent();

            // With a null config the form keeps its default icon; nothing else in the form reads
            // config.
            if (config != null) Icon = config.WindowIcon;

            Settings s = Settings.Default;
            localDirectoryButton.Checked = s.UseLocalDirectory;
            userDirectoryButton.Checked = !s.UseLocalDirectory;
            directoryBox.Text = s.UserFirmwareDirectory;
            scanSubdirectoriesBox.Checked = s.ScanFirmwareSubdirectories;
            // Setting Value outside Minimum and Maximum throws, so a stored thread count outside 1
            // to 64, or a port outside 1 to 65535, makes the constructor fail.
            updateThreads.Value = s.MaxUserUpdateThreads;
            passiveModeBox.Checked = s.UsePassiveModeFTP;
            httpPort.Value = s.DefaultHTTPPort;
            httpsPort.Value = s.DefaultHTTPSPort;
            useHttpsBox.Checked = s.DefaultUseHTTPS;
            // Called directly because an assignment above that leaves Checked unchanged raises no
            // CheckedChanged, and the folder controls must still match the loaded choice.
            DirectoryButton_CheckedChanged(null, EventArgs.Empty);
        }

        /// <summary>
        /// Raised from OK, while the dialog is still open, after a changed firmware location has
        /// been saved.
        /// </summary>
        public event MethodInvoker FirmwareDirectoryChanged;

        private void DirectoryButton_CheckedChanged(object sender, EventArgs e)
        {
            // Reads the user button instead of sender, since either button's event and the
            // constructor's null-sender call all arrive here.
            directoryBox.Enabled = userDirectoryButton.Checked;
            browseButton.Enabled = userDirectoryButton.Checked;
        }

        private void BrowseButton_Click(object sender, EventArgs e)
        {
            using (var fbd = new FolderBrowserDialog())
            {
                fbd.Description = "Folder holding the firmware packages";
                fbd.SelectedPath = directoryBox.Text;
                if (fbd.ShowDialog(this) == DialogResult.OK) directoryBox.Text = fbd.SelectedPath;
            }
        }

        private void OkButton_Click(object sender, EventArgs e)
        {
            Settings s = Settings.Default;
            // Computed before the assignments below overwrite the stored values; thread, FTP mode,
            // port and HTTPS edits are not part of it, so changing only those saves without
            // raising the event.
            bool firmwareChanged = s.UseLocalDirectory != localDirectoryButton.Checked
                                   || s.UserFirmwareDirectory != directoryBox.Text
                                   || s.ScanFirmwareSubdirectories != scanSubdirectoriesBox.Checked;

            s.UseLocalDirectory = localDirectoryButton.Checked;
            s.UserFirmwareDirectory = directoryBox.Text;
            s.ScanFirmwareSubdirectories = scanSubdirectoriesBox.Checked;
            // The controls' Minimum of 1 keeps these decimal values positive, so the casts never
            // wrap to a negative or huge number.
            s.MaxUserUpdateThreads = (uint)updateThreads.Value;
            s.UsePassiveModeFTP = passiveModeBox.Checked;
            s.DefaultHTTPPort = (int)httpPort.Value;
            s.DefaultHTTPSPort = (int)httpsPort.Value;
            s.DefaultUseHTTPS = useHttpsBox.Checked;
            s.Save();

            if (firmwareChanged && FirmwareDirectoryChanged != null) FirmwareDirectoryChanged();
            // okButton has no DialogResult of its own, so the modal dialog closes only here, after
            // the save and the event.
            DialogResult = DialogResult.OK;
        }

        private void InitializeComponent()
        {
            firmwareGroup = new GroupBox();
            localDirectoryButton = new RadioButton();
            userDirectoryButton = new RadioButton();
            directoryBox = new TextBox();
            browseButton = new Button();
            scanSubdirectoriesBox = new CheckBox();
            threadsLabel = new Label();
            updateThreads = new NumericUpDown();
            passiveModeBox = new CheckBox();
            httpPortLabel = new Label();
            httpPort = new NumericUpDown();
            httpsPortLabel = new Label();
            httpsPort = new NumericUpDown();
            useHttpsBox = new CheckBox();
            okButton = new Button();
            cancelButton = new Button();
            firmwareGroup.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)updateThreads).BeginInit();
            ((System.ComponentModel.ISupportInitialize)httpPort).BeginInit();
            ((System.ComponentModel.ISupportInitialize)httpsPort).BeginInit();
            SuspendLayout();

            // firmwareGroup
            firmwareGroup.Controls.Add(localDirectoryButton);
            firmwareGroup.Controls.Add(userDirectoryButton);
            firmwareGroup.Controls.Add(directoryBox);
            firmwareGroup.Controls.Add(browseButton);
            firmwareGroup.Controls.Add(scanSubdirectoriesBox);
            firmwareGroup.Location = new Point(12, 12);
            firmwareGroup.Name = "firmwareGroup";
            firmwareGroup.Size = new Size(306, 100);
            firmwareGroup.TabIndex = 0;
            firmwareGroup.TabStop = false;
            firmwareGroup.Text = "Firmware location";

            // localDirectoryButton
            localDirectoryButton.AutoSize = true;
            localDirectoryButton.Location = new Point(12, 20);
            localDirectoryButton.Name = "localDirectoryButton";
            localDirectoryButton.TabIndex = 0;
            localDirectoryButton.Text = "Program folder";
            localDirectoryButton.UseVisualStyleBackColor = true;
            localDirectoryButton.CheckedChanged += DirectoryButton_CheckedChanged;

            // userDirectoryButton
            userDirectoryButton.Location = new Point(12, 45);
            userDirectoryButton.Name = "userDirectoryButton";
            userDirectoryButton.Size = new Size(66, 17);
            userDirectoryButton.TabIndex = 1;
            userDirectoryButton.Text = "Folder:";
            userDirectoryButton.UseVisualStyleBackColor = true;
            userDirectoryButton.CheckedChanged += DirectoryButton_CheckedChanged;

            // directoryBox
            directoryBox.Location = new Point(80, 44);
            directoryBox.Name = "directoryBox";
            directoryBox.Size = new Size(176, 21);
            directoryBox.TabIndex = 2;

            // browseButton
            browseButton.Location = new Point(262, 43);
            browseButton.Name = "browseButton";
            browseButton.Size = new Size(32, 23);
            browseButton.TabIndex = 3;
            browseButton.Text = "...";
            browseButton.UseVisualStyleBackColor = true;
            browseButton.Click += BrowseButton_Click;

            // scanSubdirectoriesBox
            scanSubdirectoriesBox.AutoSize = true;
            scanSubdirectoriesBox.Location = new Point(12, 72);
            scanSubdirectoriesBox.Name = "scanSubdirectoriesBox";
            scanSubdirectoriesBox.TabIndex = 4;
            scanSubdirectoriesBox.Text = "Scan subdirectories";
            scanSubdirectoriesBox.UseVisualStyleBackColor = true;

            // threadsLabel
            threadsLabel.AutoSize = true;
            threadsLabel.Location = new Point(12, 126);
            threadsLabel.Name = "threadsLabel";
            threadsLabel.Text = "Update threads";

            // updateThreads
            updateThreads.Location = new Point(200, 124);
            updateThreads.Maximum = 64;
            updateThreads.Minimum = 1;
            updateThreads.Name = "updateThreads";
            updateThreads.Size = new Size(60, 21);
            updateThreads.TabIndex = 1;
            updateThreads.TextAlign = HorizontalAlignment.Center;

            // passiveModeBox
            passiveModeBox.AutoSize = true;
            passiveModeBox.Location = new Point(12, 154);
            passiveModeBox.Name = "passiveModeBox";
            passiveModeBox.TabIndex = 2;
            passiveModeBox.Text = "Use passive mode FTP";
            passiveModeBox.UseVisualStyleBackColor = true;

            // httpPortLabel
            httpPortLabel.AutoSize = true;
            httpPortLabel.Location = new Point(12, 184);
            httpPortLabel.Name = "httpPortLabel";
            httpPortLabel.Text = "Default HTTP port";

            // httpPort
            httpPort.Location = new Point(200, 182);
            httpPort.Maximum = 65535;
            httpPort.Minimum = 1;
            httpPort.Name = "httpPort";
            httpPort.Size = new Size(60, 21);
            httpPort.TabIndex = 3;
            httpPort.TextAlign = HorizontalAlignment.Center;

            // httpsPortLabel
            httpsPortLabel.AutoSize = true;
            httpsPortLabel.Location = new Point(12, 211);
            httpsPortLabel.Name = "httpsPortLabel";
            httpsPortLabel.Text = "Default HTTPS port";

            // httpsPort
            httpsPort.Location = new Point(200, 209);
            httpsPort.Maximum = 65535;
            httpsPort.Minimum = 1;
            httpsPort.Name = "httpsPort";
            httpsPort.Size = new Size(60, 21);
            httpsPort.TabIndex = 4;
            httpsPort.TextAlign = HorizontalAlignment.Center;

            // useHttpsBox
            useHttpsBox.AutoSize = true;
            useHttpsBox.Location = new Point(12, 238);
            useHttpsBox.Name = "useHttpsBox";
            useHttpsBox.TabIndex = 5;
            useHttpsBox.Text = "Use HTTPS by default";
            useHttpsBox.UseVisualStyleBackColor = true;

            // okButton
            okButton.Location = new Point(162, 270);
            okButton.Name = "okButton";
            okButton.Size = new Size(75, 23);
            okButton.TabIndex = 6;
            okButton.Text = "OK";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += OkButton_Click;

            // cancelButton
            cancelButton.DialogResult = DialogResult.Cancel;
            cancelButton.Location = new Point(243, 270);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new Size(75, 23);
            cancelButton.TabIndex = 7;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = true;

            // SettingsPanel
            AcceptButton = okButton;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = cancelButton;
            ClientSize = new Size(330, 305);
            Controls.Add(firmwareGroup);
            Controls.Add(threadsLabel);
            Controls.Add(updateThreads);
            Controls.Add(passiveModeBox);
            Controls.Add(httpPortLabel);
            Controls.Add(httpPort);
            Controls.Add(httpsPortLabel);
            Controls.Add(httpsPort);
            Controls.Add(useHttpsBox);
            Controls.Add(okButton);
            Controls.Add(cancelButton);
            Font = new Font("Tahoma", 8.25F);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "SettingsPanel";
            StartPosition = FormStartPosition.CenterParent;
            Text = "Settings";
            firmwareGroup.ResumeLayout(false);
            firmwareGroup.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)updateThreads).EndInit();
            ((System.ComponentModel.ISupportInitialize)httpPort).EndInit();
            ((System.ComponentModel.ISupportInitialize)httpsPort).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
