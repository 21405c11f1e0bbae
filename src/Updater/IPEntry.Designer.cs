namespace Updater {
    internal partial class IPEntry {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.RadioButton singleIPEntryMode;
        private System.Windows.Forms.RadioButton multiIPEntryMode;
        private System.Windows.Forms.RadioButton scanForIPsMode;
        private IPAddressControlLib.IPAddressControl singleIPEntry;
        private IPAddressControlLib.IPAddressControl ipRangeStart;
        private System.Windows.Forms.Label label1;
        private IPAddressControlLib.IPAddressControl ipRangeEnd;
        private System.Windows.Forms.Button addIPsButton;
        private GALVITEC.Controls.DbProgressBar ipProgressBar;
        private System.Windows.Forms.Button closeButton;
        private System.Windows.Forms.Label statusLabel;
        private System.Windows.Forms.TextBox UsernameBox;
        private System.Windows.Forms.TextBox PasswordBox;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.NumericUpDown httpPort;
        private System.Windows.Forms.CheckBox useHTTPSCheckBox;
        private System.Windows.Forms.Label portLabel;

        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent() {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(IPEntry));
            this.singleIPEntryMode = new System.Windows.Forms.RadioButton();
            this.multiIPEntryMode = new System.Windows.Forms.RadioButton();
            this.scanForIPsMode = new System.Windows.Forms.RadioButton();
            this.singleIPEntry = new IPAddressControlLib.IPAddressControl();
            this.ipRangeStart = new IPAddressControlLib.IPAddressControl();
            this.label1 = new System.Windows.Forms.Label();
            this.ipRangeEnd = new IPAddressControlLib.IPAddressControl();
            this.addIPsButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();
            this.statusLabel = new System.Windows.Forms.Label();
            this.UsernameBox = new System.Windows.Forms.TextBox();
            this.PasswordBox = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label3 = new System.Windows.Forms.Label();
            this.ipProgressBar = new GALVITEC.Controls.DbProgressBar();
            this.httpPort = new System.Windows.Forms.NumericUpDown();
            this.useHTTPSCheckBox = new System.Windows.Forms.CheckBox();
            this.portLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.httpPort)).BeginInit();
            this.SuspendLayout();
            // 
            // singleIPEntryMode
            // 
            this.singleIPEntryMode.AutoSize = true;
            this.singleIPEntryMode.Checked = true;
            this.singleIPEntryMode.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.singleIPEntryMode.Location = new System.Drawing.Point(12, 27);
            this.singleIPEntryMode.Name = "singleIPEntryMode";
            this.singleIPEntryMode.Size = new System.Drawing.Size(137, 17);
            this.singleIPEntryMode.TabIndex = 0;
            this.singleIPEntryMode.TabStop = true;
            this.singleIPEntryMode.Text = "Add a single IP address";
            this.singleIPEntryMode.UseVisualStyleBackColor = true;
            this.singleIPEntryMode.CheckedChanged += new System.EventHandler(this.SingleIPEntryMode_CheckedChanged);
            // 
            // multiIPEntryMode
            // 
            this.multiIPEntryMode.AutoSize = true;
            this.multiIPEntryMode.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.multiIPEntryMode.Location = new System.Drawing.Point(12, 81);
            this.multiIPEntryMode.Name = "multiIPEntryMode";
            this.multiIPEntryMode.Size = new System.Drawing.Size(162, 17);
            this.multiIPEntryMode.TabIndex = 1;
            this.multiIPEntryMode.Text = "Add a range of IP addresses";
            this.multiIPEntryMode.UseVisualStyleBackColor = true;
            this.multiIPEntryMode.CheckedChanged += new System.EventHandler(this.MultiIPEntryMode_CheckedChanged);
            // 
            // scanForIPsMode
            // 
            this.scanForIPsMode.AutoSize = true;
            this.scanForIPsMode.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.scanForIPsMode.Location = new System.Drawing.Point(12, 104);
            this.scanForIPsMode.Name = "scanForIPsMode";
            this.scanForIPsMode.Size = new System.Drawing.Size(219, 17);
            this.scanForIPsMode.TabIndex = 2;
            this.scanForIPsMode.Text = "Search a range of IP addresses for units";
            this.scanForIPsMode.UseVisualStyleBackColor = true;
            this.scanForIPsMode.CheckedChanged += new System.EventHandler(this.ScanForIPsMode_CheckedChanged);
            // 
            // singleIPEntry
            // 
            this.singleIPEntry.AllowInternalTab = false;
            this.singleIPEntry.AutoHeight = true;
            this.singleIPEntry.BackColor = System.Drawing.SystemColors.Window;
            this.singleIPEntry.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.singleIPEntry.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.singleIPEntry.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.singleIPEntry.Location = new System.Drawing.Point(29, 50);
            this.singleIPEntry.MinimumSize = new System.Drawing.Size(87, 21);
            this.singleIPEntry.Name = "singleIPEntry";
            this.singleIPEntry.ReadOnly = false;
            this.singleIPEntry.Size = new System.Drawing.Size(120, 21);
            this.singleIPEntry.TabIndex = 4;
            this.singleIPEntry.Text = "...";
            // 
            // ipRangeStart
            // 
            this.ipRangeStart.AllowInternalTab = false;
            this.ipRangeStart.AutoHeight = true;
            this.ipRangeStart.BackColor = System.Drawing.SystemColors.Window;
            this.ipRangeStart.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipRangeStart.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipRangeStart.Enabled = false;
            this.ipRangeStart.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.ipRangeStart.Location = new System.Drawing.Point(29, 128);
            this.ipRangeStart.MinimumSize = new System.Drawing.Size(87, 21);
            this.ipRangeStart.Name = "ipRangeStart";
            this.ipRangeStart.ReadOnly = false;
            this.ipRangeStart.Size = new System.Drawing.Size(120, 21);
            this.ipRangeStart.TabIndex = 5;
            this.ipRangeStart.Text = "...";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Enabled = false;
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.label1.Location = new System.Drawing.Point(166, 131);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(17, 13);
            this.label1.TabIndex = 6;
            this.label1.Text = "to";
            // 
            // ipRangeEnd
            // 
            this.ipRangeEnd.AllowInternalTab = false;
            this.ipRangeEnd.AutoHeight = true;
            this.ipRangeEnd.BackColor = System.Drawing.SystemColors.Window;
            this.ipRangeEnd.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.ipRangeEnd.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.ipRangeEnd.Enabled = false;
            this.ipRangeEnd.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.ipRangeEnd.Location = new System.Drawing.Point(198, 128);
            this.ipRangeEnd.MinimumSize = new System.Drawing.Size(87, 21);
            this.ipRangeEnd.Name = "ipRangeEnd";
            this.ipRangeEnd.ReadOnly = false;
            this.ipRangeEnd.Size = new System.Drawing.Size(120, 21);
            this.ipRangeEnd.TabIndex = 7;
            this.ipRangeEnd.Text = "...";
            // 
            // addIPsButton
            // 
            this.addIPsButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.addIPsButton.Location = new System.Drawing.Point(12, 162);
            this.addIPsButton.Name = "addIPsButton";
            this.addIPsButton.Size = new System.Drawing.Size(75, 23);
            this.addIPsButton.TabIndex = 10;
            this.addIPsButton.Text = "Add IP";
            this.addIPsButton.UseVisualStyleBackColor = true;
            this.addIPsButton.Click += new System.EventHandler(this.AddIPsButton_Click);
            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.closeButton.Location = new System.Drawing.Point(363, 162);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(75, 23);
            this.closeButton.TabIndex = 11;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;
            this.closeButton.Click += new System.EventHandler(this.CloseButton_Click);
            // 
            // statusLabel
            // 
            this.statusLabel.AutoSize = true;
            this.statusLabel.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.statusLabel.Location = new System.Drawing.Point(192, 167);
            this.statusLabel.Name = "statusLabel";
            this.statusLabel.Size = new System.Drawing.Size(10, 13);
            this.statusLabel.TabIndex = 13;
            this.statusLabel.Text = " ";
            this.statusLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.statusLabel.Visible = false;
            this.statusLabel.Resize += new System.EventHandler(this.statusLabel_Resize);
            // 
            // UsernameBox
            // 
            this.UsernameBox.Location = new System.Drawing.Point(226, 50);
            this.UsernameBox.Name = "UsernameBox";
            this.UsernameBox.Size = new System.Drawing.Size(100, 21);
            this.UsernameBox.TabIndex = 8;
            this.UsernameBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // PasswordBox
            // 
            this.PasswordBox.Location = new System.Drawing.Point(338, 50);
            this.PasswordBox.Name = "PasswordBox";
            this.PasswordBox.PasswordChar = '●';
            this.PasswordBox.Size = new System.Drawing.Size(100, 21);
            this.PasswordBox.TabIndex = 9;
            this.PasswordBox.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(247, 29);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(55, 13);
            this.label2.TabIndex = 14;
            this.label2.Text = "Username";
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point(360, 29);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(53, 13);
            this.label3.TabIndex = 15;
            this.label3.Text = "Password";
            // 
            // ipProgressBar
            // 
            this.ipProgressBar.Location = new System.Drawing.Point(125, 162);
            this.ipProgressBar.Name = "ipProgressBar";
            this.ipProgressBar.Size = new System.Drawing.Size(201, 23);
            this.ipProgressBar.Style = System.Windows.Forms.ProgressBarStyle.Continuous;
            this.ipProgressBar.TabIndex = 12;
            // 
            // httpPort
            // 
            this.httpPort.Location = new System.Drawing.Point(384, 81);
            this.httpPort.Maximum = new decimal(new int[] { 65535, 0, 0, 0 });
            this.httpPort.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
            this.httpPort.Name = "httpPort";
            this.httpPort.Size = new System.Drawing.Size(54, 21);
            this.httpPort.TabIndex = 16;
            this.httpPort.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.httpPort.Value = new decimal(new int[] { 80, 0, 0, 0 });
            // 
            // useHTTPSCheckBox
            // 
            this.useHTTPSCheckBox.AutoSize = true;
            this.useHTTPSCheckBox.Enabled = false;
            this.useHTTPSCheckBox.Location = new System.Drawing.Point(363, 108);
            this.useHTTPSCheckBox.Name = "useHTTPSCheckBox";
            this.useHTTPSCheckBox.Size = new System.Drawing.Size(78, 17);
            this.useHTTPSCheckBox.TabIndex = 17;
            this.useHTTPSCheckBox.Text = "Use HTTPS";
            this.useHTTPSCheckBox.UseVisualStyleBackColor = true;
            this.useHTTPSCheckBox.Visible = false;
            this.useHTTPSCheckBox.CheckStateChanged += new System.EventHandler(this.useHTTPSCheckBox_CheckStateChanged);
            // 
            // portLabel
            // 
            this.portLabel.AutoSize = true;
            this.portLabel.Location = new System.Drawing.Point(323, 83);
            this.portLabel.Name = "portLabel";
            this.portLabel.Size = new System.Drawing.Size(55, 13);
            this.portLabel.TabIndex = 18;
            this.portLabel.Text = "HTTP Port";
            // 
            // IPEntry
            // 
            this.AcceptButton = this.addIPsButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(450, 200);
            this.Controls.Add(this.portLabel);
            this.Controls.Add(this.useHTTPSCheckBox);
            this.Controls.Add(this.httpPort);
            this.Controls.Add(this.label3);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.PasswordBox);
            this.Controls.Add(this.UsernameBox);
            this.Controls.Add(this.statusLabel);
            this.Controls.Add(this.closeButton);
            this.Controls.Add(this.ipProgressBar);
            this.Controls.Add(this.addIPsButton);
            this.Controls.Add(this.ipRangeEnd);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.ipRangeStart);
            this.Controls.Add(this.singleIPEntry);
            this.Controls.Add(this.scanForIPsMode);
            this.Controls.Add(this.multiIPEntryMode);
            this.Controls.Add(this.singleIPEntryMode);
            this.DoubleBuffered = true;
            this.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "IPEntry";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "IP Entry";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.IPEntry_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.IPEntry_FormClosed);
            this.Load += new System.EventHandler(this.IPEntry_Load);
            ((System.ComponentModel.ISupportInitialize)(this.httpPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
