/*
 * Collects one IP address or a start/end range, plus an optional username, password and port, and
 * passes the resulting network locations to whoever subscribes to AddMultipleIPs. The add button
 * starts a worker thread running HandleAddIPs. That thread builds the location list, optionally
 * narrows it by scanning, pairs each location with credentials and raises the event. Pressing the
 * button again while the worker runs calls SetupCancel, which sets the shared _cancel event. The
 * worker signals _doneAdding and restores the button state in its finally block. IPEntry_Load must
 * run before any add or cancel, because it creates _statusLabelUpdater.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Net;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using DorteVel.Collections.Generic;
using Updater.Properties;

namespace Updater {
    internal partial class IPEntry : Form {

        /// <summary>
        /// Set by SetupCancel and passed to NetUtils and to the AddMultipleIPs handler; being
        /// manual-reset, it stays set until FinishCancel resets it, so the next run is not
        /// cancelled at once.
        /// </summary>
        private readonly ManualResetEvent _cancel;
        /// <summary>
        /// Reset when the worker starts and set in its finally block; StatusLabel_TextChanged and
        /// IPEntry_FormClosed poll it with a zero timeout.
        /// </summary>
        private readonly ManualResetEvent _doneAdding;
        /// <summary>
        /// Non-null only while a worker exists, so the add button and FormClosing treat it as the
        /// "adding in progress" flag; the worker clears it as its last step.
        /// </summary>
        private Thread _addHandler;
        /// <summary>
        /// Set once the user confirms closing during an add; it makes the worker skip the final
        /// status text and makes StatusLabel_TextChanged close the form.
        /// </summary>
        private bool _closing;
        /// <summary>
        /// SetButtonState shifts this into _prevWindowState before storing the new state; for
        /// example, Normal then AddingIPs leaves previous = Normal, which the worker restores at
        /// the end.
        /// </summary>
        private ButtonState _currWindowState;
        private GuiUpdater _statusLabelUpdater;
        /// <summary>
        /// Text the add button had before the latest SetButtonState; states other than AddingIPs
        /// reuse it, so "Add IP" → "Cancel" → back to "Add IP".
        /// </summary>
        private string _prevButtonText;
        private ButtonState _prevWindowState;

        internal enum WindowMode {
            Add,
            Edit
        }

        /// <summary>
        /// A null config keeps the icon loaded from the form's resources.
        /// </summary>
        internal IPEntry(UpdaterConfig config = null) {
            InitializeComponent();
            ipProgressBar.Visible = false;
            singleIPEntryMode.Checked = true;
            _doneAdding = new ManualResetEvent(false);
            _cancel = new ManualResetEvent(false);
            _addHandler = null;
            _closing = false;
            _prevButtonText = addIPsButton.SafeGetText();
            _prevWindowState = ButtonState.Normal;
            _currWindowState = ButtonState.Normal;
            AddMultipleIPs = null;

            if (config != null) {
                Icon = config.WindowIcon;
            }
        }

        /// <summary>
        /// The handler gets each location paired with its credential list, the progress bar and the
        /// cancel event; its int result is reported as the added count, and a negative value drops
        /// the "Added" sentence from the status message.
        /// </summary>
        internal delegate int AddMultipleIPsDelegate(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips, ProgressBar p, ManualResetEvent cancel);

        internal event AddMultipleIPsDelegate AddMultipleIPs;

        /// <summary>
        /// One button both starts and cancels: a second click while the worker exists only requests
        /// cancellation.
        /// </summary>
        private void AddIPsButton_Click(object sender, EventArgs e) {
            if (_addHandler == null) {
                SetButtonState(ButtonState.AddingIPs);
                _addHandler = new Thread(HandleAddIPs);
                _addHandler.Start();
                Thread.Sleep(0);
            } else {
                SetupCancel();
            }
        }

        /// <summary>
        /// Runs on the worker thread and must not touch _statusLabelUpdater before IPEntry_Load has
        /// run.
        /// </summary>
        private void HandleAddIPs() {
            _doneAdding.Reset();
            var ipsFound = 0;
            IList<NetworkLocation> locations = new List<NetworkLocation>(0);
            var creds = new NetworkCredential();
            try {
                creds.UserName = UsernameBox.SafeGetText();
                creds.Password = PasswordBox.SafeGetText();
                // Without a username the password is discarded, and below no credential is
                // attached at all, so each location gets an empty list.
                if(creds.UserName == "") {
                    creds.Password = "";
                }
                // httpPort is limited to 1..65535 in the designer, so the conversion fits an int.
                var httpPortN = Convert.ToInt32(httpPort.Value);
                var httpsUse = useHTTPSCheckBox.Checked;
                if (singleIPEntryMode.Checked) {
                    locations.Add(new NetworkLocation(singleIPEntry.ToString(), httpPortN, httpsUse));
                } else {
                    // Both range modes take this branch; only scan mode adds the search step
                    // below.
                    var start = ipRangeStart.GetAddressBytes();
                    var end = ipRangeEnd.GetAddressBytes();
                    statusLabel.SafeSetVisible(false);
                    ipProgressBar.SafeSetVisible(true);
                    ipProgressBar.Setup(0, 0, 100, 1, ProgressBarStyle.Marquee);
                    IList<string> ipList = null;
                    try {
                        // When the call throws ArgumentOutOfRangeException, the range is generated
                        // again with the ends swapped, so entering the higher address first still
                        // works.
                        ipList = NetUtils.GenerateIPRange(start, end, ipProgressBar, _cancel);
                    } catch (ArgumentOutOfRangeException) {
                        ipList = NetUtils.GenerateIPRange(end, start, ipProgressBar, _cancel);
                    }
                    if (ipList != null) {
                        foreach (var ip in ipList) {
                            locations.Add(new NetworkLocation(ip, httpPortN, httpsUse));
                        }
                    }
                    // The bar switches from marquee to a count-based bar whose maximum is the
                    // number of listed locations.
                    ipProgressBar.Setup(0, 0, locations.Count, 1, ProgressBarStyle.Continuous);
                    if (scanForIPsMode.Checked) {
                        // The list is replaced by the scan result, so locations.Count now means
                        // units found and feeds the "Found" status text.
                        locations = NetUtils.FindActiveUnitsInRange(locations, creds, ipProgressBar, _cancel);
                        ipProgressBar.Setup(0, 0, locations.Count, 1, ProgressBarStyle.Continuous);
                    }
                }
                IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> credLocs = new List<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>>(locations.Count);
                foreach (var location in locations) {
                    var credLoc = new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(location, new List<NetworkCredential>(1));
                    if (creds.UserName != "") {
                        credLoc.Value.Add(creds);
                    }
                    credLocs.Add(credLoc);
                }
                // With no subscriber, ipsFound stays 0 and nothing is added.
                if (AddMultipleIPs != null) {
                    ipsFound = AddMultipleIPs(credLocs, ipProgressBar, _cancel);
                }
            } catch (Exception ex) {
                MessageBox.Show(ex.Message, "Updater Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                Thread.BeginCriticalRegion();
                // Signalled before the status text is written, so StatusLabel_TextChanged, if
                // raised by that write, sees the work as finished.
                _doneAdding.Set();
                if (!_closing) {
                    _statusLabelUpdater.Mode = AnimationMode.Static;
                    // The handler's count goes to the ipsAdded parameter and the location count to
                    // ipsFound; for example, 3 units found and 2 added gives "Found 3 units. Added
                    // 2 new IPs."
                    _statusLabelUpdater.Text = BuildStatusMessage(ipsFound, locations.Count, scanForIPsMode.Checked);
                    GuiUpdater.UpdateVisibleState(ipProgressBar, false);
                    GuiUpdater.UpdateVisibleState(statusLabel, true);
                }
                // Returns to the state before AddingIPs; SetupCancel does not change the state, so
                // a cancelled run also goes back to Normal.
                SetButtonState(_prevWindowState);
                _addHandler = null;
                Thread.EndCriticalRegion();
            }
        }

        private void CloseButton_Click(object sender, EventArgs e) {
            Close();
        }

        /// <summary>
        /// Subscribed only by SetupCancel; it does nothing until the worker has signalled
        /// _doneAdding.
        /// </summary>
        private void StatusLabel_TextChanged(object sender, EventArgs e) {
            if (_doneAdding.WaitOne(0, false)) {
                if (_closing) {
                    // While the worker is still in its finally block, where it waits on this thread,
                    // the close is left to a later text change; then _addHandler is null and the
                    // next FormClosing lets the close through.
                    if (_addHandler != null && _addHandler.IsAlive) {
                        return;
                    }
                    // _addHandler is null by now, so FormClosing no longer cancels this close.
                    Close();
                } else {
                    FinishCancel();
                }
            }
        }

        /// <summary>
        /// None of these handlers checks Checked, so each also runs when its radio button is being
        /// unchecked.
        /// </summary>
        private void SingleIPEntryMode_CheckedChanged(object sender, EventArgs e) {
            singleIPEntry.SafeSetEnabled(true);
            ipRangeStart.SafeSetEnabled(false);
            ipRangeEnd.SafeSetEnabled(false);
            label1.SafeSetEnabled(false);
            addIPsButton.SafeSetText("Add IP");
        }

        /// <summary>
        /// The range and scan modes share one input layout.
        /// </summary>
        private void MultiIPEntryMode_CheckedChanged(object sender, EventArgs e) {
            ScanForIPsMode_CheckedChanged(sender, e);
        }

        private void ScanForIPsMode_CheckedChanged(object sender, EventArgs e) {
            singleIPEntry.SafeSetEnabled(false);
            ipRangeStart.SafeSetEnabled(true);
            ipRangeEnd.SafeSetEnabled(true);
            label1.SafeSetEnabled(true);
            addIPsButton.SafeSetText("Add IPs");
        }

        /// <summary>
        /// While a worker exists the close is always cancelled here; on confirmation the real close
        /// comes later from StatusLabel_TextChanged once the worker ends.
        /// </summary>
        private void IPEntry_FormClosing(object sender, FormClosingEventArgs e) {
            if (_addHandler != null) {
                e.Cancel = true;
                var r = MessageBox.Show("Updater is still adding IP addresses, really close?", "Updater Alert",
                    MessageBoxButtons.OKCancel, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                if (r == DialogResult.Cancel) {
                    return;
                }
                SetupCancel();
                _closing = true;
            }
        }

        /// <summary>
        /// If the worker is still running, the cancel cleanup is left undone here.
        /// </summary>
        private void IPEntry_FormClosed(object sender, FormClosedEventArgs e) {
            if (_addHandler != null) {
                if (!_doneAdding.WaitOne(0, false)) {
                    Console.WriteLine(@"Closed with thread active");
                    return;
                }
            }
            FinishCancel();
        }

        /// <summary>
        /// A negative count omits its sentence, and the plural "s" is added for any count other
        /// than 1; for example, (1, 5, false) gives "Listed 5 IPs. Added 1 new IP."
        /// </summary>
        private static string BuildStatusMessage(int ipsAdded, int ipsFound, bool searched) {
            var sb = new StringBuilder();
            if (ipsFound >= 0) {
                if (searched) {
                    sb.Append($"Found {ipsFound} unit");
                } else {
                    sb.Append($"Listed {ipsFound} IP");
                }
                if (ipsFound != 1) {
                    sb.Append(@"s");
                }
                sb.Append(@". ");
            }
            if (ipsAdded >= 0) {
                sb.Append($"Added {ipsAdded} new IP");
                if (ipsAdded != 1) {
                    sb.Append(@"s");
                }
                sb.Append(@".");
            }
            return sb.ToString();
        }

        private void SetupCancel() {
            // Only the first request takes effect while _cancel stays set, so repeated clicks
            // neither restart the animation nor subscribe the text handler twice.
            if (!_cancel.WaitOne(0, false)) {
                _cancel.Set();
                _statusLabelUpdater.Text = "Waiting for threads to exit";
                _statusLabelUpdater.Mode = AnimationMode.Dots;
                _statusLabelUpdater.Register();
                GuiUpdater.UpdateVisibleState(statusLabel, true);
                GuiUpdater.UpdateVisibleState(ipProgressBar, false);
                statusLabel.TextChanged += StatusLabel_TextChanged;
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Undoes SetupCancel; removing a handler that was never added is harmless for a C# event,
        /// so FormClosed can call this even when no cancel was requested.
        /// </summary>
        private void FinishCancel() {
            statusLabel.TextChanged -= StatusLabel_TextChanged;
            _statusLabelUpdater.Mode = AnimationMode.Static;
            _statusLabelUpdater.Unregister();
            _cancel.Reset();
        }

        private delegate void AddIpWindowButtonStateUpdateCallBack(ButtonState state);

        private void SetButtonState(ButtonState state) {
            // From the worker thread the call is queued on the UI thread and EndInvoke blocks the
            // worker until it has run there.
            if (addIPsButton.InvokeRequired) {
                var call = new AddIpWindowButtonStateUpdateCallBack(SetButtonState);
                var result = addIPsButton.BeginInvoke(call, new object[] { state });
                Thread.Sleep(0);
                addIPsButton.EndInvoke(result);
            } else {
                // Starts from the current values, so a state that leaves a setting unassigned
                // (Cancelling) keeps it as it is.
                var addIPsButtonEnabled = addIPsButton.Enabled;
                var closeButtonEnabled = closeButton.Enabled;
                var waitCursor = Application.UseWaitCursor;
                var mode = singleIPEntryMode.Enabled;
                var editor = UsernameBox.Enabled;
                var buttonText = _prevButtonText;
                switch (state) {
                    case ButtonState.Normal:
                        addIPsButtonEnabled = true;
                        closeButtonEnabled = true;
                        waitCursor = false;
                        mode = true;
                        editor = true;
                        break;
                    case ButtonState.AddingIPs:
                        addIPsButtonEnabled = true;
                        closeButtonEnabled = true;
                        waitCursor = true;
                        mode = false;
                        editor = false;
                        buttonText = "Cancel";
                        break;
                    case ButtonState.Cancelling:
                        addIPsButtonEnabled = false;
                        closeButtonEnabled = true;
                        waitCursor = true;
                        break;
                }
                _prevButtonText = addIPsButton.SafeGetText();
                addIPsButton.SafeSetEnabled(addIPsButtonEnabled);
                closeButton.SafeSetEnabled(closeButtonEnabled);
                singleIPEntryMode.SafeSetEnabled(mode);
                multiIPEntryMode.SafeSetEnabled(mode);
                scanForIPsMode.SafeSetEnabled(mode);
                UsernameBox.SafeSetEnabled(editor);
                PasswordBox.SafeSetEnabled(editor);
                httpPort.SafeSetEnabled(editor);
                addIPsButton.SafeSetText(buttonText);
                // Only the address inputs of the selected mode follow the editor flag; the others
                // keep the state set by the mode handlers.
                if (multiIPEntryMode.Checked || scanForIPsMode.Checked) {
                    ipRangeStart.SafeSetEnabled(editor);
                    ipRangeEnd.SafeSetEnabled(editor);
                } else {
                    singleIPEntry.SafeSetEnabled(editor);
                }
                Application.UseWaitCursor = waitCursor;
                _prevWindowState = _currWindowState;
                _currWindowState = state;
            }
            Thread.Sleep(0);
        }

        private void IPEntry_Load(object sender, EventArgs e) {
            // _statusLabelUpdater is created here, and SetButtonState, SetupCancel and the worker
            // all rely on it.
            _statusLabelUpdater = new GuiUpdater(statusLabel, "", AnimationMode.Static, false);

            // Loads the default port and HTTPS choice from the application settings.
            httpPort.Value = Settings.Default.DefaultHTTPPort;
            useHTTPSCheckBox.Checked = Settings.Default.DefaultUseHTTPS;

            SetButtonState(ButtonState.Normal);
        }

        private void useHTTPSCheckBox_CheckStateChanged(object sender, EventArgs e)
        {
            // The port is swapped only while it still equals the other scheme's default, so a port
            // the user typed is kept.
            if (useHTTPSCheckBox.Checked)
            {
                if(httpPort.Value == Settings.Default.DefaultHTTPPort)
                    httpPort.Value = Settings.Default.DefaultHTTPSPort;
            }
            else
            {
                if(httpPort.Value == Settings.Default.DefaultHTTPSPort)
                    httpPort.Value = Settings.Default.DefaultHTTPPort;
            }
        }

        private void statusLabel_Resize(object sender, EventArgs e) {
            // Guards calls that arrive before IPEntry_Load has created the updater.
            if (_statusLabelUpdater != null) {
                statusLabel.CenterInRectangle(_statusLabelUpdater.Text, ClientRectangle);
            }
        }

        /// <summary>
        /// Normal and AddingIPs are switched between by the add button and the worker; Cancelling
        /// only disables the add button and shows the wait cursor.
        /// </summary>
        public enum ButtonState {
            Normal,
            AddingIPs,
            Cancelling
        }
    }
}
