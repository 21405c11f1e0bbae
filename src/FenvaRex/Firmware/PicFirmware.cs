/*
 * Holds one PIC firmware image in memory with its software type, version and bootloader version
 * range. LoadFromFile reads a file, and GenerateFirmwareList passes its bytes to VerifyAndDecode.
 * VerifyAndDecode undoes the XOR encoding unless the data already starts with ';', parses the
 * header line, checks the checksum of each ':' data line before any ";P" line, checks the line
 * count and collects extra ';' header lines. Each name found, and each alias from PICAliases,
 * becomes its own PicFirmware, and all of them share one byte array. The constructor fixes
 * IsSlowBootloader from the type and version.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using DorteVel;
using DorteVel.Collections.Generic;

namespace FenvaRex.Firmware
{
    internal class PicFirmware : IComparable<PicFirmware>, IEquatable<PicFirmware>
    {
        /// <summary>
        /// Several of these names are keys or values in PICAliases. The two delta names and the
        /// 6621 bootloader name decide IsSlowBootloader.
        /// </summary>
        internal const string RsoPicString = "OUTPUT-GOOSE";
        internal const string RsoCloakString = "CLIM-REL-TA6-DB";

        internal const string RsePicString = "SUPERGOOS";
        internal const string RseCloakString = "CLIM-THLFSA3-DB";

        internal const string RsebPicString = "WXGOOS";
        internal const string RsebCloakString = "CLIM-THLFSA3";

        internal const string EcHostPicString = "ODS-EC";
        internal const string EcFanPicString = "ODS-FAN";

        internal const string RseBootloaderString = "GSE1";
        internal const string RsoBootloaderString = "GOBA";
        internal const string DmBootloaderString = "DMD1";
        internal const string OwtBootloaderString = "T1AA";
        internal const string EcHostBootloaderString = "OEHA";
        internal const string EcFanBootloaderString = "OFEA";

        internal const string DmPicString = "DM";
        internal const string OwtPicString = "1-WIRE-TESTER";
        internal const string IoePicString = "IOEXPANDER";

        internal const string RCMShortName = "RCM";
        internal const string RCMLCSlavePicString = "RCM-LC";
        internal const string RCMLCSlaveBootloaderString = "RmAA";
        internal const string RCUShortName = "RCU";
        internal const string RCULCSlavePicString = "RCU-LC";
        internal const string RCULCSlaveBootloaderString = "RuAA";
        internal const string RCOShortName = "RCO";
        internal const string RCONSSlavePicString = "RCO-NS";
        internal const string RCONSSlaveBootloaderString = "RoAA";
        
        internal const string RCDeltaPicString = "RCM-DELTA";
        internal const string RCDeltaCloakString = "POW-SWI-250-DB";
        internal const string RCDelta6622BootloaderString = "MdGA";
        internal const string RCDelta6621BootloaderString = "MdHA";


        

        /// <summary>
        /// Not copied: every instance built by one LoadFromFile call holds the same array, and
        /// GetFirmwareImage hands out that reference.
        /// </summary>
        private readonly byte[] _firmwareFileBytes;

        /// <summary>
        /// Maps a header name to a second name. GenerateFirmwareList adds that second name with the
        /// same version. All keys are upper case, matching the uppercased names being looked up.
        /// </summary>
        static private IDictionary<string, string> InitPicAliases()
        {
            return new ReadOnlyDictionary<string, string>(
               new Dictionary<string, string>
                {
                    {"DM48", DmPicString},
                    {"DM16", DmPicString},
                    {RsePicString, RseCloakString},
                    {RsebPicString, RsebCloakString},
                    {RsoPicString, RsoCloakString},
                    {RCMLCSlavePicString, RCMShortName},
		            {RCULCSlavePicString, RCUShortName},
		            {RCONSSlavePicString, RCOShortName},
                    {RCDeltaPicString, RCDeltaCloakString}
                });
        }

        public VersionNumber Version { get; private set; }

        public string SwType { get; private set; }

        public string OEM
        {
            [DebuggerStepThrough]
            get { return "ALL"; }
        }

        /// <summary>
        /// Returns the current time on each read, so two reads differ and it says nothing about the
        /// file.
        /// </summary>
        public DateTime CreateDate
        {
            [DebuggerStepThrough]
            get { return DateTime.Now; }
        }

        public string FirmwarePackageFile
        {
            [DebuggerStepThrough]
            get { return ""; }
        }

        /// <summary>
        /// LoadFromFile sets both bounds to FirmwareList.BootloaderVersion.
        /// </summary>
        public VersionNumber MinVersion { get; private set; }

        public VersionNumber MaxVersion { get; private set; }

        public bool IsSlowBootloader { get; private set; }

        /// <summary>
        /// Orders by SwType, then Version, then MinVersion, then MaxVersion.
        /// </summary>
        [DebuggerStepThrough]
        public int CompareTo(PicFirmware other)
        {
            if (SwType == other.SwType)
            {
                if (Version == other.Version)
                {
                    if (MinVersion == other.MinVersion)
                    {
                        return MaxVersion.CompareTo(other.MaxVersion);
                    }
                    return MinVersion.CompareTo(other.MinVersion);
                }
                return Version.CompareTo(other.Version);
            }
            // String.CompareTo uses the current culture, unlike the ordinal comparison in
            // OwlFirmware.
            return SwType.CompareTo(other.SwType);
        }

        /// <summary>
        /// Casts without checking the type, so any other argument type throws InvalidCastException.
        /// </summary>
        [DebuggerStepThrough]
        public int CompareTo(object other)
        {
            return CompareTo((PicFirmware)other);
        }

        [DebuggerStepThrough]
        public bool Equals(PicFirmware other)
        {
            return Equals(this, other);
        }

        /// <summary>
        /// Calls CompareTo on x, so x must not be null.
        /// </summary>
        [DebuggerStepThrough]
        public static bool Equals(PicFirmware x, PicFirmware y)
        {
            return x.CompareTo(y) == 0;
        }

        /// <summary>
        /// Example: "ABC 1.2.3".
        /// </summary>
        [DebuggerStepThrough]
        public override string ToString()
        {
            return string.Format("{0} {1}",
                SwType, Version);
        }

        /// <summary>
        /// Rejects an empty type, a null version or minimum, and null or empty data. maxVersion is
        /// not checked and may be null.
        /// </summary>
        [DebuggerStepThrough]
        public PicFirmware(string swType, VersionNumber versionNumber,
            VersionNumber minVersion, VersionNumber maxVersion,
            byte[] firmwareData)
        {
            if ( string.IsNullOrEmpty(swType) )
            {
                throw new ArgumentException(
                    "Null or empty swType passed to PicFirmware.", "swType");
            }
            if ( versionNumber == null )
            {
                throw new ArgumentNullException(
                    "versionNumber", "Null version passed to PicFirmware.");
            }
            if ( minVersion == null )
            {
                throw new ArgumentNullException(
                    "minVersion", "Null minimum version passed to PicFirmware.");
            }
            if ( (firmwareData == null) || (firmwareData.Length == 0) )
            {
                throw new ArgumentException("Null or empty firmwareData passed to PicFirmware.",
                    "firmwareData");
            }

            SwType = swType;
            Version = versionNumber;
            MinVersion = minVersion;
            MaxVersion = maxVersion;

            // Must follow the assignments, since UseSlowBootloader reads SwType and Version.
            IsSlowBootloader = UseSlowBootloader();

            _firmwareFileBytes = firmwareData;
        }

        /// <summary>
        /// The 6621 delta bootloader always uses the slow path; the delta PIC and its cloak name
        /// use it only at major version 6. The bootloader name is matched in any case, since
        /// LoadFromFile uppercases the names it reads.
        /// </summary>
        private bool UseSlowBootloader()
        {
            if (string.Equals(SwType, PicFirmware.RCDelta6621BootloaderString, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            // This match is case-sensitive; both delta names are already upper case, so uppercased
            // names still match.
            switch (SwType)
            {
                case PicFirmware.RCDeltaPicString:
                case PicFirmware.RCDeltaCloakString:
                    // Example: "RCM-DELTA" at major version 6 uses the slow bootloader, and at
                    // major version 5 it does not.
                    return Version.Major == 6;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Reads the whole file and returns, for every name found, a one-entry list keyed by the
        /// bootloader version. All entries share the same byte array. Only IOException is wrapped
        /// in FenvaRexException.
        /// </summary>
        internal static IDictionary<string, SortedList<VersionNumber, PicFirmware>> LoadFromFile(string fileName)
        {
            BinaryReader fileReader = null;
            FileStream fileStream = null;
            byte[] fileBytes = null;

            try
            {
                fileStream = new FileStream(fileName, FileMode.Open,
                                            FileAccess.Read, FileShare.Read);
                fileReader = new BinaryReader(fileStream,
                                              Encoding.ASCII);

                // Reads the whole file in one call.
                fileBytes = fileReader.ReadBytes((int)fileStream.Length);
            }
            catch (IOException e)
            {
                throw new FenvaRexException(string.Format(
                    "Unable to open PIC firmware '{0}'.", fileName), e);
            }
            finally
            {
                // The reader and stream are closed on both the success and the failure paths.
                if (fileReader != null)
                {
                    fileReader.Close();
                }
                if (fileStream != null)
                {
                    fileStream.Close();
                }
            }

            string hdr;
            // hdr is the name from the first line; list holds the extra header names and aliases,
            // in file order.
            IList<SettableKeyValuePair<string, VersionNumber>> list = GenerateFirmwareList(fileBytes, out hdr);
            // The capacity allows one slot for the main header plus one per listed name.
            IDictionary<string, SortedList<VersionNumber, PicFirmware>> result = new Dictionary<string, SortedList<VersionNumber, PicFirmware>>(list.Count + 1);

            hdr = hdr.ToUpperInvariant();
            // The main header takes the version of the first extra header line, and it is added
            // only when at least one such line exists. Example: ";ABC-250" then ";XYZ 1.2.3" gives
            // "ABC" and "XYZ", both at 1.2.3.
            if (list.Count > 0)
            {
                result.Add(hdr, new SortedList<VersionNumber, PicFirmware>());
                result[hdr].Add(FirmwareList.BootloaderVersion, new PicFirmware(hdr, list[0].Value,
                                        FirmwareList.BootloaderVersion, FirmwareList.BootloaderVersion,
                                        fileBytes));

            }


            // Dictionary.Add throws ArgumentException if a name repeats, including a name equal to
            // the main header or an alias that is already present.
            foreach (SettableKeyValuePair<string, VersionNumber> pair in list)
            {
                result.Add(pair.Key.ToUpperInvariant(),
                    new SortedList<VersionNumber, PicFirmware>(1));

                result[pair.Key.ToUpperInvariant()].Add(FirmwareList.BootloaderVersion, new PicFirmware(
                    pair.Key.ToUpperInvariant(), pair.Value, FirmwareList.BootloaderVersion,
                    FirmwareList.BootloaderVersion, fileBytes));
            }

            return result;
        }

        /// <summary>
        /// Each extra header line is split at the first space into an uppercased name and a
        /// version. Lines without both parts are skipped.
        /// </summary>
        private static IList<SettableKeyValuePair<string, VersionNumber>> GenerateFirmwareList(
            byte[] firmwareData, out string header)
        {
            IList<SettableKeyValuePair<string, VersionNumber>> result =
                new List<SettableKeyValuePair<string, VersionNumber>>();
            IList<string> foundHeaders = new List<string>();

            int fileLineCount;

            VerifyAndDecode(firmwareData, out header,
                            out fileLineCount, foundHeaders);

            foreach (string txt in foundHeaders)
            {
                // Example: "xyz 1.2.3" gives the tokens "xyz" and "1.2.3".
                string[] tokens = txt.Split(new[] { ' ' }, 2,
                                            StringSplitOptions.
                                                RemoveEmptyEntries);
                if (tokens.Length == 2)
                {
                    string key = tokens[0].ToUpperInvariant();
                    string version = tokens[1];

                    result.Add(key, new VersionNumber(version, true));

                    // The alias gets its own VersionNumber parsed from the same text.
                    if (PICAliases.ContainsKey(key))
                    {
                        result.Add(PICAliases[key], new VersionNumber(version, true));
                    }
                }
            }

            return result;
        }

        [DebuggerStepThrough]
        public byte[] GetFirmwareImage()
        {
            return _firmwareFileBytes;
        }

        /// <summary>
        /// Passes null for foundHeaders, so extra header lines are skipped rather than collected.
        /// </summary>
        internal byte[] VerifyAndDecode(out string header, out int fileLineCount)
        {
            return VerifyAndDecode(_firmwareFileBytes, out header, out fileLineCount, null);
        }

        /// <summary>
        /// Returns the decoded bytes and outputs the header name and the line count declared in the
        /// first line. Any structural or checksum problem throws FormatException.
        /// </summary>
        internal static byte[] VerifyAndDecode(byte[] firmwareData, out string header, out int fileLineCount, IList<string> foundHeaders)
        {
            byte[] blockBytes = DecodeFirmware(firmwareData, (byte)';');

            // If this fails, neither the plain nor the decoded data started with ';'.
            if (blockBytes[0] != ';')
            {
                throw new FormatException(string.Format("Invalid PIC firmware: Missing leading ';' got: {0}", blockBytes[0]));
            }

            if (foundHeaders != null)
            {
                // Clearing lets a caller reuse its list; the entries are then only from this file.
                foundHeaders.Clear();
            }
            MemoryStream stream = null;
            StreamReader fileReader = null;
            int fileLineIndex = 0;
            try
            {
                stream = new MemoryStream(blockBytes);
                fileReader = new StreamReader(stream);
                string lineString = fileReader.ReadLine();

                if (lineString == null)
                {
                    throw new FormatException("Unable to read firmware header line.");
                }
                
                // Example: ";ABC-250" or "; ABC 250" gives header "ABC" and 250 expected data
                // lines. \w does not match '-', so the name stops at the first hyphen.
                Match match = Regex.Match(lineString, @";\s{0,1}(\w+)[-\s](\d+)");

                if (match.Success)
                {
                    if(!Int32.TryParse(match.Groups[2].Value, out fileLineCount))
                    {
                        throw new FormatException(string.Format("Invalid PIC firmware: Invalid line count.  Got '{0}'", match.Groups[2].Value));
                    }
                    header = match.Groups[1].Value;
                }
                else
                {
                    throw new FormatException("Unable to parse firmware header line.");
                }

                lineString = fileReader.ReadLine();

                while (lineString != null)
                {
                    // Blank lines are skipped and neither counted nor checked.
                    if (lineString.Length == 0)
                    {
                        lineString = fileReader.ReadLine();
                    }
                    else
                    {
                        // Only ':' lines count toward the declared total, and only they have a
                        // checksum.
                        if (lineString[0] == ':')
                        {
                            ++fileLineIndex;
                        }
                        else if (lineString[0] == ';')
                        {
                            // new for multiple header lines..if we found "PROD" we are done, else continue to parse
                            if (lineString[1] == 'P')
                            {
                                // Lines after this one are neither checked nor counted, so the
                                // final count covers only the data lines seen before it.
                                break;
                            }
                            if (foundHeaders != null)
                            {
                                // Stored without the leading ';', trimmed, and with any quotes at
                                // the ends removed.
                                foundHeaders.Add(lineString.Substring(1).Trim().Trim(new[] { '\"' }));
                            }
                            lineString = fileReader.ReadLine();
                            continue;
                        }
                        else
                        {
                            throw new FormatException(string.Format("Bad line: {0}", lineString));
                        }

                        // Every hex pair after ':' except the last one is summed modulo 256. The
                        // last pair must be the two's complement of that sum. Example:
                        // ":0300300002337A1E": 03+00+30+00+02+33+7A = 0xE2, and 0x100 - 0xE2 =
                        // 0x1E.
                        byte checksum = 0;

                        for (int x = 1; x < lineString.Length - 2; x += 2)
                        {
                            checksum += HexEncoding.HexToByte(lineString.Substring(x, 2));
                        }

                        // The cast to byte keeps a zero sum valid: 0x100 - 0 becomes 0x00.
                        if (HexEncoding.HexToByte(lineString.Substring(lineString.Length - 2, 2)) !=
                            (byte)(0x100 - checksum))
                        {
                            throw new FormatException(string.Format("Invalid PIC firmware: Bad checksum on line {0}.  Got '{1}', expected '{2:X2}'", fileLineIndex, lineString.Substring(lineString.Length - 2, 2), (byte)(0x100 - checksum)));
                        }

                        lineString = fileReader.ReadLine();
                    }
                }
            }
            finally
            {
                if (fileReader != null)
                {
                    fileReader.Close();
                }
                if (stream != null)
                {
                    stream.Close();
                }
            }

            // The count declared in the header must equal the number of ':' lines seen before any
            // ";P" line.
            if (fileLineIndex != fileLineCount)
            {
                throw new FormatException(string.Format("Invalid PIC firmware: Bad line count.  Expected {0} lines, found {1}.", fileLineCount, fileLineIndex));
            }

            return blockBytes;
        }

        /// <summary>
        /// Data that already starts with startByte is returned unchanged. Otherwise byte i is XORed
        /// with 13 × (i + 1) modulo 256.
        /// </summary>
        internal static byte[] DecodeFirmware(byte[] firmwareBytes, byte startByte = (byte)';')
        {
            byte[] decodedBytes = new byte[firmwareBytes.Length];

            if (firmwareBytes[0] == startByte)
            {
                return firmwareBytes;
            }

            // Key trace: byte 0 uses 13, byte 1 uses 26, and byte 19 uses 260 mod 256 = 4, since
            // the byte counter wraps.
            byte offset = 13;

            for (int x = 0; x < firmwareBytes.Length; ++x)
            {
                decodedBytes[x] = (byte)(firmwareBytes[x] ^ offset);
                offset += 13;
            }

            return decodedBytes;
        }

        /// <summary>
        /// Declared last, but it depends on no other static field, so this static initialiser runs
        /// before any method can use it.
        /// </summary>
        private static readonly IDictionary<string, string> PICAliases = InitPicAliases();
    }
}
