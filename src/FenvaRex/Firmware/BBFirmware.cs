/*
 * Loads a firmware package zip, finds its first firmware.bb entry, checks it, and exposes the
 * package's OEM, software type, version and creation date, along with lazily loaded images. The
 * constructor reads every entry in one forward pass. VerifyFirmwareImage splits the firmware entry
 * at boundary markers, decodes and checks each section, and reads the version and device type from
 * the decoded header lines. A package whose header yields a version is Release; any other package
 * is PreProduction and takes its version from readme.txt. Each image getter later reopens the zip
 * by path and fills its own cached array once, under its own lock. Instances sort by OEM, software
 * type, version and then creation date, and equality builds on that ordering.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
    /// <summary>
    /// Apart from the four lazily filled image caches, an instance does not change after one of its
    /// two constructors has set it up.
    /// </summary>
    internal class BBFirmware : IFirmware, IComparable, IComparable<BBFirmware>, IEquatable<BBFirmware>
    {
        /// <summary>
        /// Separates the firmware, web-data and PIC sections inside the firmware entry; the marker
        /// is 15 ASCII bytes, so each section after the first starts 15 bytes past its marker.
        /// </summary>
        internal const string FirmwareBoundaryMarker = "\r\n----ROSAS--\r\n";

        /// <summary>
        /// IsOverride compares OEM with this value by ordinal, case-sensitive equality.
        /// </summary>
        internal const string OverrideOEM = "ALL";

        /// <summary>
        /// Builds the software-type table once, for the static SwTypeConversions field; its single
        /// entry maps BB1 to BB100.
        /// </summary>
        private static IDictionary<string, string> InitSwConversions()
        {
            return new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>()
                    {
                       {"BB1", "BB100"}
                    });
        }

        /// <summary>
        /// Returns the same table instance held in SwTypeConversions; nothing in this class applies
        /// it to SwType.
        /// </summary>
        internal static IDictionary<string, string> DeviceConversions
        {
            get
            {
                return SwTypeConversions;
            }            
        }

        /// <summary>
        /// Gets the name of the firmware file.
        /// </summary>
        /// <value>The name of the firmware file.</value>
        public string FirmwareFileName
        {
            get
            {
                if (_firmwareFileEntry != null)
                {
                    return _firmwareFileEntry.Name;
                }
                return "";
            }
        }

        private static readonly IDictionary<string, string> SwTypeConversions = InitSwConversions();

        /// <summary>
        /// _fullFirmwareBytes caches the whole firmware entry and the other three cache sections of
        /// it; each getter fills its own field under the matching lock below.
        /// </summary>
        private byte[] _fullFirmwareBytes;
        private byte[] _firmwareFileBytes;
        private byte[] _webdataFileBytes;
        private byte[] _picFirmwareBytes;
        /// <summary>
        /// One lock per cache, so loading one image does not wait on another.
        /// </summary>
        private readonly object _fullFirmwareLock = new object();
        private readonly object _firmwareFileLock = new object();
        private readonly object _webdataFileLock = new object();
        private readonly object _picFileLock = new object();
        /// <summary>
        /// Section offsets and lengths within the firmware entry; they start at -1 and the zip
        /// constructor overwrites them with what VerifyFirmwareImage reports.
        /// </summary>
        private readonly int _webdataFileOffset = -1;
        private readonly int _picFileOffset = -1;
        private readonly int _firmwareFileLength = -1;
        private readonly int _webdataFileLength = -1;
        private readonly int _picFileLength = -1;

        /// <summary>
        /// Decides how the getters slice the entry: Release splits it into sections, while
        /// PreProduction treats the whole entry as firmware.
        /// </summary>
        private readonly FileFormat _format;

        /// <summary>
        /// The getters reopen the package and read this entry again, so it must stay valid for the
        /// object's lifetime.
        /// </summary>
        private readonly ZipEntry _firmwareFileEntry;

        /// <summary>
        /// Byte arrays and the zip entry are shared by reference and Version is rebuilt through its
        /// copy constructor; _fullFirmwareBytes is not carried over, so the copy rereads the full
        /// image from the package on first request.
        /// </summary>
        internal BBFirmware(BBFirmware fw)
        {
            SwType = fw.SwType;
            OEM = fw.OEM;
            CreateDate = fw.CreateDate;
            Version = new VersionNumber(fw.Version);
            FirmwarePackageFile = fw.FirmwarePackageFile;
            _format = fw._format;
            _firmwareFileEntry = fw._firmwareFileEntry;
            _firmwareFileBytes = fw._firmwareFileBytes;
            _firmwareFileLength = fw._firmwareFileLength;
            _webdataFileBytes = fw._webdataFileBytes;
            _webdataFileLength = fw._webdataFileLength;
            _webdataFileOffset = fw._webdataFileOffset;
            _picFirmwareBytes = fw._picFirmwareBytes;
            _picFileLength = fw._picFileLength;
            _picFileOffset = fw._picFileOffset;
        }

        /// <summary>
        /// CompareTo uses the numeric order of these members, so Release sorts after PreProduction,
        /// which sorts after Unknown.
        /// </summary>
        enum FileFormat
        {
            Unknown,
            PreProduction,
            Release
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing file or, outside Release format, a missing
        /// readme.txt. Throws FormatException when no firmware entry exists, when verification
        /// fails or when no version can be found.
        /// </summary>
        internal BBFirmware(string zipFileName)
        {
            // Starts as Unknown so the checks after the scan can tell whether any firmware entry
            // was seen.
            _firmwareFileEntry = null;
            _firmwareFileBytes = null;
            _format = FileFormat.Unknown;

            if (File.Exists(zipFileName))
            {
                string oem = "";
                string readmeText = "";
                string versionString = "";
                string deviceType = "";
                ZipEntry readmeEntry = null;

                try
                {
                    using (var zipStream = new ZipInputStream(File.OpenRead(zipFileName)))
                    {
                        ZipEntry zipEntry;
                        // Entries are read in archive order, so whether readme.txt gets loaded
                        // depends on where it sits relative to the firmware entry.
                        while ((zipEntry = zipStream.GetNextEntry()) != null)
                        {
                            string lowerFileName = zipEntry.Name.ToLower();
                            // Lowercasing makes this a case-insensitive substring test, so a name
                            // such as firmware.bb1 inside a folder also matches; only the first
                            // match is used.
                            if (_firmwareFileEntry == null && lowerFileName.Contains("firmware.bb"))
                            {
                                _firmwareFileEntry = VerifyFirmwareImage(
                                    zipStream, zipEntry, out oem, out _firmwareFileLength,
                                    out _webdataFileOffset, out _webdataFileLength,
                                    out _picFileOffset, out _picFileLength,
                                    out deviceType, out versionString);
                                // When a marker is found the web-data offset is at least 15, so
                                // Release means at least one marker, a firmware section longer
                                // than zero bytes, and a version read from the header; without
                                // markers the version is empty.
                                if (!String.IsNullOrEmpty(versionString) && _firmwareFileLength > 0 && _webdataFileOffset > 0)
                                {
                                    _format = FileFormat.Release;
                                }
                                else
                                {
                                    _format = FileFormat.PreProduction;
                                }
                            }
                            else if (readmeEntry == null && lowerFileName.Contains("readme.txt") && _format != FileFormat.Release)
                            {
                                readmeEntry = LoadFile(zipStream, zipEntry, out readmeText);
                            }
                        }
                    }
                }
                catch (FormatException e)
                {
                    throw new FormatException(
                              String.Format("Error in {0} firmware file \"{1}\":\r\n{2}",
                                            HwType, zipFileName, e.Message), e);
                }

                // The format stays Unknown only when no entry name contained firmware.bb.
                if (_format == FileFormat.Unknown)
                {
                    throw new FormatException(
                        String.Format("Unknown {0} firmware package format in file: \"{1}\"",
                                      HwType, zipFileName));
                }

                // PreProduction packages need readme.txt, because their version comes from it.
                if (_format != FileFormat.Release && readmeEntry == null)
                {
                    throw new FileNotFoundException(
                        String.Format("Could not find readme.txt file in firmware package \"{0}\"",
                                      zipFileName));
                }

                if (_firmwareFileEntry == null)
                {
                    throw new FileNotFoundException(
                        String.Format("Could not find firmware.bb1 file in firmware package \"{0}\"",
                                      zipFileName));
                }

                FirmwarePackageFile = zipFileName;
                // Empty for PreProduction packages, since only the marker branch of
                // VerifyFirmwareImage reads a device type.
                SwType = deviceType.ToUpperInvariant();
                OEM = oem;

                if (_format != FileFormat.Release)
                {
                    // For example, a readme line "version 2.10.3b" yields 2.10.3b; the first part
                    // must be one digit, so "Version 10.1.2" fails to match and construction ends
                    // in the FormatException below.
                    Match versionMatch = Regex.Match(readmeText, @"Version\s+(\d\.\d+\.\d+\w*)", RegexOptions.IgnoreCase);
                    if (versionMatch.Success)
                    {
                        versionString = versionMatch.Groups[1].Value;
                    }
                }
                
                // A version from either the header or the readme completes construction; without
                // one, control falls through to the final throw.
                if (!String.IsNullOrEmpty(versionString))
                {
                    Version = new VersionNumber(versionString, false);
                    // The date is the zip timestamp of the firmware entry, converted to local
                    // time, not a value read from inside the image.
                    CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
                    return;
                }
            }
            else
            {
                throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
            }

            throw new FormatException(
                String.Format("Could not determine {0} firmware version of \"{1}\".",
                              HwType, zipFileName));
        }

        /// <summary>
        /// Compares OEM, then SwType, then Version. When versions are equal, dates under two
        /// minutes apart count as the same build and the format decides, so Release sorts after
        /// PreProduction; otherwise the later CreateDate sorts higher. A null other throws
        /// NullReferenceException.
        /// </summary>
        public int CompareTo(BBFirmware other)
        {
            if (OEM == other.OEM)
            {
                if (SwType == other.SwType)
                {
                    return Version.Equals(other.Version)
                        ? Math.Abs(CreateDate.Subtract(other.CreateDate).TotalMinutes) < 2 ? _format.CompareTo(other._format) : CreateDate.CompareTo(other.CreateDate)
                        : Version.CompareTo(other.Version);
                }
                // Uses the culture from CultureSettings and ignores case.
                return String.Compare(SwType, other.SwType, CultureSettings.Culture, CompareOptions.IgnoreCase);
            }
            return String.Compare(OEM, other.OEM, CultureSettings.Culture, CompareOptions.IgnoreCase);
        }

        /// <summary>
        /// Equality means CompareTo returns 0: same OEM, SwType and Version, plus either the same
        /// format with dates under two minutes apart or identical dates.
        /// </summary>
        public bool Equals(BBFirmware other)
        {
            return Equals(this, other);
        }

        #region IFirmware Members

        /// <summary>
        /// Gets the device firmware type.
        /// </summary>
        /// <value>The device firmware type.</value>
        public HardwareType HwType
        {
            // Constant; the constructor's error messages embed it.
            get { return HardwareType.BlackBird; }
        }

        /// <summary>
        /// Gets the device sw type.
        /// </summary>
        /// <value>The dev type.</value>
        public string SwType
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the firmware OEM.
        /// </summary>
        /// <value>The OEM.</value>
        public string OEM
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gets the version of the firmware.
        /// </summary>
        /// <value>The version.</value>
        public VersionNumber Version
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the name of the firmware package file.
        /// </summary>
        /// <value>The name of the firmware file.</value>
        public string FirmwarePackageFile
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the create date.
        /// </summary>
        /// <value>The create date.</value>
        public DateTime CreateDate
        {
            get;
            private set;
        }

        #endregion

        #region Object Overrides

        public override string ToString()
        {
            // GetHashCode hashes this string, so it depends on OEM, SwType and Version only.
            return String.Format("{0} {1} {2}", OEM, SwType, Version);
        }

        #endregion

        #region IComparable Members

        /// <summary>
        /// Compares the Firmware object to another Firmware object
        /// </summary>
        /// <param name="other">The other object to compare</param>
        /// <returns>-1 if this firmware is older than the other, 0 if same, 1 if newer</returns>
        public int CompareTo(object other)
        {
            // A non-BBFirmware argument throws InvalidCastException; null passes the cast and then
            // fails inside CompareTo.
            return CompareTo((BBFirmware) other);
        }

        #endregion

        #region Static Members

        /// <summary>
        /// Both arguments must be non-null, because CompareTo reads members of each.
        /// </summary>
        public static bool Equals(BBFirmware x, BBFirmware y)
        {
            return x.CompareTo(y) == 0;
        }
        

        public bool IsOverride
        {
            // With ordinal comparison, an OEM of "all" is not an override.
            get { return OEM == OverrideOEM; }
        }

        public static List<IFirmware> ToListOfBase(List<BBFirmware> list)
        {
            // An identity upcast; the result is a new list that holds the same instances.
            Converter<BBFirmware, IFirmware> converter = ToBase;

            return list.ConvertAll(converter);
        }

        #endregion

        /// <summary>
        /// Gets the full firmware image data as read from the bb1 file.
        /// </summary>
        /// <returns>The firmware image data.</returns>
        public byte[] GetFullFirmwareImage()
        {
            if (_firmwareFileEntry == null)
            {
                throw new NullReferenceException(
                    "No firmware.bb1 file for firmware " + SwType + 
                    " in archive " + FirmwarePackageFile + ".");
            }
            // Double-checked locking: the outer test skips the lock once the array is cached, and
            // the inner test stops two threads from both reading the zip.
            if (_fullFirmwareBytes == null)
            {
                lock (_fullFirmwareLock)
                {
                    if (_fullFirmwareBytes == null)
                    {
                        // Reopens the package by path and reads the entry's recorded size from
                        // offset 0, so the file must still exist at FirmwarePackageFile when this
                        // first runs.
                        byte[] fullFirmwareBytes =
                            IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry,
                                               _firmwareFileEntry.Size, 0);
                        // The barrier stops other threads from seeing the reference, through the
                        // unlocked check, before the array contents are written.
                        Thread.MemoryBarrier();
                        _fullFirmwareBytes = fullFirmwareBytes;
                    }
                }
            }
            return _fullFirmwareBytes;
        }

        /// <summary>
        /// Gets the firmware image data as read from the bb1 file.
        /// </summary>
        /// <returns>The firmware image data.</returns>
        public byte[] GetFirmwareImage()
        {
            if (_firmwareFileEntry == null)
            {
                throw new NullReferenceException(
                    "No firmware.bb1 file for firmware " + SwType +
                    " in archive " + FirmwarePackageFile + ".");
            }
            if (_firmwareFileBytes == null)
            {
                lock (_firmwareFileLock)
                {
                    if (_firmwareFileBytes == null)
                    {
                        byte[] firmwareFileBytes = null;
                        // PreProduction returns the very array GetFullFirmwareImage caches, so
                        // callers share it. Release copies the bytes before the first marker into
                        // a new array; for example, a marker at 600 gives a 600-byte image.
                        if (_format == FileFormat.PreProduction)
                        {
                            firmwareFileBytes = GetFullFirmwareImage();
                        }
                        else if (_format == FileFormat.Release)
                        {
                            firmwareFileBytes = new byte[_firmwareFileLength];
                            Array.Copy(GetFullFirmwareImage(),
                                       firmwareFileBytes, _firmwareFileLength);
                        }
                        Thread.MemoryBarrier();
                        _firmwareFileBytes = firmwareFileBytes;
                    }
                }
            }
            return _firmwareFileBytes;
        }

        /// <summary>
        /// Gets the web data image as read from the bb1 file.
        /// </summary>
        /// <returns>The web data image.</returns>
        public byte[] GetWebdataImage()
        {
            if (_firmwareFileEntry == null)
            {
                throw new NullReferenceException(
                    "No web data in archive " + FirmwarePackageFile + ".");
            }
            // Outside Release no section offsets exist, so the field is returned unread; the zip
            // constructor never fills it, leaving null unless a copy carried an array over.
            if (_format != FileFormat.Release)
            {
                return _webdataFileBytes;
            }
            if (_webdataFileBytes == null)
            {
                lock (_webdataFileLock)
                {
                    if (_webdataFileBytes == null)
                    {
                        // Reads the raw bytes between the first marker and either the second
                        // marker or the end of the entry; the MPFS check decoded only a temporary
                        // copy.
                        byte[] webdataFileBytes = 
                            IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry,
                                               _webdataFileLength, _webdataFileOffset);
                        Thread.MemoryBarrier();
                        _webdataFileBytes = webdataFileBytes;
                    }
                }
            }
            return _webdataFileBytes;
        }

        /// <summary>
        /// Gets the PIC image data as read from the bb1 file.
        /// </summary>
        /// <returns>The PIC image data.</returns>
        public byte[] GetPicImage()
        {
            if (_firmwareFileEntry == null)
            {
                throw new NullReferenceException(
                    "No PIC data in archive " + FirmwarePackageFile + ".");
            }
            // As with web data, only Release packages read from the archive; after a single-marker
            // entry the recorded PIC length and offset are both 0.
            if (_format != FileFormat.Release)
            {
                return _picFirmwareBytes;
            }
            if (_picFirmwareBytes == null)
            {
                lock (_picFileLock)
                {
                    if (_picFirmwareBytes == null)
                    {
                        byte[] picFirmwareBytes =
                            IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry,
                                               _picFileLength, _picFileOffset);
                        Thread.MemoryBarrier();
                        _picFirmwareBytes = picFirmwareBytes;
                    }
                }
            }
            return _picFirmwareBytes;
        }

        /// <summary>
        /// Any argument that is not a BBFirmware, null included, is not equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is BBFirmware))
            {
                return false;
            }
            return Equals((BBFirmware)obj);
        }

        public override int GetHashCode()
        {
            // CreateDate and format never feed the hash.
            return ToString().GetHashCode();
        }

        /// <summary>
        /// The method group behind the Converter in ToListOfBase.
        /// </summary>
        private static IFirmware ToBase(BBFirmware from)
        {
            return from;
        }

        /// <summary>
        /// The buffer is sized from the entry's length. A short read becomes an IOException.
        /// The text is decoded as ASCII, so bytes above 127 become '?'.
        /// </summary>
        private static ZipEntry LoadFile(ZipInputStream zis, ZipEntry ze, out string readmeText)
        {
            Stream entry = zis.WithKnownLength(ze);
            int readBytes = 0;
            byte[] readmeBytes = new byte[entry.Length];
            readmeText = null;


            while (readBytes < readmeBytes.Length)
            {
                int readThisTime = entry.Read(readmeBytes, readBytes, readmeBytes.Length - readBytes);
                if (readThisTime <= 0)
                {
                    break;
                }
                readBytes += readThisTime;
            }
            if (readBytes != readmeBytes.Length)
            {
                throw new IOException(String.Format("Failed to read data from file \"{0}\"", ze.Name));
            }

            readmeText = Encoding.ASCII.GetString(readmeBytes);

            // The constructor stores the returned entry as readmeEntry, which marks the readme as
            // found.
            return ze;
        }

        /// <summary>
        /// Reads the whole entry into memory and then checks it. With markers it decodes the
        /// firmware section, reads version and device type from its header, requires the decoded
        /// web data to start with MPFS, and verifies any PIC section. Without markers the whole
        /// entry is verified and the version and device type come back empty.
        /// </summary>
        private static ZipEntry VerifyFirmwareImage(ZipInputStream zis, ZipEntry ze,
            out string oemTag, out int firmwareFileLength, out int webdataFileOffset, out int webdataFileLength,
            out int picFileOffset, out int picFileLength,
            out string deviceType, out string versionString)
        {
            int readBytes = 0;
            Stream entry = zis.WithKnownLength(ze);
            byte[] firmwareBytes = new byte[entry.Length];
            while (readBytes < firmwareBytes.Length)
            {
                int readThisTime = entry.Read(firmwareBytes, readBytes, firmwareBytes.Length - readBytes);
                if (readThisTime <= 0)
                {
                    break;
                }
                readBytes += readThisTime;
            }
            if (readBytes != firmwareBytes.Length)
            {
                throw new IOException(String.Format("Failed to read header from firmware.bb1 file \"{0}\"", ze.Name));
            }

            // Positions of every marker in the raw entry; only the first two are used.
            int[] boundaryLocations = firmwareBytes.Locate(Encoding.ASCII.GetBytes(FirmwareBoundaryMarker));
            byte[] firmwareBinary = firmwareBytes;
            webdataFileOffset = 0;
            webdataFileLength = 0;
            picFileOffset = 0;
            picFileLength = 0;
            int lineCount;
            if (boundaryLocations.Length > 0)
            {
                // Example: a 1000-byte entry with markers at 600 and 800 gives firmware at 0 to
                // 599, web data at 615 for 185 bytes and PIC at 815 for 185 bytes. With only the
                // marker at 600, web data runs 385 bytes from 615.
                firmwareFileLength = boundaryLocations[0];
                webdataFileOffset = boundaryLocations[0] + Encoding.ASCII.GetByteCount(FirmwareBoundaryMarker);
                if (boundaryLocations.Length > 1)
                {
                    webdataFileLength = boundaryLocations[1] - webdataFileOffset;
                    picFileOffset = boundaryLocations[1] + Encoding.ASCII.GetByteCount(FirmwareBoundaryMarker);
                    picFileLength = firmwareBytes.Length - picFileOffset;
                }
                else
                {
                    webdataFileLength = firmwareBytes.Length - webdataFileOffset;
                }
                // Only the bytes before the first marker are verified and decoded, and oemTag
                // comes from this call; the decoded copy serves only to read the header lines.
                firmwareBinary = new byte[firmwareFileLength];
                Array.Copy(firmwareBytes, firmwareBinary, firmwareBinary.Length);
                firmwareBinary = PicFirmware.VerifyAndDecode(firmwareBinary, out oemTag, out lineCount, null);

                // The decoded header must hold at least three CRLFs, or the indexing below throws
                // IndexOutOfRangeException.
                boundaryLocations = firmwareBinary.Locate(Encoding.ASCII.GetBytes("\r\n"));
                // Skips the CRLF plus an optional ';'. Example: a first CRLF at 10 with ';' at 12
                // gives lf 3, so with the second CRLF at 20 the version is the 7 bytes from 13 to
                // 19.
                int lf = firmwareBinary[boundaryLocations[0] + 2] == ';' ? 3 : 2;
                versionString = Encoding.ASCII.GetString(
                    firmwareBinary, boundaryLocations[0] + lf,
                    boundaryLocations[1] - boundaryLocations[0] - lf);
                // The device type is the next line, parsed the same way between the second and
                // third CRLF.
                lf = firmwareBinary[boundaryLocations[1] + 2] == ';' ? 3 : 2;
                deviceType = Encoding.ASCII.GetString(
                    firmwareBinary, boundaryLocations[1] + lf,
                    boundaryLocations[2] - boundaryLocations[1] - lf);

                // The offsets recorded for later reads refer to the raw entry, not to this decoded
                // buffer.
                byte[] tmpBuffer = new byte[webdataFileLength];
                Array.Copy(firmwareBytes, webdataFileOffset, tmpBuffer, 0, tmpBuffer.Length);
                tmpBuffer = PicFirmware.DecodeFirmware(tmpBuffer, 77);
                boundaryLocations = tmpBuffer.Locate(Encoding.ASCII.GetBytes("MPFS"));
                // The MPFS tag must begin at position 0 of the decoded section; the constructor
                // rewraps this FormatException.
                if (boundaryLocations.Length == 0 || boundaryLocations[0] != 0)
                {
                    throw new FormatException("Invalid MPFS image.");
                }
                // The PIC section is only verified; its decoded bytes and OEM tag are discarded.
                if (picFileLength > 0)
                {
                    byte[] tmpPicBuffer = new byte[picFileLength];
                    Array.Copy(firmwareBytes, picFileOffset, tmpPicBuffer, 0, tmpPicBuffer.Length);
                    string picOem;
                    int picLineCount;
                    PicFirmware.VerifyAndDecode(tmpPicBuffer, out picOem, out picLineCount, null);
                }
            }
            else
            {
                // Without a marker the whole entry is verified as one image, and the empty version
                // leaves the constructor to mark the package PreProduction and take the version
                // from readme.txt.
                PicFirmware.VerifyAndDecode(firmwareBinary, out oemTag, out lineCount, null);
                firmwareFileLength = firmwareBinary.Length;
                versionString = "";
                deviceType = "";
            }
            return ze;
        }

    }
}
