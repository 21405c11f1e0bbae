/*
 * Tests for the updater's IP-file reader and writer, main window, add-IPs dialog and settings
 * panel. The file tests write ASCII text to a temp file. They parse it with IPFile.ProcessIPsFile
 * and check the hosts, ports, HTTPS flags and logins that come back. The UI tests run a form on
 * its own STA thread, reach private fields and click handlers through reflection, and answer the
 * "Updater Alert" box by polling Application.OpenForms. Tests that change Settings.Default reset
 * it in finally, so later tests start from the defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using DorteVel;
using DorteVel.Collections.Generic;
using GALVITEC;
using RenroTor;
using Updater;
using Updater.Properties;
using Xunit;

namespace SollaVel.Tests
{
    public class UpdaterTests
    {
        /// <summary>
        /// The caller owns the returned path and must delete the file.
        /// </summary>
        private static string TempFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text, Encoding.ASCII);
            return path;
        }

        /// <summary>
        /// Uses a fresh progress bar and an unset cancel event, and deletes the temp file even when
        /// parsing throws.
        /// </summary>
        private static IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> Read(string text)
        {
            string path = TempFile(text);
            try
            {
                return IPFile.ProcessIPsFile(path, new ProgressBar(), new ManualResetEvent(false));
            }
            finally
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// Lets a written file be compared line by line with its source whatever line endings it
        /// uses; for example, "a\r\nb\n\n" gives ["a", "b"].
        /// </summary>
        private static string[] Lines(string text)
        {
            return text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        /// <summary>
        /// A misspelled name makes GetField return null, so the test then fails with a
        /// NullReferenceException.
        /// </summary>
        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Passes a null sender and empty EventArgs, as the control itself would; callers use
        /// Invoke to run it on the form's thread while the form is live.
        /// </summary>
        private static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });
        }

        /// <summary>
        /// Runs the form made on a UI thread of its own, as the program's start does, until it is shown.
        /// </summary>
        internal static Thread ShowOnItsOwnThread(Func<Form> make)
        {
            // Set from the form's Shown event, so the caller gets the thread back only once the
            // form is on screen and Invoke can reach it.
            var shown = new ManualResetEvent(false);
            // A background thread, so a form that never closes does not keep the test process
            // running.
            var ui = new Thread(() =>
            {
                Form form = make();
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            }) { IsBackground = true };
            // The Windows Forms message loop needs a single-threaded apartment, and it must be set
            // before Start.
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(shown.WaitOne(10000));
            return ui;
        }

        /// <summary>
        /// Presses a button of the "Updater Alert" box that a form's thread shows.
        /// </summary>
        private static void Answer(string button)
        {
            Button pressed = null;
            // The alert box is opened on the form's thread some time after the call that raises
            // it, so this polls up to 100 times at 100 ms each, about ten seconds.
            for (int i = 0; i < 100 && pressed == null; i++)
            {
                Thread.Sleep(100);
                pressed = Application.OpenForms.Cast<Form>().Where(f => f.Text == "Updater Alert")
                    .SelectMany(f => f.Controls.OfType<Button>()).FirstOrDefault(b => b.Text == button);
            }
            Assert.NotNull(pressed);
            // The click is posted to the box's own thread without waiting, because the box's modal
            // loop is what processes it.
            pressed.BeginInvoke(new Action(pressed.PerformClick));
        }

        [Fact]
        public void AnIpFileLoadsIntoTheWindowListAndSavesBackAsTheSameSections()
        {
            string file = "<ASU v1.0>\n\nip=127.0.0.1\nport=18080\nuser=admin\npass=s3cret\n\nip=127.0.0.2\nuser=root\npass=toor\n" +
                "\nip=127.0.0.2\nuser=op\npass=pw\n\nip=127.0.0.3\nhttps=true\nuser=admin\npass=admin\n\nip=127.0.0.4\nport=18083\n";
            string path = TempFile(file);
            try
            {
                using (var window = new UpdaterMainWindow(new UpdaterConfig("Updater", "Updater", null, null)))
                {
                    // As Load IPs joins them: read the file, then list its units in the window.
                    var bar = new ProgressBar();
                    var cancel = new ManualResetEvent(false);
                    var ips = IPFile.ProcessIPsFile(path, bar, cancel);
                    Assert.Equal(4, window.AddMultipleIPs(ips, bar, cancel));

                    Assert.Equal(new[] { "127.0.0.1:18080", "127.0.0.2", "(s) 127.0.0.3", "127.0.0.4:18083" },
                        window.sw.Items.Cast<ListViewItem>().Select(row => row.SubItems[1].Text));

                    // As Save IPs writes them.
                    var saved = new MemoryStream();
                    IPFile.WriteIPsFile(saved, window.Units.Keys(), "<ASU v1.0>");
                    // Writing back from window.Units gives the source lines again, so the merged
                    // host comes out as two sections once more.
                    Assert.Equal(Lines(file), Lines(Encoding.ASCII.GetString(saved.ToArray())));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ClosingTheWindowDuringAnUpdateAndAnsweringCancelKeepsItOpenAfterACancel()
        {
            // Holds the loopback unit's replies, so the update is still running when the window is
            // closed.
            var release = new ManualResetEvent(false);
            Settings.Default.UseLocalDirectory = false;
            // Points the firmware lookup at a new, empty temp folder; the loop below waits for the
            // NoFirmware state.
            Settings.Default.UserFirmwareDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
            try
            {
                // Each request blocks until release is set or 30 seconds pass, and gets null
                // either way.
                using (var unit = new LoopbackHttp((req, body) => release.WaitOne(30000) ? null : null))
                {
                    UpdaterMainWindow window = null;
                    // ShowOnItsOwnThread returns only after the form is shown, so window has been
                    // assigned by then.
                    var ui = ShowOnItsOwnThread(() => window = new UpdaterMainWindow(new UpdaterConfig("Updater", "Updater", null, null)));
                    // As Load IPs lists a unit from its own thread; once the firmware is looked for,
                    // the user presses Start.
                    window.AddMultipleIPs(Read("127.0.0.1:" + unit.Port), new ProgressBar(), new ManualResetEvent(false));
                    // Waits up to ten seconds for the firmware lookup to finish before Start is
                    // pressed.
                    for (int i = 0; i < 100 && window.CurrWindowState != UpdaterMainWindow.ButtonState.NoFirmware; i++)
                        Thread.Sleep(100);
                    window.Invoke(new Action(() => Click(window, "StartButton_Click")));
                    // Close is posted rather than sent, which leaves the test thread free to
                    // answer the alert it raises.
                    window.BeginInvoke(new Action(window.Close));
                    Answer("Cancel");
                    // Then the user presses Cancel, and the run ends.
                    window.Invoke(new Action(() => Click(window, "StartButton_Click")));
                    // Lets the held requests return, so the run can finish cancelling.
                    release.Set();

                    string status = null;
                    // Polls for up to 30 seconds and stops early if the UI thread has ended, which
                    // would mean the window closed.
                    for (int i = 0; i < 300 && ui.IsAlive && status != "Update cancelled."; i++)
                    {
                        Thread.Sleep(100);
                        status = (string)window.Invoke(new Func<string>(() => Field<Label>(window, "statusLabel").Text));
                    }
                    Assert.True(ui.IsAlive);
                    Assert.Equal("Update cancelled.", status);
                    window.Invoke(new Action(window.Close));
                    // With no update running, this close ends Application.Run, so the UI thread
                    // exits.
                    Assert.True(ui.Join(10000));
                }
            }
            finally
            {
                // Restores the firmware settings changed above.
                Settings.Default.Reset();
            }
        }

        [Fact]
        public void ClosingAddIpsWhileItAddsAndConfirmingClosesTheDialog()
        {
            IPEntry entry = null;
            // The dialog and its timer are built on the UI thread that runs them.
            var ui = ShowOnItsOwnThread(() =>
            {
                entry = new IPEntry();
                // As under the window, whose timer draws the status animations.
                var timer = new System.Windows.Forms.Timer { Interval = 250 };
                timer.Tick += GuiUpdater.ProcessSpinners;
                timer.Start();
                // An add that runs until it is cancelled.
                entry.AddMultipleIPs += (ips, bar, cancel) => cancel.WaitOne() ? 0 : 0;
                return entry;
            });
            entry.Invoke(new Action(() => Click(entry, "AddIPsButton_Click")));
            entry.BeginInvoke(new Action(entry.Close));
            Answer("OK");
            // The thread ends only if confirming really closed the dialog and ended its message
            // loop.
            Assert.True(ui.Join(10000));
        }

        [Fact]
        public void AsuSectionsGiveEachHostItsPortHttpsAndLogin()
        {
            // The second section spells its password key "password=" instead of "pass=", and the
            // third has no login.
            var ips = Read("<ASU v2.3>\n\nip=127.0.0.1\nport=18080\nuser=admin\npass=s3cret\n\n" +
                           "ip=127.0.0.2\nhttps=true\nuser=op\npassword=pw\n\nip=127.0.0.3\n");

            Assert.Equal(3, ips.Count);
            Assert.Equal(18080, ips[0].Key.Port);
            Assert.False(ips[0].Key.UseHTTPS);
            Assert.Equal("admin", ips[0].Value.Single().UserName);
            Assert.Equal("s3cret", ips[0].Value.Single().Password);
            // Without a port line, an HTTPS host gets 443 and a plain one gets 80.
            Assert.Equal(443, ips[1].Key.Port);
            Assert.True(ips[1].Key.UseHTTPS);
            Assert.Equal("pw", ips[1].Value.Single().Password);
            Assert.Equal(80, ips[2].Key.Port);
            Assert.Empty(ips[2].Value);
        }

        [Fact]
        public void AFileWithoutAnAsuHeaderIsOneHostPerLineOnPort80AndRepeatsAreMerged()
        {
            var ips = Read("127.0.0.1\n\n  127.0.0.2  \n127.0.0.1\n");

            Assert.Equal(new[] { "127.0.0.1", "127.0.0.2" }, ips.Select(ip => ip.Key.Host));
            Assert.All(ips, ip =>
            {
                Assert.Equal(80, ip.Key.Port);
                Assert.Empty(ip.Value);
            });
        }

        [Fact]
        public void AHostListedTwiceGetsBothLoginsAndKeepsItsFirstPort()
        {
            // No blank line separates these sections; the second ip= line still starts a new
            // section, as the two separate logins show.
            var ips = Read("<ASU v2.3>\nip=127.0.0.1\nport=18080\nuser=admin\npass=one\n" +
                           "ip=127.0.0.1\nport=18081\nuser=root\npass=two\n");

            var unit = Assert.Single(ips);
            // 18081 from the repeated section is ignored.
            Assert.Equal(18080, unit.Key.Port);
            Assert.Equal(new[] { "admin", "root" }, unit.Value.Select(c => c.UserName));
        }

        [Fact]
        public void ASectionWithOnlyAUserOrOnlyAPasswordIsDropped()
        {
            // The first two sections are dropped, one with only a user and one with only a
            // password, while the third, with both empty, keeps its host.
            var ips = Read("<ASU v2.3>\n\nip=127.0.0.1\nuser=admin\n\nip=127.0.0.2\npass=secret\n\n" +
                           "ip=127.0.0.3\nuser=\npass=\n");

            var unit = Assert.Single(ips);
            Assert.Equal("127.0.0.3", unit.Key.Host);
            // The empty login is a placeholder and is not kept.
            Assert.Empty(unit.Value);
        }

        [Fact]
        public void AMissingIpFileIsReportedByName()
        {
            // A random name ensures that no such file exists.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

            var e = Assert.Throws<IOException>(() => IPFile.ProcessIPsFile(path, new ProgressBar(), new ManualResetEvent(false)));
            Assert.Equal("Invalid file name: " + path, e.Message);
        }

        [Fact]
        public void SettingsOkReloadsFirmwareOnlyWhenTheFirmwareLocationChanged()
        {
            string folder = Path.GetTempPath();
            // Starts from the defaults, whatever an earlier test left behind.
            Settings.Default.Reset();
            try
            {
                int reloads = 0;
                using (var panel = new SettingsPanel(null))
                {
                    panel.FirmwareDirectoryChanged += () => reloads++;
                    // Switching to a user folder changes the firmware location, so OK fires one
                    // reload.
                    Field<RadioButton>(panel, "userDirectoryButton").Checked = true;
                    Field<TextBox>(panel, "directoryBox").Text = folder;
                    Click(panel, "OkButton_Click");
                }
                Assert.Equal(1, reloads);
                Assert.False(Settings.Default.UseLocalDirectory);
                Assert.Equal(folder, Settings.Default.UserFirmwareDirectory);

                // This panel changes only the HTTP port, while the saved location stays the same,
                // so no reload is expected.
                using (var panel = new SettingsPanel(null))
                {
                    panel.FirmwareDirectoryChanged += () => reloads++;
                    Field<NumericUpDown>(panel, "httpPort").Value = 8080;
                    Click(panel, "OkButton_Click");
                }
                Assert.Equal(1, reloads);
                Assert.Equal(8080, Settings.Default.DefaultHTTPPort);
                Assert.False(Settings.Default.UseLocalDirectory);
            }
            finally
            {
                Settings.Default.Reset();
            }
        }
    }
}
