using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorteVel.Collections.Generic;
using DorteVel.Exceptions;
using FenvaRex;
using FenvaRex.Devices;
using FenvaRex.Firmware;
using GALVITEC;
using GALVITEC.Controls;
using RenroTor;
using StandInDevice;
using Xunit;
using Xunit.Abstractions;
using static SollaVel.Tests.FirmwareTests;

// The update tests mostly wait out the code's fixed reboot countdowns, so their classes run side
// by side even on a machine with fewer cores.
[assembly: CollectionBehavior(MaxParallelThreads = 4)]

namespace SollaVel.Tests
{
    /// <summary>
    /// Runs updates as UpdaterMainWindow does (one unknown device a row, DetermineHwType,
    /// GetAllFirmware, AddFirmware, UpdateFirmware with the window's semaphore and cancel event)
    /// against stand-in units, every unit at once. Units with FTP or TFTP each get their own
    /// loopback address, as ports 21 and 69 are fixed.
    /// </summary>
    public abstract class StandInUpdates : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "updatetests-" + Guid.NewGuid().ToString("N"));
        private readonly ITestOutputHelper _output;

        protected StandInUpdates(ITestOutputHelper output)
        {
            _output = output;
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Dir, true);
        }

        protected static string BlackBird(string version)
        {
            return ";GM-1\r\n;" + version + "\r\n;BB100\r\n:0100000000FF" + "\r\n----ROSAS--\r\n" + "MPFS\0\0\0\0"
                + "\r\n----ROSAS--\r\n" + ";PIC-0\r\n";
        }

        /// <summary>
        /// One newer package for each of the five types the runs update.
        /// </summary>
        protected void PackagesOfEveryType()
        {
            WriteZip(Dir, "bb.zip", "firmware.bb1", BlackBird("1.3.0"));
            WriteZip(Dir, "digi.zip", "image.bin", Image(1024, 0, "@@@1.23@@@RSM_DPS@@@"));
            WriteZip(Dir, "em1.zip", "firmware.img", Image(1024, 0, "@@@1.49@@@EM8/GM1@@@"), "webdata.bin", Image(64, 0, "MPFS"));
            WriteZip(Dir, "em2.zip", "firmware.em2", Image(1024, 0, "@@@2.13@@@EM40/GM40@@@"), "webdata.bn2", "MPFS\0\0\0\0");
            OwlPackage("3.1.12", "3.1.12");
        }

        /// <summary>
        /// A public Owl package; the readme gives the package's version and the image carries the
        /// version of the build it is.
        /// </summary>
        protected void OwlPackage(string readmeVersion, string imageVersion)
        {
            WriteZip(Dir, "owl.zip", "firmware.pkg", Image(128, 0, "ODS", 3, DeadFace, 35, "2014-05-06", 66, "Version " + imageVersion),
                "readme.txt", "Version " + readmeVersion);
        }

        /// <summary>
        /// Starts one stand-in unit a "TYPE:ADDRESS[,options]" (each on a free HTTP port), lists the
        /// firmware folder, and updates every unit at once; the run is cancelled first if asked.
        /// </summary>
        private protected IList<(GDevice Device, bool Updated, Unit StandIn)> Run(bool cancelled, params string[] units)
        {
            var log = new ConcurrentQueue<string>();
            var args = units.Select(u =>
            {
                string[] typeAndRest = u.Split(new[] { ':' }, 2);
                return typeAndRest[0] + ":" + LoopbackHttp.FreePort() + "@" + typeAndRest[1];
            });
            try
            {
                using (var standIns = StandInDevices.Start(args, log: s => log.Enqueue(DateTime.Now.ToString("HH:mm:ss.fff ") + s)))
                {
                    FirmwareList firmware = FirmwareList.FindFirmware(new GuiUpdater(), new DirectoryInfo(Dir), 0, new Mutex());
                    var creds = new List<NetworkCredential> { new NetworkCredential("admin", "admin") };
                    var ips = standIns.Units
                        .Select(u => new SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>(
                            new NetworkLocation(u.Address.ToString(), (ulong)u.HttpPort), creds))
                        .ToList();
                    var activeUpdaters = new Semaphore(ips.Count, ips.Count);
                    var cancel = new ManualResetEvent(cancelled);
                    var runs = GDevice.Factory.CreateUnknownDeviceList(ips, 0, new DbListView())
                        .Select(row => Task.Factory.StartNew(() =>
                        {
                            GDevice unit = GDevice.Factory.DetermineHwType(row);
                            unit.AddFirmware(firmware.GetAllFirmware(unit));
                            return (unit, unit.UpdateFirmware(activeUpdaters, cancel));
                        }, TaskCreationOptions.LongRunning))
                        .ToArray();
                    Task.WaitAll(runs);

                    // Every update gave back the slot it took, whatever its end.
                    Assert.All(ips, _ => Assert.True(activeUpdaters.WaitOne(0)));
                    return runs.Select((r, i) => (r.Result.Item1, r.Result.Item2, standIns.Units[i])).ToList();
                }
            }
            finally
            {
                foreach (var line in log)
                {
                    _output.WriteLine(line);
                }
            }
        }

        private protected static string Row(GDevice unit)
        {
            return unit.HwType + " " + unit.Version + ": " + unit.ActivePrinter.Text;
        }
    }

    public class UpdateTests : StandInUpdates
    {
        public UpdateTests(ITestOutputHelper output) : base(output)
        {
        }

        [Fact]
        public void EveryTypeOfUnitTakesItsNewestFirmwareAndThenReportsItsVersion()
        {
            PackagesOfEveryType();

            var results = Run(false, "bb:127.0.55.1", "digi:127.0.55.2", "em1:127.0.55.3", "em2:127.0.55.4,sw=EM40/GM40", "owl:127.0.55.1");

            Assert.Equal(new[]
                {
                    "BlackBird v1.3.0: OK.  New version: v1.3.0.",
                    "Digi v1.23: OK.  New version: v1.23.",
                    "EM v1.49: OK.  New version: v1.49.",
                    "EM v2.13: OK.  New version: v2.13.",
                    "Owl v3.1.12: OK.  New version: v3.1.12.",
                },
                results.Select(r => Row(r.Device)));
            Assert.All(results, r => Assert.True(r.Updated));
            // The v2 unit was given the OEM data of its own model.
            Assert.Equal("EM40/GM40", results[3].StandIn.SwType);
            Assert.Equal("oemdata.bin", results[3].StandIn.Uploads.Last().FileName);
        }
    }

    public class UpdateVersionCheckTests : StandInUpdates
    {
        public UpdateVersionCheckTests(ITestOutputHelper output) : base(output)
        {
        }

        [Fact]
        public void AUnitStillReportingItsOldVersionAfterTheUploadFailsTheUpdate()
        {
            // The readme says 3.1.12, but the image is the 3.0.5 build the unit already runs.
            OwlPackage("3.1.12", "3.0.5");

            var result = Run(false, "owl:127.0.56.1").Single();

            Assert.False(result.Updated);
            Assert.Equal("Owl v3.0.5: Failed version check.", Row(result.Device));
            Assert.Equal("firmware.pkg", result.StandIn.Uploads.Single().FileName);
        }
    }

    public class UpdateBranchTests : StandInUpdates
    {
        public UpdateBranchTests(ITestOutputHelper output) : base(output)
        {
        }

        [Fact]
        public void AnUploadTheUnitDoesNotReportAsSuccessfulFailsTheUpdate()
        {
            // The unit takes the firmware but refuses web data that is no MPFS image.
            WriteZip(Dir, "em2.zip", "firmware.em2", Image(1024, 0, "@@@2.13@@@EM8/GM1@@@"), "webdata.bn2", Image(64));

            var result = Run(false, "em2:127.0.57.4").Single();

            Assert.False(result.Updated);
            Assert.Equal("EM v2.12: Failed: Failed: Incompatible images.", Row(result.Device));
            Assert.Equal(new[] { "firmware.em2", "webdata.bn2" }, result.StandIn.Uploads.Select(u => u.FileName));
        }

        [Fact]
        public void ABlackBirdBelow110TakesItsFirmwareAndWebDataInTwoSteps()
        {
            WriteZip(Dir, "bb.zip", "firmware.bb1", BlackBird("1.3.0"));

            var result = Run(false, "bb:127.0.57.1,ver=1.0.5").Single();

            Assert.True(result.Updated, result.Device.ActivePrinter.Text);
            Assert.Equal("BlackBird v1.3.0: OK.  New version: v1.3.0.", Row(result.Device));
            // The program part alone, then the web data part as it stands in the package.
            Assert.Equal(new[] { ";GM-1\r\n;1.3.0\r\n;BB100\r\n:0100000000FF", "MPFS\0\0\0\0" },
                result.StandIn.Uploads.Select(u => Encoding.ASCII.GetString(u.Data)));
        }

        [Fact]
        public void ACancelledRunUploadsNothing()
        {
            PackagesOfEveryType();

            var results = Run(true, "bb:127.0.58.1", "digi:127.0.58.2", "em1:127.0.58.3", "em2:127.0.58.4,sw=EM40/GM40", "owl:127.0.58.1");

            Assert.Equal(new[] { "BlackBird v1.2.3: By user.", "Digi v1.22: By user.", "EM v1.48: By user.", "EM v2.12: By user.", "Owl v3.0.5: By user." },
                results.Select(r => Row(r.Device)));
            Assert.All(results, r => Assert.False(r.Updated));
            Assert.All(results, r => Assert.Empty(r.StandIn.Uploads));
        }
    }

    public class ConversionTests : StandInUpdates
    {
        public ConversionTests(ITestOutputHelper output) : base(output)
        {
        }

        [Fact]
        public void AFailedConversionThrowsAndGivesBackTheSlotItWasHanded()
        {
            // The EM unit refuses web data that is no MPFS image; the Quetzal image has no version text.
            string em2 = WriteZip(Dir, "em2.zip", "firmware.em2", Image(1024, 0, "@@@2.13@@@EM8/GM1@@@"), "webdata.bn2", Image(64));
            string qtz = WriteZip(Dir, "qtz.zip", "firmware.pkg", OwlImage, "readme.txt", "Version 4.1.0");
            using (var standIns = StandInDevices.Start(new[] { "em2:" + LoopbackHttp.FreePort() + "@127.0.57.5", "qtz:" + LoopbackHttp.FreePort() + "@127.0.57.6" }, log: _ => { }))
            {
                var units = standIns.Units.Select(u => GDevice.Factory.DetermineHwType(new GDevice(new NetworkLocation(u.Address.ToString(), (ulong)u.HttpPort),
                    new GuiUpdater(), new[] { new NetworkCredential("admin", "admin") }))).ToList();
                var slot = new Semaphore(0, 1);

                Assert.Throws<CancelledException>(() => units[0].ConvertFirmware(new EMFirmware(em2), slot, new ManualResetEvent(true)));
                Assert.True(slot.WaitOne(0));
                Assert.ThrowsAny<Exception>(() => units[0].ConvertFirmware(new EMFirmware(em2), slot, null));
                Assert.True(slot.WaitOne(0));

                Assert.Throws<FenvaRexException>(() => units[1].ConvertFirmware(new QuetzalFirmware(qtz), null, null));
            }
        }
    }

    public class PicUpdateTests
    {
        [Fact]
        public void AnOwlPicVersionMissingAfterTheFirstRefreshIsReadAgain()
        {
            int readsAfterUpload = -1;
            Func<string, string> dataXml = pversion => "<server name=\"Owl\" console-id=\"chh\" product-version=\"3.1.12\"" + pversion
                + "><devices><device index=\"0\" available=\"1\" type=\"ODS-EC\" name=\"EC\"></device></devices></server>";
            using (var server = new LoopbackHttp((req, body) =>
            {
                if (req.Url.AbsolutePath == "/pic_upload")
                {
                    readsAfterUpload = 0;
                    return "<html>\r\nDONE\r\n</html>";
                }

                // After the upload the unit reports its PIC version only from the second attempt's refresh on.
                return req.Url.AbsolutePath != "/data.xml" ? "<html></html>"
                    : dataXml(readsAfterUpload < 0 ? " pversion=\"4.50\"" : ++readsAfterUpload <= 3 ? "" : " pversion=\"5.00\"");
            }))
            {
                var owl = GDevice.Factory.DetermineHwType(new GDevice(new NetworkLocation("127.0.0.1", (ulong)server.Port), new GuiUpdater(), null));

                Assert.Equal(PicUpdateStatus.Ok, owl.UpdatePIC(0));
            }
        }
    }
}
