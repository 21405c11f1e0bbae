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
using RenroTor;
using Updater;
using Updater.Properties;
using Xunit;

namespace SollaVel.Tests
{
    public class UpdaterTests
    {
        private static string TempFile(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text, Encoding.ASCII);
            return path;
        }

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

        private static string[] Lines(string text)
        {
            return text.Replace("\r\n", "\n").TrimEnd('\n').Split('\n');
        }

        private static T Field<T>(object form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        private static void Click(object form, string handler)
        {
            form.GetType().GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty });
        }

        [Fact]
        public void AnIpFileLoadsIntoTheWindowListAndSavesBackAsTheSameSections()
        {
            string file = "<ASU v1.0>\n\nip=127.0.0.1\nport=18080\nuser=admin\npass=s3cret\n\nip=127.0.0.2\nuser=root\npass=toor\n" +
                "\nip=127.0.0.2\nuser=op\npass=pw\n";
            string path = TempFile(file);
            try
            {
                using (var window = new UpdaterMainWindow(new UpdaterConfig("Updater", "Updater", null, null)))
                {
                    // As Load IPs joins them: read the file, then list its units in the window.
                    var bar = new ProgressBar();
                    var cancel = new ManualResetEvent(false);
                    var ips = IPFile.ProcessIPsFile(path, bar, cancel);
                    Assert.Equal(2, window.AddMultipleIPs(ips, bar, cancel));

                    Assert.Equal(new[] { "127.0.0.1:18080", "127.0.0.2" },
                        window.sw.Items.Cast<ListViewItem>().Select(row => row.SubItems[1].Text));

                    // As Save IPs writes them.
                    var saved = new MemoryStream();
                    IPFile.WriteIPsFile(saved, window.Units.Keys(), "<ASU v1.0>");
                    Assert.Equal(Lines(file), Lines(Encoding.ASCII.GetString(saved.ToArray())));
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void AsuSectionsGiveEachHostItsPortHttpsAndLogin()
        {
            var ips = Read("<ASU v2.3>\n\nip=127.0.0.1\nport=18080\nuser=admin\npass=s3cret\n\n" +
                           "ip=127.0.0.2\nhttps=true\nuser=op\npassword=pw\n\nip=127.0.0.3\n");

            Assert.Equal(3, ips.Count);
            Assert.Equal(18080, ips[0].Key.Port);
            Assert.False(ips[0].Key.UseHTTPS);
            Assert.Equal("admin", ips[0].Value.Single().UserName);
            Assert.Equal("s3cret", ips[0].Value.Single().Password);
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
            var ips = Read("<ASU v2.3>\nip=127.0.0.1\nport=18080\nuser=admin\npass=one\n" +
                           "ip=127.0.0.1\nport=18081\nuser=root\npass=two\n");

            var unit = Assert.Single(ips);
            Assert.Equal(18080, unit.Key.Port);
            Assert.Equal(new[] { "admin", "root" }, unit.Value.Select(c => c.UserName));
        }

        [Fact]
        public void ASectionWithOnlyAUserOrOnlyAPasswordIsDropped()
        {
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
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");

            var e = Assert.Throws<IOException>(() => IPFile.ProcessIPsFile(path, new ProgressBar(), new ManualResetEvent(false)));
            Assert.Equal("Invalid file name: " + path, e.Message);
        }

        [Fact]
        public void SettingsOkReloadsFirmwareOnlyWhenTheFirmwareLocationChanged()
        {
            string folder = Path.GetTempPath();
            Settings.Default.Reset();
            try
            {
                int reloads = 0;
                using (var panel = new SettingsPanel(null))
                {
                    panel.FirmwareDirectoryChanged += () => reloads++;
                    Field<RadioButton>(panel, "userDirectoryButton").Checked = true;
                    Field<TextBox>(panel, "directoryBox").Text = folder;
                    Click(panel, "OkButton_Click");
                }
                Assert.Equal(1, reloads);
                Assert.False(Settings.Default.UseLocalDirectory);
                Assert.Equal(folder, Settings.Default.UserFirmwareDirectory);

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
