using System.Collections.Generic;
using System.Linq;
using System.Net;
using DorteVel;
using DorteVel.Collections.Generic;
using FenvaRex.Devices;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using Xunit;

namespace SollaVel.Tests
{
    public class DeviceFactoryTests
    {
        /// <summary>
        /// Answers /data.xml with dataXml and /fw.bin with fwBin, and any other path with an empty
        /// HTML page; callers dispose the server through using.
        /// </summary>
        private static LoopbackHttp Unit(string dataXml, string fwBin = "")
        {
            return new LoopbackHttp((req, body) =>
                req.Url.AbsolutePath == "/data.xml" ? dataXml : req.Url.AbsolutePath == "/fw.bin" ? fwBin : "<html></html>");
        }

        [Fact]
        public void DetermineHwTypeBuildsTheDeviceItsConsoleIdNamesOnTheSameRowAndCredentials()
        {
            // The BB unit's fw.bin answers "GM" and its data.xml names type BB100; these are the
            // OEM and SwType asserted below.
            using (var bb = Unit("<server name=\"BB Test\" console-id=\"bb100\" version=\"1.2.3\" mac-address=\"00:11:22:33:44:01\">"
                                 + "<devices><device index=\"0\" name=\"Main\" type=\"BB100\" available=\"1\"></device></devices></server>", "GM"))
            using (var owl = Unit("<server name=\"Owl Test\" console-id=\"chh\" product-version=\"3.0.5\" version=\"3.0\"/>"))
            using (var other = Unit("<server name=\"Other\" console-id=\"xyz\" version=\"1.0\"/>"))
            {
                var creds = new List<NetworkCredential> { new NetworkCredential("user", "pass") };
                // The fourth port comes from FreePort with no server behind it, so units[3] cannot
                // answer; all four rows share one credential list instance.
                var ips = new[] { bb.Port, owl.Port, other.Port, LoopbackHttp.FreePort() }
                    .Select(port => new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(
                        new NetworkLocation("127.0.0.1", (ulong)port), creds))
                    .ToList();

                // As UpdaterMainWindow: one unknown device a row, then each one typed in turn.
                var units = GDevice.Factory.CreateUnknownDeviceList(ips, 0, new DbListView()).ToList();

                var bbDevice = Assert.IsType<BBDevice>(GDevice.Factory.DetermineHwType(units[0]));
                Assert.Equal(new[] { "GM", "BB100" }, new[] { bbDevice.OEM, bbDevice.SwType });
                Assert.Equal(new VersionNumber("1.2.3", false), bbDevice.Version);

                // The Owl data carries both version 3.0 and product-version 3.0.5, and the
                // expected version is 3.0.5.
                var owlDevice = Assert.IsType<OwlDevice>(GDevice.Factory.DetermineHwType(units[1]));
                Assert.Equal(new VersionNumber("3.0.5", false), owlDevice.Version);

                // The typed device must keep the row's own Address and ActivePrinter objects by
                // reference, carry the row's credentials and be marked alive over HTTP.
                foreach (var pair in new[] { new { Unit = units[0], Device = (GDevice)bbDevice }, new { Unit = units[1], Device = (GDevice)owlDevice } })
                {
                    Assert.Same(pair.Unit.Address, pair.Device.Address);
                    Assert.Same(pair.Unit.ActivePrinter, pair.Device.ActivePrinter);
                    Assert.Equal(creds, pair.Device.Credentials);
                    Assert.True(pair.Device.HttpAlive);
                }

                // Each row needs its own ActivePrinter instance, or typing one row would show
                // through on the other.
                Assert.NotSame(units[0].ActivePrinter, units[1].ActivePrinter);

                // An unknown console-id leaves the plain device, now holding the unit's data.
                Assert.Same(units[2], GDevice.Factory.DetermineHwType(units[2]));
                // The plain device stays HwType Unknown yet holds the fetched data.xml, read back
                // here through XmlData[-1].
                Assert.Equal(HardwareType.Unknown, units[2].HwType);
                Assert.Equal("xyz", units[2].XmlData[-1].Attributes["console-id"].Value);

                // A unit that does not answer fails with the HTTP error UpdateUnitData raises.
                Assert.Throws<HTTP.HTTPException>(() => GDevice.Factory.DetermineHwType(units[3]));
            }
        }

        [Fact]
        public void WaitingForAUnitWhoseDataNeverParsesEndsInFalse()
        {
            using (var unit = Unit("not xml <"))
            {
                // The credentials are null and every path answers "not xml <", so the unit's data
                // can never be parsed.
                var device = new GDevice(new NetworkLocation("127.0.0.1", (ulong)unit.Port), new GuiUpdater(), null);

                // The wait must end and return false rather than hang or throw.
                Assert.False(device.WaitForDevicePresence(-1, 1, 1));
            }
        }
    }
}
