using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
    /// <summary>
    /// An EM firmware package read from a zip archive: a firmware image (firmware.img for v1,
    /// firmware.em2 for v2) and a web data image (webdata.bin for v1, webdata*.bn2 for v2).
    /// Instances are ordered by SwType, then Version, then CreateDate, and equality means that
    /// ordering returns 0.
    /// </summary>
    internal class EMFirmware : IFirmware, IComparable, IComparable<EMFirmware>, IEquatable<EMFirmware>
    {
        /// <summary>
        /// The OEM code and firmware name read from a software type such as "EM8/GM1" (OEM "GM")
        /// or a bare OEM code such as "GM". FirmwareName is the whole software type.
        /// </summary>
        public class EMFirmwareInfo
        {
            public string OEM;
            public string FirmwareName;
        }

        #region private members

        /// <summary>
        /// The version tag must lie wholly within this many bytes at the start of the firmware image.
        /// </summary>
        private const int TagLocationLimit = 1024;

        private readonly object _firmwareFileLock = new object();
        private readonly ZipEntry _firmwareFileEntry;
        private byte[] _firmwareFileBytes;

        private readonly object _webdataFileLock = new object();
        private readonly ZipEntry _webdataFileEntry;
        private byte[] _webdataFileBytes;

        /// <summary>
        /// A DPS unit converts to the Zalbezo model with the same layout.
        /// </summary>
        private static IDictionary<string, string> InitConversions()
        {
            return new ReadOnlyDictionary<string, string>(new Dictionary<string, string>
                                            {
                                              {"EM8/DPS1", "EM8/GM1"},
                                              {"EM8/DPS1-63", "EM8/GM1-120"},
                                              {"EM8/DPS2", "EM8/GM2-14"},
                                              {"EM8/DPS3", "EM8/GM3"},
                                              {"EM8/DPS4", "EM8/GM4"},
                                              {"EM8/DPS4-63", "EM8/GM4-120"},
                                              {"EM8/DPS4P", "EM8/GM4P"},
                                              {"EM8/DPS5", "EM8/GM5"},
                                              {"EM8/DPS5-63", "EM8/GM5-120"},
                                              {"EM8/DPS6", "EM8/GM6"},
                                              {"EM8/DPS7", "EM8/GM7D"},
                                              {"EM8/DPS8", "EM8/GM8D"},
                                              {"EM40/DPS13", "EM40/GM13D"},
                                              {"EM40/DPS17", "EM40/GM17D"},
                                              {"EM40/DPS18", "EM40/GM18D"},
                                              {"EM40/DPS21", "EM40/GM21D"},
                                              {"EM40/DPS25", "EM40/GM25D"},
                                            });
        }

        /// <summary>
        /// Built once per process and shared by every instance through OEMConversions.
        /// </summary>
        private static readonly IDictionary<string, string> FirmwareConversions = InitConversions();

        #endregion

        /// <summary>
        /// A copy of an OEM-wide package for one model of that OEM. It shares the zip entries and
        /// cached images with its source.
        /// </summary>
        internal EMFirmware(EMFirmware fw, MeterLayout layout)
        {
            SwType = layout.FirmwareName;
            OEM = fw.OEM;
            CreateDate = fw.CreateDate;
            Version = new VersionNumber(fw.Version);
            FirmwarePackageFile = fw.FirmwarePackageFile;
            _firmwareFileEntry = fw._firmwareFileEntry;
            _firmwareFileBytes = fw._firmwareFileBytes;
            _webdataFileEntry = fw._webdataFileEntry;
            _webdataFileBytes = fw._webdataFileBytes;
        }

        internal EMFirmware(string zipFileName)
        {
            if (File.Exists(zipFileName))
            {
                using (var zipFileStream = new ZipInputStream(File.OpenRead(zipFileName)))
                {
                    ZipEntry ze;
                    while ((ze = zipFileStream.GetNextEntry()) != null)
                    {
                        string name = ze.Name.ToLower();

                        // The first firmware entry carrying a readable tag is kept; an entry
                        // without a tag returns null, so later matching entries are still tried.
                        if (_firmwareFileEntry == null && (name.Contains("firmware.img") || name.Contains("firmware.em2")))
                            _firmwareFileEntry = VerifyFirmwareImage(zipFileStream, ze);
                        else if (_webdataFileEntry == null && (name.Contains("webdata.bin") || (name.Contains("webdata") && name.Contains("bn2"))))
                            _webdataFileEntry = ze;
                    }
                }

                if (_firmwareFileEntry == null)
                    throw new FileNotFoundException("Could not find a tagged firmware image in firmware package \"" + zipFileName +
                                                    "\"");
                if (_webdataFileEntry == null)
                    throw new FileNotFoundException("Could not find a web data image in firmware package \"" + zipFileName +
                                                    "\"");

                FirmwarePackageFile = zipFileName;
            }
            else
            {
                throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
            }
        }

        #region private methods

        private ZipEntry VerifyFirmwareImage(ZipInputStream zis, ZipEntry ze)
        {
            int numRead = 0;
            var buffer = new byte[TagLocationLimit];
            int count;
            while (numRead != TagLocationLimit)
            {
                count = zis.Read(buffer, numRead, TagLocationLimit - numRead);
                if (count <= 0) break;
                numRead += count;
            }

            if (numRead != TagLocationLimit)
                throw new IOException(string.Format("Failed to read version tag from firmware file \"{0}\"", ze.Name));
            string s = Encoding.ASCII.GetString(buffer);
            // For example, "@@@2.12@@@EM8/GM1@@@" gives version "2.12", SwType "EM8/GM1" and OEM "GM".
            Match m = Regex.Match(s, @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
            if (m.Success)
            {
                Version = new VersionNumber(m.Groups[1].Value, false);
                SwType = m.Groups[2].Value;
                OEM = ParseOEMandSWType(SwType).OEM;
                CreateDate = ze.DateTime.ToLocalTime();
            }
            else
                return null;

            return ze;
        }

        #endregion

        #region public methods

        internal static IDictionary<string, string> OEMConversions
        {
            get { return FirmwareConversions; }
        }

        /// <summary>
        /// The OEM is the run of letters that starts the model name after the group: "EM8/GM1"
        /// gives "GM", "DM16/GDM1" gives "GDM", and a bare "GM" gives "GM". A name that yields no
        /// known OEM throws FormatException.
        /// </summary>
        public static EMFirmwareInfo ParseOEMandSWType(string swType)
        {
            Match m = Regex.Match(swType, @"^(?:\w+/)?([A-Za-z]+)");
            if (!m.Success || !CompanySpecificInfo.Companies.ContainsKey(m.Groups[1].Value))
                throw new FormatException(string.Format("Cannot determine OEM of EM software type \"{0}\".", swType));

            return new EMFirmwareInfo { OEM = m.Groups[1].Value, FirmwareName = swType };
        }

        /// <summary>
        /// The name of the firmware image in the package, under which it is sent to the unit.
        /// </summary>
        public string FirmwareFileName
        {
            get
            {
                if (_firmwareFileEntry == null) throw new NullReferenceException("No firmware image for EM firmware " + SwType);
                return _firmwareFileEntry.Name;
            }
        }

        /// <summary>
        /// The name of the web data image in the package, under which it is uploaded to the unit.
        /// </summary>
        public string WebdataFileName
        {
            get
            {
                if (_webdataFileEntry == null) throw new NullReferenceException("No web data image for EM firmware " + SwType);
                return _webdataFileEntry.Name;
            }
        }

        public int CompareTo(EMFirmware other)
        {
            if (SwType == other.SwType)
            {
                return Version.Equals(other.Version) ? CreateDate.CompareTo(other.CreateDate) : Version.CompareTo(other.Version);
            }
            return string.CompareOrdinal(SwType, other.SwType);
        }

        public bool Equals(EMFirmware other)
        {
            return Equals(this, other);
        }

        public byte[] GetFirmwareImage()
        {
            return ReadOnce(_firmwareFileEntry, ref _firmwareFileBytes, _firmwareFileLock, "firmware image");
        }

        public byte[] GetWebdataImage()
        {
            return ReadOnce(_webdataFileEntry, ref _webdataFileBytes, _webdataFileLock, "web data image");
        }

        /// <summary>
        /// Reads an entry of the package on first use and keeps its bytes for later calls.
        /// </summary>
        private byte[] ReadOnce(ZipEntry entry, ref byte[] cache, object cacheLock, string what)
        {
            if (entry == null)
                throw new NullReferenceException("No " + what + " for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
            if (cache == null)
            {
                lock (cacheLock)
                {
                    if (cache == null)
                    {
                        var bytes = IO.ReadFileFromZip(FirmwarePackageFile, entry);
                        Thread.MemoryBarrier();
                        cache = bytes;
                    }
                }
            }
            return cache;
        }

        #endregion

        #region properties

        public HardwareType HwType { get { return HardwareType.EM; } }
        public string SwType { get; private set; }
        public string OEM { get; private set; }
        public VersionNumber Version { get; private set; }
        public DateTime CreateDate { get; private set; }
        public string FirmwarePackageFile { get; private set; }

        #endregion

        #region overrides

        public override string ToString()
        {
            return string.Format("{0} {1}", SwType, Version);
        }

        public int CompareTo(object other)
        {
            return CompareTo((EMFirmware)other);
        }

        public static bool Equals(EMFirmware x, EMFirmware y)
        {
            return x.CompareTo(y) == 0;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is EMFirmware))
                return false;
            return Equals((EMFirmware)obj);
        }

        /// <summary>
        /// Equal instances share SwType and Version, the only parts of ToString.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        #endregion
    }
}
