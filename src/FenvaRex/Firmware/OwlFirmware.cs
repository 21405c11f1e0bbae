/*
 * Describes one Owl firmware package read from a zip archive, which is either a public or a
 * factory package. The path-taking constructor scans the archive once in DeterminePackageFormat.
 * That scan checks the header of each image entry it recognises and records the entries, the
 * package kind, and the build tag and date. ProcessPublicFirmware or ProcessFactoryFirmware then
 * takes the software type, version and creation time from the readme or oeminfo text. Image bytes
 * are not kept from the scan: GetFirmwareImage and GetWebdataImage reopen the archive on first use
 * and cache the bytes under a lock per image.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware
{
    internal class OwlFirmware : IFirmware, IComparable, IComparable<OwlFirmware>, IEquatable<OwlFirmware>
    {
        /// <summary>
        /// Both date fields are 31 ASCII bytes. flashfile.bin holds its date at offset 32, so its
        /// verifier reads 32 + 31 = 63 header bytes. firmware.pkg holds its date at offset 35, so
        /// its verifier reads 35 + 31 = 66 bytes.
        /// </summary>
        private const int DateStringLength = 31;
        private const int FactoryDateStringOffset = 32;
        private const int PublicDateStringOffset = 35;
        /// <summary>
        /// Date fields are padded with NUL characters, and Trim(TrimChars) strips them from both
        /// ends of the decoded text.
        /// </summary>
        private static readonly char[] TrimChars = new[] { '\0' };

        /// <summary>
        /// Built once per type as a read-only map and exposed only through OEMConversions.
        /// </summary>
        private static readonly IDictionary<string, string> FirmwareConversions = InitConversions();
        /// <summary>
        /// Stays null until the first GetFirmwareImage call reads the entry from
        /// FirmwarePackageFile; after that, every call returns this same array.
        /// </summary>
        private byte[] _firmwareFileBytes;
        /// <summary>
        /// Set only when an entry's header passes verification, so null means the archive held no
        /// valid image of this kind.
        /// </summary>
        private ZipEntry _firmwareFileEntry;

        private readonly object _firmwareFileLock = new object();
        /// <summary>
        /// Besides recording the result, this value steers the scan: once it is Public or Factory,
        /// DeterminePackageFormat ignores entry names that belong to the other kind.
        /// </summary>
        private FileFormat _format;

        private byte[] _webdataFileBytes;
        private ZipEntry _webdataFileEntry;

        private readonly object _webdataFileLock = new object();

        /// <summary>
        /// The copy shares the zip entries and any image arrays already loaded, and gets its own
        /// VersionNumber. An image loaded later on one instance is cached only in that instance.
        /// </summary>
        internal OwlFirmware(OwlFirmware fw)
        {
            SwType = fw.SwType;
            OEM = fw.OEM;
            CreateDate = fw.CreateDate;
            BuildDate = fw.BuildDate;
            Version = new VersionNumber(fw.Version);
            FirmwarePackageFile = fw.FirmwarePackageFile;

            _firmwareFileEntry = fw._firmwareFileEntry;
            _firmwareFileBytes = fw._firmwareFileBytes;
            _webdataFileEntry = fw._webdataFileEntry;
            _webdataFileBytes = fw._webdataFileBytes;

            _format = fw._format;
        }

        /// <summary>
        /// Fails with FileNotFoundException when the path does not exist, and with FormatException
        /// when no recognised entry sets the package kind.
        /// </summary>
        internal OwlFirmware(string zipFileName)
        {
            _firmwareFileEntry = null;
            _firmwareFileBytes = null;

            _webdataFileEntry = null;
            _webdataFileBytes = null;

            if (File.Exists(zipFileName))
            {
                string buildTag = "";
                string buildDate = "";
                string readmeText = "";
                string oemInfoText = "";
                ZipEntry readmeFileEntry = null;
                ZipEntry oemInfoFileEntry = null;

                // The scan must start from Unknown, because the first recognised entry decides
                // which kind of names the later entries may match.
                _format = FileFormat.Unknown;
                DeterminePackageFormat(zipFileName, ref buildTag, ref buildDate, ref readmeText, ref oemInfoText, ref readmeFileEntry, ref oemInfoFileEntry);

                if (_format == FileFormat.Public)
                {
                    ProcessPublicFirmware(zipFileName, buildTag, readmeText, readmeFileEntry);
                }
                else if (_format == FileFormat.Factory)
                {
                    ProcessFactoryFirmware(zipFileName, oemInfoFileEntry, oemInfoText);
                }
                else
                {
                    throw new System.FormatException(string.Format("Invalid package format: {0}.", zipFileName));
                }

                // Either Process method has rejected a missing image entry before this point. An
                // entry is only kept once its header passed the check that also set buildDate.
                BuildDate = buildDate;
                // The image getters reopen the archive at this path, so the file must still be
                // there when they are first called.
                FirmwarePackageFile = zipFileName;
            }
            else
            {
                throw new FileNotFoundException("File \"" + zipFileName +
                                                "\" does not exist.", zipFileName);
            }
        }

        internal static IDictionary<string, string> OEMConversions
        {
            get { return FirmwareConversions; }
        }

        /// <summary>
        /// Returns an empty string rather than null when no firmware entry was found.
        /// </summary>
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

        internal FileFormat FileType
        {
            get { return _format; }
        }
        
        /// <summary>
        /// Orders by ordinal SwType, then Version, then CreateDate, then package kind. Creation
        /// times less than two minutes apart count as a tie, and the tie is broken by format
        /// (Unknown &lt; Public &lt; Factory).
        /// </summary>
        public int CompareTo(OwlFirmware other)
        {
            if (SwType == other.SwType)
            {
                if (Version.Equals(other.Version))
                {
                    // Example: CreateDates of 10:00:00 and 10:01:30 differ by 1.5 minutes, so the
                    // format decides and a Public package sorts before a Factory one.
                    if (Math.Abs(CreateDate.Subtract(other.CreateDate).TotalMinutes) < 2)
                    {
                        return _format.CompareTo(other._format);
                    }

                    return CreateDate.CompareTo(other.CreateDate);
                }

                return Version.CompareTo(other.Version);
            }

            // Ordinal comparison, so software types sort by character code and ignore culture.
            return String.CompareOrdinal(SwType, other.SwType);
        }

        /// <summary>
        /// Two packages are equal exactly when CompareTo returns 0. Packages whose creation times
        /// differ by under two minutes can therefore be equal.
        /// </summary>
        public bool Equals(OwlFirmware other)
        {
            return Equals(this, other);
        }

        public HardwareType HwType
        {
            get { return HardwareType.Owl; }
        }

        public string SwType { get; private set; }

        public string OEM { get; private set; }

        public VersionNumber Version { get; private set; }

        public string FirmwarePackageFile { get; private set; }

        public DateTime CreateDate { get; private set; }

        public string BuildDate { get; private set; }

        /// <summary>
        /// Gives "SwType Version", with " (Factory)" appended for factory packages, e.g. "ABC 1.2.3
        /// (Factory)". GetHashCode hashes this text.
        /// </summary>
        public override string ToString()
        {
            StringBuilder tosb = new StringBuilder();
            tosb.AppendFormat("{0} {1}", SwType, Version);

            if (FileType == FileFormat.Factory)
            {
                tosb.AppendFormat(" (Factory)");
            }

            return tosb.ToString();
        }

        /// <summary>
        /// Casts without checking the type, so an argument that is not an OwlFirmware throws
        /// InvalidCastException.
        /// </summary>
        public int CompareTo(object other)
        {
            return CompareTo((OwlFirmware)other);
        }

       

        /// <summary>
        /// Calls CompareTo on x, so x must not be null.
        /// </summary>
        public static bool Equals(OwlFirmware x, OwlFirmware y)
        {
            return x.CompareTo(y) == 0;
        }

        /// <summary>
        /// Builds a new list holding the same instances, each typed as IFirmware through the
        /// identity converter ToBase.
        /// </summary>
        public static List<IFirmware> ToListOfBase(List<OwlFirmware> list)
        {
            Converter<OwlFirmware, IFirmware> converter = ToBase;
            return list.ConvertAll(converter);
        }

        /// <summary>
        /// Uses double-checked locking: the unlocked null test skips the lock once the image is
        /// cached, and the test inside the lock stops two threads from both reading the zip.
        /// </summary>
        public byte[] GetFirmwareImage()
        {
            if (_firmwareFileEntry == null)
            {
                throw new NullReferenceException(string.Concat("No firmware.pkg file for firmware ", SwType, " in archive ",
                                                               FirmwarePackageFile,
                                                               "."));
            }

            if (_firmwareFileBytes == null)
            {
                lock (_firmwareFileLock)
                {
                    if (_firmwareFileBytes == null)
                    {
                        byte[] temp = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry, -1, 0);
                        // The barrier makes the array contents visible before its reference is
                        // published, so a thread passing the unlocked check never sees a partly
                        // written array.
                        Thread.MemoryBarrier();
                        _firmwareFileBytes = temp;
                    }
                }
            }

            return _firmwareFileBytes;
        }

        /// <summary>
        /// A Public package never has a flashfile.bin entry, because that name is ignored once the
        /// format is Public and, if seen first, it makes the format Factory. So this always throws
        /// for Public packages.
        /// </summary>
        public byte[] GetWebdataImage()
        {
            if (_webdataFileEntry == null)
            {
                throw new NullReferenceException(string.Concat("No flashfile.bin file for firmware ", SwType, " in archive ",
                                                               FirmwarePackageFile,
                                                               "."));
            }

            if (_webdataFileBytes == null)
            {
                lock (_webdataFileLock)
                {
                    if (_webdataFileBytes == null)
                    {
                        byte[] temp = IO.ReadFileFromZip(FirmwarePackageFile, _webdataFileEntry, -1, 0);
                        Thread.MemoryBarrier();
                        _webdataFileBytes = temp;
                    }
                }
            }

            return _webdataFileBytes;
        }

        /// <summary>
        /// Returns false for null or for any other type; otherwise it uses the CompareTo-based
        /// equality.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is OwlFirmware))
            {
                return false;
            }
            return Equals((OwlFirmware)obj);
        }

        /// <summary>
        /// The hash depends only on SwType, Version and whether the package is Factory, not on
        /// CreateDate.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }

        private static IDictionary<string, string> InitConversions()
        {
            return new ReadOnlyDictionary<string, string>(
                new Dictionary<string, string>
                    {
                        {"DPS", "GEI"},
                        {"ODX", "GEI"},
                        {"GS2", "ODS"}
                    });
        }

        private static IFirmware ToBase(OwlFirmware from)
        {
            return from;
        }

        /// <summary>
        /// A factory package needs oeminfo.txt, a firmware image (release.elf.bin.pkg or
        /// firmware.owl) and flashfile.bin. Each one that is missing, or whose header failed the
        /// check, raises FileNotFoundException.
        /// </summary>
        private void ProcessFactoryFirmware(
            string zipFileName, ZipEntry oemInfoFileEntry, string oemInfoText)
        {
            if (oemInfoFileEntry == null)
            {
                throw new FileNotFoundException(string.Format("Could not find oeminfo.txt file in firmware package \"{0}\"", zipFileName));
            }
            if (_firmwareFileEntry == null)
            {
                throw new FileNotFoundException(string.Format("Could not find release.elf.bin.pkg file in firmware package \"{0}\"", zipFileName));
            }
            if (_webdataFileEntry == null)
            {
                throw new FileNotFoundException(string.Format("Could not find flashfile.bin file in firmware package \"{0}\"", zipFileName));
            }

            // The first word must be three word characters, followed by an optional word and then
            // a dotted version. Example: "XYZ Rev 2.10.4b" gives type "XYZ" and version "2.10.4b".
            System.Text.RegularExpressions.Match match =
                System.Text.RegularExpressions.Regex.Match(
                    oemInfoText, @"(\w{3})\s*\w*\s+(\d\.\d+\.\d+\w*)", 
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                string tempswtype = match.Groups[1].Value;
                // A type listed in DevToFwTranslations is replaced by its mapped name; any other
                // type is kept as read.
                SwType = DeviceUtils.DevToFwTranslations.ContainsKey(tempswtype) ? DeviceUtils.DevToFwTranslations[tempswtype] : tempswtype;
                OEM = SwType;
                Version = new VersionNumber(match.Groups[2].Value, false);
                // The creation time comes from the zip timestamp of the firmware image entry,
                // converted to local time.
                CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
            }
            else
            {
                throw new FenvaRexException("Could not determine OWL firmware type of \"" + zipFileName + "\".");
            }


        }

        /// <summary>
        /// A public package needs readme.txt and a verified firmware.pkg. The software type was
        /// already taken from the first three bytes of firmware.pkg during the scan.
        /// </summary>
        private void ProcessPublicFirmware(
            string zipFileName, string buildTag, string readmeText, ZipEntry readmeFileEntry)
        {
            if (readmeFileEntry == null)
            {
                throw new FileNotFoundException(String.Format("Could not find readme.txt file in firmware package \"{0}\"", zipFileName));
            }
            if (_firmwareFileEntry == null)
            {
                throw new FileNotFoundException(String.Format("Could not find firmware.pkg file in firmware package \"{0}\"", zipFileName));
            }

            // load firmware version from readmeText
            SwType = DeviceUtils.DevToFwTranslations.ContainsKey(buildTag) ? DeviceUtils.DevToFwTranslations[buildTag] : buildTag;
            OEM = SwType;

            // Takes the first "Version" followed by a dotted number. Example: "Version 3.14.2a"
            // gives "3.14.2a".
            System.Text.RegularExpressions.Match match = System.Text.RegularExpressions.Regex.Match(
                readmeText, @"Version\s+(\d\.\d+\.\d+\w*)", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

            if (match.Success)
            {
                Version = new VersionNumber(match.Groups[1].Value, false);
                CreateDate = _firmwareFileEntry.DateTime.ToLocalTime();
            }
            else
            {
                throw new System.FormatException(string.Format("Could not determine {0} firmware type of \"{1}\".", HwType, zipFileName));
            }
        }

        /// <summary>
        /// Makes one forward pass over the archive. Names are lowercased and matched as substrings.
        /// Each entry kind is taken only once, and the first entry recognised locks in Public or
        /// Factory, so later names of the other kind are skipped.
        /// </summary>
        private void DeterminePackageFormat(
            string zipFileName, ref string buildTag, ref string buildDate, ref string readmeText, ref string oeminfoText,
            ref ZipEntry readmeFileEntry, ref ZipEntry oemInfoFileEntry)
        {
            using (ZipInputStream zis = new ZipInputStream(File.OpenRead(zipFileName)))
            {
                ZipEntry ze;

                while ((ze = zis.GetNextEntry()) != null)
                {
                    string fname = ze.Name.ToLower();

                    // The format is set even when the header check returns null. In that case the
                    // entry stays null and a later firmware.pkg entry may still be tried.
                    if (_firmwareFileEntry == null && fname.Contains("firmware.pkg") && _format != FileFormat.Factory)
                    {
                        _firmwareFileEntry = VerifyPublicFirmwareImage(zis, ze, out buildTag, out buildDate);
                        _format = FileFormat.Public;
                    }
                    else if (readmeFileEntry == null && fname.Contains("readme.txt") && _format != FileFormat.Factory)
                    {
                        readmeFileEntry = LoadFile(zis, ze, out readmeText);
                        _format = FileFormat.Public;
                    }
                    else if (_firmwareFileEntry == null && fname.Contains("release.elf.bin.pkg") && _format != FileFormat.Public)
                    {
                        // The entry is still null after a failed header check, and then a later
                        // release.elf.bin.pkg or firmware.owl entry can take its place.
                        _firmwareFileEntry = VerifyFactoryFirmwareImage(zis, ze);
                        _format = FileFormat.Factory;
                    }
                    else if (_firmwareFileEntry == null && fname.Contains("firmware.owl") && _format != FileFormat.Public)
                    {
                        _firmwareFileEntry = VerifyFactoryFirmwareImage(zis, ze);
                        _format = FileFormat.Factory;
                    }
                    else if (_webdataFileEntry == null && fname.Contains("flashfile.bin") && _format != FileFormat.Public)
                    {
                        // This branch also fills buildDate, so in a factory package the build date
                        // comes from the flashfile.bin header.
                        _webdataFileEntry = VerifyFactoryWebdataImage(zis, ze, out buildDate);
                        _format = FileFormat.Factory;
                    }
                    else if (oemInfoFileEntry == null && fname.Contains("oeminfo.txt") && _format != FileFormat.Public)
                    {
                        // The whole oeminfo.txt is read as ASCII text for the version regex in
                        // ProcessFactoryFirmware.
                        oemInfoFileEntry = LoadFile(zis, ze, out oeminfoText);
                        _format = FileFormat.Factory;
                    }
                }
            }
        }

        /// <summary>
        /// Reads the whole entry and decodes it as ASCII, so bytes above 0x7F become '?'. A
        /// short read throws IOException.
        /// </summary>
        private static ZipEntry LoadFile(ZipInputStream zis, ZipEntry ze,
            out string fileText)
        {
            Stream entry = zis.WithKnownLength(ze);
            int bytesRead = 0;
            // The buffer is sized to the entry's stated length, so an empty entry gives an empty
            // string.
            byte[] tmpbuf = new byte[entry.Length];
            fileText = null;

            while (bytesRead < tmpbuf.Length)
            {
                int tmp = entry.Read(tmpbuf, bytesRead, tmpbuf.Length - bytesRead);
                if (tmp <= 0) break;
                bytesRead += tmp;
            }

            if (bytesRead != tmpbuf.Length)
            {
                throw new IOException(String.Format("Failed to read data from file \"{0}\"", ze.Name));
            }

            fileText = Encoding.ASCII.GetString(tmpbuf);
            return ze;
        }

        

        /// <summary>
        /// Reads the first 63 bytes: the four-byte marker at offset 0 and the date at offset 32. If
        /// the marker does not match, it returns null and buildDate stays null.
        /// </summary>
        private static ZipEntry VerifyFactoryWebdataImage(ZipInputStream zis, ZipEntry ze, out string buildDate)
        {
            byte[] FlashFileHeader = new byte[] { 0xDE, 0xAD, 0xFA, 0xCE };
            int bytesRead = 0;
            byte[] tmpbuf = new byte[FactoryDateStringOffset + DateStringLength];
            buildDate = null;

            while (bytesRead < tmpbuf.Length)
            {
                int tmp = zis.Read(tmpbuf, bytesRead, tmpbuf.Length - bytesRead);
                if (tmp <= 0) break;
                bytesRead += tmp;
            }

            // An entry shorter than the header throws IOException, and that aborts the whole
            // constructor instead of skipping the entry.
            if (bytesRead != tmpbuf.Length)
            {
                throw new IOException(String.Format("Failed to read header from webdata file \"{0}\"", ze.Name));
            }

            if (tmpbuf.VerifyHeader(FlashFileHeader, 0))
            {
                buildDate = Encoding.ASCII.GetString(tmpbuf, FactoryDateStringOffset, DateStringLength).Trim(TrimChars);

                return ze;
            }

            return null;
        }

        /// <summary>
        /// Accepts the entry only if its first ten bytes equal the expected marker; otherwise it
        /// returns null.
        /// </summary>
        private static ZipEntry VerifyFactoryFirmwareImage(ZipInputStream zis,
            ZipEntry ze)
        {
            byte[] expectedheader = new[] { (byte)'O', (byte)'W', (byte)'L', (byte)'_',
                                        (byte)'M', (byte)'A', (byte)'J', (byte)'I',
                                        (byte)'C', (byte)'K', };
            int bytesRead = 0;
            byte[] tmpbuf = new byte[expectedheader.Length];

            while (bytesRead < tmpbuf.Length)
            {
                int tmp = zis.Read(tmpbuf, bytesRead, tmpbuf.Length - bytesRead);
                if (tmp <= 0) break;
                bytesRead += tmp;
            }

            if (bytesRead != tmpbuf.Length)
            {
                throw new IOException(String.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
            }

            if (tmpbuf.VerifyHeader(expectedheader, 0))
            {
                return ze;
            }

            return null;
        }

        /// <summary>
        /// Reads 66 bytes: a three-byte build tag at offset 0, the four-byte marker at offset 3 and
        /// the date at offset 35. If the marker does not match, both outputs stay null.
        /// </summary>
        private static ZipEntry VerifyPublicFirmwareImage(ZipInputStream zis,
            ZipEntry ze, out string buildTag, out string buildDate)
        {
            byte[] FlashFileHeader = new byte[] { 0xDE, 0xAD, 0xFA, 0xCE };
            int bytesRead = 0;
            byte[] tmpbuf = new byte[PublicDateStringOffset + DateStringLength];
            buildTag = null;
            buildDate = null;

            while (bytesRead < tmpbuf.Length)
            {
                int tmp = zis.Read(tmpbuf, bytesRead, tmpbuf.Length - bytesRead);
                if (tmp <= 0) break;
                bytesRead += tmp;
            }

            if (bytesRead != tmpbuf.Length)
            {
                throw new IOException(String.Format("Failed to read header from firmware.pkg file \"{0}\"", ze.Name));
            }

            if (tmpbuf.VerifyHeader(FlashFileHeader, 3))
            {
                // The three tag characters become SwType, after any DevToFwTranslations mapping,
                // in ProcessPublicFirmware.
                buildTag = Encoding.ASCII.GetString(tmpbuf, 0, 3);
                buildDate = Encoding.ASCII.GetString(tmpbuf, PublicDateStringOffset, DateStringLength).Trim(TrimChars);

                return ze;
            }

            return null;
        }

        /// <summary>
        /// The numeric order matters: CompareTo compares these values, so Factory sorts after
        /// Public when everything else ties.
        /// </summary>
        internal enum FileFormat
        {
            Unknown = 0,
            Public = 1,
            Factory = 2
        }

    }
}
