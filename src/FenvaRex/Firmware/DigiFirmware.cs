/*
 * Represents one Digi firmware package: a zip archive whose image entry carries a version tag near
 * its start. The path constructor scans the archive, and VerifyFirmwareImage reads the first 1024
 * bytes of a candidate entry to fill Version, SwType, OEM and CreateDate. The image bytes are
 * loaded only on the first GetFirmwareImage call and are then cached behind a lock. Ordering
 * compares SwType ordinally, then Version, then CreateDate, and equality and hashing build on that
 * ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;
using FenvaRex.Devices;
using DorteVel;
using DorteVel.Collections.Generic;

namespace FenvaRex.Firmware
{
    using System.Threading;

    internal class DigiFirmware : IFirmware, IComparable, IComparable<DigiFirmware>, IEquatable<DigiFirmware>
    {
        #region private members

        private readonly object _firmwareFileLock = new object();
        /// <summary>
        /// The version tag must lie within this many bytes at the start of the image entry; a
        /// matching entry shorter than this throws IOException and aborts the constructor.
        /// </summary>
        private const int TagLocationLimit = 1024;
        private readonly ZipEntry _firmwareFileEntry;
        private byte[] _firmwareFileBytes;

        private static IDictionary<string, string> InitConversions()
        {
            return new ReadOnlyDictionary<string,string>(new Dictionary<string, string>
                                            {
                                              {"RSM_DPS", "RSM_ZALBEZO"},
                                              {"RCM_DPS", "RCM_ZALBEZO"},
                                              {"RCM250V_DPS", "RCM250V_ZALBEZO"},

                                            });
        }


        private static readonly IDictionary<string, string> FirmwareConversions = InitConversions();

        #endregion

        /// <summary>
        /// Copies the metadata and shares the zip entry plus whatever image bytes the source had
        /// already cached; if the source had not loaded them yet, this copy loads its own on first
        /// use.
        /// </summary>
        internal DigiFirmware(DigiFirmware fw)
        {
            SwType = fw.SwType;
            OEM = fw.OEM;
            CreateDate = fw.CreateDate;
            Version = new VersionNumber(fw.Version);
            FirmwarePackageFile = fw.FirmwarePackageFile;
            _firmwareFileEntry = fw._firmwareFileEntry;
            _firmwareFileBytes = fw._firmwareFileBytes;
        }


        /// <summary>
        /// Throws FileNotFoundException if the path does not exist or no entry passes verification,
        /// so a constructed instance always has an image entry and its metadata.
        /// </summary>
        internal DigiFirmware(string zipFileName)
        {
            _firmwareFileEntry = null;
            _firmwareFileBytes = null;

            if (File.Exists(zipFileName))
            {
                using (var zipFileStream = new ZipInputStream(File.OpenRead(zipFileName)))
                {
                    ZipEntry ze;
                    while ((ze = zipFileStream.GetNextEntry()) != null)
                    {
                        string name = ze.Name.ToLower();
                        
                        // Names are lowercased first, so "Image.BIN" also matches. Once one entry
                        // verifies, later entries are skipped, while an entry whose tag does not
                        // match returns null and the scan goes on.
                        if (_firmwareFileEntry == null && name.Contains("image.bin"))
                            _firmwareFileEntry = VerifyFirmwareImage(zipFileStream, ze);
                    }
                    
                    // Note: Do NOT call zipFileStream.Close() explicitly... that is the job of the using(...) statement
                }

                if (_firmwareFileEntry == null)
                    throw new FileNotFoundException("Could not find firmware.img file in firmware package \"" + zipFileName +
                                                    "\"");

                FirmwarePackageFile = zipFileName;
            }
            else
            {
                throw new FileNotFoundException("File \"" + zipFileName + "\" does not exist.", zipFileName);
            }
        }

        #region private methods

        /// <summary>
        /// Reads from the stream at its current position, so it must run right after GetNextEntry
        /// returned ze; the metadata properties are set only on a match.
        /// </summary>
        private ZipEntry VerifyFirmwareImage(ZipInputStream zis, ZipEntry ze)
        {
            //read the the first 1024 bytes of data so we can check the version 
            int numRead = 0;
            var buffer = new byte[TagLocationLimit];
            int count;
            // Read may return fewer bytes than asked for, so the loop keeps filling the rest of
            // the buffer until 1024 bytes arrive or the stream ends.
            while (numRead != TagLocationLimit)
            {
                count = zis.Read(buffer, numRead, TagLocationLimit - numRead);
                if (count <= 0) break;
                numRead += count;
            }

            if (numRead != TagLocationLimit) 
                throw new IOException(string.Format("Failed to version tag from firmware file \"{0}\"", ze.Name));
            string s = Encoding.ASCII.GetString(buffer);
            // Group 1 is one digit, a dot, at least two digits and any further non-space
            // characters; group 2 is the text up to the closing @@@. Example:
            // "@@@2.05@@@2.05_X@@@" gives version "2.05" and SwType "2.05_X".
            Match m = Regex.Match(s, @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
            // Note: because we made the minimum number of decimal digits 2 in the regex, we
            // can remove leading zeros, because we know the first digit is the MSD and the 
            // second digit is to distinguish from an extra significant digit of a ver. number
            if (m.Success)
            {
                Version = new VersionNumber(m.Groups[1].Value, false);
                SwType = m.Groups[2].Value;
                // OEM typically follows "version_"
                int oemIdx = m.Groups[2].Value.IndexOf('_')+1;
                // Takes the text after the first underscore, so the example gives OEM "X". With no
                // underscore, IndexOf returns -1, the start index becomes 0, and OEM is the whole
                // of group 2.
                OEM = m.Groups[2].Value.Substring(oemIdx, m.Groups[2].Value.Length-oemIdx);
                CreateDate = ze.DateTime.ToLocalTime();
            }
            else
                return null;

            return ze;
        }

        #endregion

        #region public factory methods

        public static List<IFirmware> ToListOfBase(List<DigiFirmware> list)
        {
            Converter<DigiFirmware, IFirmware> converter = ToBase;
            return list.ConvertAll(converter);
        }

        #endregion

        #region public methods

        internal static IDictionary<string, string> OEMConversions
        {
            get {  return FirmwareConversions;}
        }

        public string FirmwareFileName
        {
            get
            {
                if (_firmwareFileEntry == null) throw new NullReferenceException("No image.bin file for Digi firmware " + SwType);
                return _firmwareFileEntry.Name;
            }
        }

        /// <summary>
        /// Example: two packages with the same type and version that differ only in date sort
        /// earlier-first, and they are not Equal.
        /// </summary>
        public int CompareTo(DigiFirmware other)
        {

            if (SwType == other.SwType)
            {
                return Version.Equals(other.Version) ? CreateDate.CompareTo(other.CreateDate) : Version.CompareTo(other.Version);
            }
            return string.CompareOrdinal(SwType, other.SwType);
        }

        public bool Equals(DigiFirmware other)
        {
            return Equals(this, other);
        }

        #endregion

        #region properties

        public HardwareType HwType { get { return HardwareType.Digi; } }
        public string SwType { get; private set; }
        public string OEM { get; private set; }  // OEM is PDU type for Digi.
        public VersionNumber Version { get; private set; }
        public DateTime CreateDate { get; private set; }
        public string FirmwarePackageFile { get; private set; }

        #endregion

        #region overrides

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendFormat("{0} {1}", SwType, Version);
            return sb.ToString();
        }

        public int CompareTo(object other)
        {
            return CompareTo((DigiFirmware) other);
        }

        public static bool Equals(DigiFirmware x, DigiFirmware y)
        {
            return x.CompareTo(y) == 0;
        }

        /// <summary>
        /// Double-checked locking: the unlocked test skips the lock once the bytes are cached, and
        /// the second test inside the lock stops two threads that both saw null from each reading
        /// the archive.
        /// </summary>
        public byte[] GetFirmwareImage()
        {
            if (_firmwareFileEntry == null) 
                throw new NullReferenceException("No image.bin file for firmware " + SwType + " in archive " + FirmwarePackageFile + ".");
            if (_firmwareFileBytes == null)
            {
                lock (_firmwareFileLock)
                {
                    if (_firmwareFileBytes == null)
                    {
                        var firmwareFileBytes = IO.ReadFileFromZip(FirmwarePackageFile, _firmwareFileEntry);
                        Thread.MemoryBarrier(); // Ensure all writes are completed before setting the read bytes.
                        _firmwareFileBytes = firmwareFileBytes;
                    }
                }
            }
            return _firmwareFileBytes;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is DigiFirmware))
                return false;
            return Equals((DigiFirmware)obj);
        }

        /// <summary>
        /// Hashes the "SwType Version" text from ToString, which leaves out CreateDate, so packages
        /// that differ only by date share a hash while comparing unequal.
        /// </summary>
        public override int GetHashCode()
        {
            return ToString().GetHashCode();
        }
    
        private static IFirmware ToBase(DigiFirmware from)
        {
            return from;
        }
        #endregion
    }
}
