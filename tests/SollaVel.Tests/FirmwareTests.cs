/*
 * Builds firmware packages as zip files in a per-test temporary directory and checks how
 * FirmwareList and the firmware classes read them: scanning, filing by OEM and model, picking the
 * newest build for a unit, copying, equality and the two zip size layouts. Zip and WriteZip write
 * entries with their sizes known in advance. Image builds NUL-padded byte images with text or
 * bytes at chosen offsets. WriteEmPackages lays down the three EM packages that several tests
 * share. xUnit creates a new instance for each test, so the constructor makes the directory and
 * Dispose deletes it with everything inside.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using DorteVel;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using FenvaRex.Firmware;
using GALVITEC;
using ICSharpCode.SharpZipLib.Zip;
using RenroTor;
using Xunit;

namespace SollaVel.Tests
{
    public class FirmwareTests : IDisposable
    {
        /// <summary>
        /// The GUID suffix gives each test instance its own directory, so tests running side by
        /// side never see each other's packages.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fwtests-" + Guid.NewGuid().ToString("N"));

        public FirmwareTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// Writes a zip to a file; the sizes are set before each entry, so they stand in the
        /// local headers as FirmwareList's readers need.
        /// </summary>
        private string Zip(string name, params object[] nameThenData)
        {
            return WriteZip(_dir, name, nameThenData);
        }

        /// <summary>
        /// nameThenData alternates an entry name and its contents, given as byte[] or as a string
        /// written in ASCII; ("a.txt", "hi") writes one 2-byte entry. Creating the parent directory
        /// lets names such as factory/owl.zip work.
        /// </summary>
        internal static string WriteZip(string dir, string name, params object[] nameThenData)
        {
            string path = Path.Combine(dir, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            using (var zos = new ZipOutputStream(new FileStream(path, FileMode.Create)))
            {
                for (int i = 0; i < nameThenData.Length; i += 2)
                {
                    byte[] data = nameThenData[i + 1] as byte[] ?? Encoding.ASCII.GetBytes((string)nameThenData[i + 1]);
                    // The size is set before the data, unlike in ZipWithDataDescriptors, which
                    // covers the layout without it.
                    zos.PutNextEntry(new ZipEntry((string)nameThenData[i]) { Size = data.Length });
                    zos.Write(data, 0, data.Length);
                    zos.CloseEntry();
                }
            }
            return path;
        }

        /// <summary>
        /// The given bytes at the given offsets, NUL-padded to length.
        /// </summary>
        internal static byte[] Image(int length, params object[] offsetThenData)
        {
            var image = new byte[length];
            // offsetThenData alternates an int offset and data. For OwlImage, Image(66, 0, "ODS",
            // 3, DeadFace, 35, date) puts ODS at 0 to 2, the four bytes at 3 to 6, the
            // 10-character date at 35 to 44 and zeros elsewhere. Array.Copy throws if data runs
            // past length.
            for (int i = 0; i < offsetThenData.Length; i += 2)
            {
                byte[] data = offsetThenData[i + 1] as byte[] ?? Encoding.ASCII.GetBytes((string)offsetThenData[i + 1]);
                Array.Copy(data, 0, image, (int)offsetThenData[i], data.Length);
            }
            return image;
        }

        /// <summary>
        /// Placed at offset 3 of OwlImage and at offset 0 of the factory package's flash file.
        /// </summary>
        internal static readonly byte[] DeadFace = { 0xDE, 0xAD, 0xFA, 0xCE };

        /// <summary>
        /// A public Owl image, which takes its version from the package's readme.
        /// </summary>
        internal static readonly byte[] OwlImage = Image(66, 0, "ODS", 3, DeadFace, 35, "2014-05-06");

        /// <summary>
        /// A BlackBird 2.10.3 image for BB100 units of OEM GM, with its web data.
        /// </summary>
        private const string BlackBirdImage = ";GM-1\r\n;2.10.3\r\n;BB100\r\n:0100000000FF" + "\r\n----ROSAS--\r\n" + "MPFS\0\0\0\0";

        private void WriteEmPackages()
        {
            // Two packages for model EM8/GM1, a v1 (firmware.img, webdata.bin) and a v2
            // (firmware.em2, webdata.bn2), plus a v2 whose header names only OEM GM with
            // webdata_gm.bn2; the scan test shows where each is filed.
            Zip("em1.zip", "firmware.img", Image(1024, 0, "@@@1.48@@@EM8/GM1@@@"), "webdata.bin", Image(64));
            Zip("em2.zip", "firmware.em2", Image(1024, 0, "@@@2.13@@@EM8/GM1@@@"), "webdata.bn2", "MPFS\0\0\0\0");
            Zip("em2-oem.zip", "firmware.em2", Image(1024, 0, "@@@2.12@@@GM@@@"), "webdata_gm.bn2", "MPFS\0\0\0\0");
        }

        private FirmwareList Scan()
        {
            // Each call rescans the whole directory, so packages written after an earlier scan are
            // found, as the DPS test relies on.
            return FirmwareList.FindFirmware(new GuiUpdater(), new DirectoryInfo(_dir), -1, new Mutex());
        }

        [Fact]
        public void ScanLoadsEveryKindOfPackageAndListsABrokenZipAsSkipped()
        {
            Zip("digi.zip", "image.bin", Image(1024, 0, "@@@1.23@@@RSM_DPS@@@"));
            Zip("owl.zip", "firmware.pkg", OwlImage, "readme.txt", "Version 1.4.12");
            // Under the factory subdirectory this package is expected to list as version 1.4.13
            // from oeminfo.txt, marked Factory.
            Zip("factory/owl.zip", "oeminfo.txt", "ODS Release 1.4.13", "release.elf.bin.pkg", "OWL_MAJICK",
                "flashfile.bin", Image(63, 0, DeadFace, 32, "2014-05-07"));
            Zip("bb.zip", "firmware.bb1", BlackBirdImage
                + "\r\n----ROSAS--\r\n" + ";PIC-0\r\n");
            WriteEmPackages();
            // Not a zip archive: the scan must not fail, and the file must appear in SkippedFiles
            // instead.
            File.WriteAllText(Path.Combine(_dir, "broken.zip"), "this is not a zip archive");

            FirmwareList list = Scan();

            Assert.Equal("RSM_DPS v1.23", list.DigiFirmware["RSM_DPS"].Single().ToString());
            Assert.Equal(new[] { "ODS v1.4.12", "ODS v1.4.13 (Factory)" }, list.OwlFirmware["ODS"].Select(f => f.ToString()));
            Assert.Equal("GM BB100 v2.10.3", list.BlackBirdFirmware["GM"]["BB100"].Single().ToString());

            // v1 and the single-model v2 are filed under their own model; the OEM-wide v2 is
            // copied to every GM model and not filed under "GM" itself.
            Assert.Equal(new[] { "EM8/GM1 v1.48", "EM8/GM1 v2.12", "EM8/GM1 v2.13" },
                list.EMFirmware["GM"]["EM8/GM1"].Select(f => f.ToString()));
            Assert.Equal("EM40/GM40 v2.12", list.EMFirmware["GM"]["EM40/GM40"].Single().ToString());
            Assert.False(list.EMFirmware["GM"].ContainsKey("GM"));
            // Index 2 is v2.13, the third in the order asserted above.
            var v2 = (EMFirmware)list.EMFirmware["GM"]["EM8/GM1"][2];
            Assert.StartsWith("@@@2.13@@@EM8/GM1@@@", Encoding.ASCII.GetString(v2.GetFirmwareImage()));
            Assert.Equal("MPFS", Encoding.ASCII.GetString(((EMFirmware)list.EMFirmware["GM"]["EM40/GM40"][0]).GetWebdataImage(), 0, 4));

            Assert.Equal("broken.zip", list.SkippedFiles.Single().Key.Name);
        }

        [Fact]
        public void AnEntryReadFromAnOffsetWithNoLimitIsTheRestOfTheEntry()
        {
            string zip = Zip("part.zip", "firmware.bb1", "0123456789");

            // Ten bytes read from offset 6 with limit -1 leave bytes 6 to 9, which is "6789".
            Assert.Equal("6789", Encoding.ASCII.GetString(IO.ReadFileFromZip(zip, new ZipEntry("firmware.bb1"), -1, 6)));
        }

        /// <summary>
        /// The unit is typed the way the program does it: DeviceFactory reads data.xml.
        /// </summary>
        private static GDevice EmUnit(string name, string version)
        {
            // console-id em2 leads DeviceFactory to type the unit as EM, and the name attribute
            // gives its model.
            string xml = "<server name=\"" + name + "\" console-id=\"em2\" version=\"" + version
                + "\" bootldr-rev=\"1\" mac-address=\"00:11:22:33:44:05\"/>";
            using (var server = new LoopbackHttp((req, body) => req.Url.AbsolutePath.EndsWith("data.xml") ? xml : "<html></html>"))
            {
                // Typing happens before the server is disposed, so the returned unit already holds
                // the fetched data.
                return GDevice.Factory.DetermineHwType(new GDevice(new NetworkLocation("127.0.0.1", (ulong)server.Port),
                    new GuiUpdater(), new List<NetworkCredential>()));
            }
        }

        [Fact]
        public void AUnitGetsTheNewestFirmwareOfItsModel()
        {
            WriteEmPackages();
            GDevice unit = EmUnit("EM8/GM1", "2.12");

            // The unit runs 2.12, and its model has v1.48, v2.12 and v2.13 on offer; the newest is
            // v2.13, whether or not it is already installed.
            unit.AddFirmware(Scan().GetAllFirmware(unit));

            Assert.Equal("GM", unit.OEM);
            Assert.Equal("EM8/GM1 v2.13", FirmwareList.GetNewestFirmware(unit.AvailableFirmware).ToString());
        }

        [Fact]
        public void ADpsUnitIsOfferedTheZalbezoFirmwareOfItsLayoutUnlessItsOwnIsNewer()
        {
            WriteEmPackages();
            FirmwareList list = Scan();

            // With no DPS package on disk, a DPS unit of model EM8/DPS1 is offered the EM8/GM1
            // v2.13 package.
            Assert.Equal("EM8/GM1 v2.13", FirmwareList.GetNewestFirmware(list.GetAllFirmware("DPS", "EM8/DPS1", HardwareType.EM)).ToString());

            // Once a DPS package of version 2.14 exists, the rescan prefers it over the EM8/GM1
            // v2.13 package.
            Zip("dps.zip", "firmware.em2", Image(1024, 0, "@@@2.14@@@EM8/DPS1@@@"), "webdata.bn2", "MPFS\0\0\0\0");
            list = Scan();

            Assert.Equal("EM8/DPS1 v2.14", FirmwareList.GetNewestFirmware(list.GetAllFirmware("DPS", "EM8/DPS1", HardwareType.EM)).ToString());
        }

        [Fact]
        public void AModelWithoutFirmwareGetsNone()
        {
            WriteEmPackages();

            // No package fits PVQ model EM8/PVQ3-AB, and GetAllFirmware throws ArgumentException
            // rather than returning an empty list.
            Assert.Throws<ArgumentException>(() => Scan().GetAllFirmware("PVQ", "EM8/PVQ3-AB", HardwareType.EM));
        }

        /// <summary>
        /// One loaded package of each kind: BlackBird, Digi, public Owl, public Quetzal, EM.
        /// </summary>
        private IFirmware[] OnePackageOfEachKind()
        {
            WriteEmPackages();
            // One zip feeds both OwlFirmware and QuetzalFirmware; em1.zip comes from
            // WriteEmPackages.
            string owlOrQuetzal = Zip("owl.zip", "firmware.pkg", OwlImage, "readme.txt", "Version 1.4.12");
            return new IFirmware[]
            {
                new BBFirmware(Zip("bb.zip", "firmware.bb1", BlackBirdImage)),
                new DigiFirmware(Zip("digi.zip", "image.bin", Image(1024, 0, "@@@1.23@@@RSM_DPS@@@"))),
                new OwlFirmware(owlOrQuetzal), new QuetzalFirmware(owlOrQuetzal), new EMFirmware(Path.Combine(_dir, "em1.zip")),
            };
        }

        [Fact]
        public void ACopyOfAPackageReportsWhatTheOriginalDoes()
        {
            var fws = OnePackageOfEachKind();
            var bb = (BBFirmware)fws[0];
            var owl = (OwlFirmware)fws[2];

            // Each copy constructor must keep the OEM (GM, DPS, ODS, ODS), and the BB copy must
            // give the same image bytes as its source.
            Assert.Equal(new[] { "GM", "DPS", "ODS", "ODS" },
                new IFirmware[] { new BBFirmware(bb), new DigiFirmware((DigiFirmware)fws[1]), new OwlFirmware(owl), new QuetzalFirmware((QuetzalFirmware)fws[3]) }.Select(f => f.OEM));
            Assert.Equal(bb.GetFirmwareImage(), new BBFirmware(bb).GetFirmwareImage());
            Assert.Equal("2014-05-06", new OwlFirmware(owl).BuildDate);
        }

        [Fact]
        public void APackageEqualsNeitherNullNorAPackageOfAnotherKind()
        {
            var fws = OnePackageOfEachKind();

            // Each package must equal only itself in the set, so Owl and Quetzal built from the
            // same owl.zip still differ.
            Assert.All(fws, f => Assert.Equal(new[] { f }, fws.Where(other => f.Equals(other))));
            Assert.All(fws, f => Assert.False(f.Equals(null)));
        }

        [Fact]
        public void APackageWhoseSizesStandInDataDescriptorsLoadsAndGivesItsImage()
        {
            // Same contents as the other tests, but with every size written after its entry's
            // data.
            string owl = ZipWithDataDescriptors("owl.zip", "firmware.pkg", OwlImage, "readme.txt", "Version 1.4.12");
            string bb = ZipWithDataDescriptors("bb.zip", "firmware.bb1", BlackBirdImage);

            Assert.Equal("ODS v1.4.12", new OwlFirmware(owl).ToString());
            Assert.Equal("ODS v1.4.12", new QuetzalFirmware(owl).ToString());
            Assert.Equal(OwlImage, new OwlFirmware(owl).GetFirmwareImage());
            Assert.Equal("MPFS\0\0\0\0", Encoding.ASCII.GetString(new BBFirmware(bb).GetWebdataImage()));
        }

        /// <summary>
        /// No Size is set and CloseEntry is not called per entry; disposing the writer finishes the
        /// archive, and MemoryStream.ToArray still works after the stream is closed.
        /// </summary>
        private string ZipWithDataDescriptors(string name, params object[] nameThenData)
        {
            // A stream that cannot seek makes the writer put every size after the entry's data.
            var unseekable = new Unseekable();
            using (var zos = new ZipOutputStream(unseekable))
            {
                for (int i = 0; i < nameThenData.Length; i += 2)
                {
                    byte[] data = nameThenData[i + 1] as byte[] ?? Encoding.ASCII.GetBytes((string)nameThenData[i + 1]);
                    zos.PutNextEntry(new ZipEntry((string)nameThenData[i]));
                    zos.Write(data, 0, data.Length);
                }
            }
            string path = Path.Combine(_dir, name);
            File.WriteAllBytes(path, unseekable.ToArray());
            return path;
        }

        /// <summary>
        /// Only CanSeek changes, and the bytes still collect in memory for ToArray.
        /// </summary>
        private sealed class Unseekable : MemoryStream
        {
            public override bool CanSeek
            {
                get { return false; }
            }
        }

        [Fact]
        public void ThePicFileOfThe6621DeltaBootloaderTakesTheSlowPath()
        {
            string path = Path.Combine(_dir, "pic.hex");
            // The header names model MdHA; the loader keys it as MDHA, and its single entry must
            // be flagged as a slow bootloader.
            File.WriteAllText(path, ";PIC-1\r\n;MdHA 6.04\r\n:0100000000FF\r\n");

            Assert.True(PicFirmware.LoadFromFile(path)["MDHA"].Values.Single().IsSlowBootloader);
        }

        [Fact]
        public void ADm48ModelFindsItsLayout()
        {
            // Under FirmwareList.DmOem a DM48 model resolves to its own name, and the EM40 name
            // with the same suffix is not among that OEM's firmware.
            Assert.Equal("DM48/GDM27-6CM", MeterLayout.GetEMOEMData("DM48/GDM27-6CM", FirmwareList.DmOem).FirmwareName);
            Assert.DoesNotContain("EM40/GM27-6CM", MeterLayout.GetAvailableOEMFirmware(FirmwareList.DmOem));
        }

        [Fact]
        public void TheOemIsTheLettersStartingTheModelName()
        {
            // The cases below show the OEM taken from the letters after the slash up to the digit:
            // DM16/GDM1 gives GDM, and EM8/PVQ3-AB gives PVQ with the full name kept. A bare GM is
            // its own OEM, and lower-case em_std throws FormatException.
            Assert.Equal("GDM", EMFirmware.ParseOEMandSWType("DM16/GDM1").OEM);
            Assert.Equal("PVQ", EMFirmware.ParseOEMandSWType("EM8/PVQ3-AB").OEM);
            Assert.Equal("EM8/PVQ3-AB", EMFirmware.ParseOEMandSWType("EM8/PVQ3-AB").FirmwareName);
            Assert.Equal("GM", EMFirmware.ParseOEMandSWType("GM").OEM);
            Assert.Throws<FormatException>(() => EMFirmware.ParseOEMandSWType("em_std"));
        }
    }
}
