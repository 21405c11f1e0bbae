/*
 * Keeps an index of firmware packages and picks the right one for a device. FindFirmware locks a
 * shared mutex and walks a directory tree. Each zip goes to ProcessFirmwareZipFile, which
 * classifies the archive by its entry names, builds the matching firmware object and files it into
 * one of several per-family dictionaries whose lists stay sorted oldest to newest. GetAllFirmware
 * answers lookups by OEM, software type and hardware type, swapping in a converted type's list
 * when that list holds equal or newer firmware, and GetNewestFirmware takes the top of that order.
 * A separate static table, built once when the type loads, maps PIC type names to resource images,
 * and the GetNewestPicFirmware overloads choose one from it by the chip's current version.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using FenvaRex.Devices;
using FenvaRex.Devices.Meters;
using FenvaRex.Devices.Xml;
using GALVITEC;
using DorteVel;
using DorteVel.Collections.Generic;
using ICSharpCode.SharpZipLib.Zip;

namespace FenvaRex.Firmware {
    /// <summary>
    /// One instance holds the firmware found by a single scan; the static members hold the PIC
    /// table and helpers that need no instance.
    /// </summary>
    internal class FirmwareList {
        /// <summary>
        /// Must stay declared above PicCodes: static field initializers run in textual order, so
        /// InitPicCodeDict reads this field and would see null if it came later. In
        /// FindNewestPicFirmware, a MaxVersion equal to this value lifts the upper limit.
        /// </summary>
        private static readonly VersionNumber bootloaderVersion = new VersionNumber("0.00", true);

        #region static variables
        /// <summary>
        /// Maps a PIC type name to its firmware entries keyed by version. GetNewestPicFirmware
        /// falls back to this table when the caller passes none of its own.
        /// </summary>
        private static readonly IDictionary<string, SortedList<VersionNumber, PicFirmware>> PicCodes = InitPicCodeDict();
        #endregion

        #region static methods
        /// <summary>
        /// Several type names are added with the same SortedList instance, so they act as aliases
        /// that see identical entries. The lists for the short names are keyed by the bootloader
        /// version rather than by a release version.
        /// </summary>
        private static IDictionary<string, SortedList<VersionNumber, PicFirmware>> InitPicCodeDict() {
            IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes = new Dictionary<string, SortedList<VersionNumber, PicFirmware>>();
            
            // RSE
            VersionNumber rse1Max = new VersionNumber("6.03", true);
            SortedList<VersionNumber, PicFirmware> rse1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { rse1Max, new PicFirmware("SUPERGOOS", rse1Max, rse1Max, bootloaderVersion, Properties.Resources.PIC_RSE_V603) },
            };
            SortedList<VersionNumber, PicFirmware> rse2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { rse1Max, new PicFirmware("WXGOOS", rse1Max, rse1Max, bootloaderVersion, Properties.Resources.PIC_RSE_V603) },
            };
            SortedList<VersionNumber, PicFirmware> rse3Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("GSE1", rse1Max, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_RSE_V603) },
            };
            // Dictionary.Add throws on a repeated key. Because this runs from a static
            // initializer, a duplicate name here would make every use of FirmwareList fail with
            // TypeInitializationException.
            picCodes.Add("SUPERGOOS", rse1Fw);
            // Shares rse1Fw with SUPERGOOS, so both names resolve to the same entry.
            picCodes.Add("CLIM-THLFSA3-DB", rse1Fw);
            picCodes.Add("WXGOOS", rse2Fw);
            picCodes.Add("CLIM-THLFSA3", rse2Fw);
            picCodes.Add("GSE1", rse3Fw);


            // RSO
            VersionNumber rso1Min = new VersionNumber("1.03", true);
            VersionNumber rso1Max = new VersionNumber("1.02", true);
            SortedList<VersionNumber, PicFirmware> rso1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { rso1Max, new PicFirmware("OUTPUT-GOOSE", rso1Min, rso1Max, bootloaderVersion, Properties.Resources.PIC_RSO_V103) },
            };
            SortedList<VersionNumber, PicFirmware> rso2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("GOBA", rso1Min, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_RSO_V103) },
            };
            picCodes.Add("OUTPUT-GOOSE", rso1Fw);
            picCodes.Add("CLIM-REL-TA6-DB", rso1Fw);
            picCodes.Add("GOBA", rso2Fw);


            // DM
            VersionNumber dmMin = new VersionNumber("3.01", true);
            VersionNumber dmMax = new VersionNumber("2.01", true);
            SortedList<VersionNumber, PicFirmware> dm1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { dmMin, new PicFirmware("DM", dmMin, dmMax, bootloaderVersion, Properties.Resources.PIC_DM_V301) },
            };
            SortedList<VersionNumber, PicFirmware> dm2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("DMD1", dmMin, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_DM_V301) },
            };
            picCodes.Add("DM", dm1Fw);
            picCodes.Add("DMD1", dm2Fw);

            // 1-Wire-Tester
            VersionNumber owtMin = new VersionNumber("1.00", true);
            VersionNumber owtMax = new VersionNumber("1.00", true);
            SortedList<VersionNumber, PicFirmware> owt1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { owtMin, new PicFirmware("1-WIRE-TESTER", owtMin, owtMax, bootloaderVersion, Properties.Resources.PIC_OWT_V100) },
            };
            SortedList<VersionNumber, PicFirmware> owt2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("T1AA", owtMin, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_OWT_V100) },
            };
            picCodes.Add("1-WIRE-TESTER", owt1Fw);
            picCodes.Add("T1AA", owt2Fw);
            
            // IOExpander
            VersionNumber ioeMin = new VersionNumber("1.11", true);
            VersionNumber ioeMax = new VersionNumber("1.11", true);
            SortedList<VersionNumber, PicFirmware> ioe1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { ioeMin, new PicFirmware("IOEXPANDER", ioeMin, ioeMax, bootloaderVersion, Properties.Resources.PIC_IOE_V111) },
            };
            picCodes.Add("IOEXPANDER", ioe1Fw);

            // ECHost
            VersionNumber ec1Min = new VersionNumber("5.00", true);
            VersionNumber ec1Max = new VersionNumber("4.02", true);
            SortedList<VersionNumber, PicFirmware> ec1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { ec1Min, new PicFirmware("ODS-EC", ec1Min, ec1Max, bootloaderVersion, Properties.Resources.PIC_EC_HOST_V500_SN) },
            };
            SortedList<VersionNumber, PicFirmware> ec2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("OEHA", ec1Min, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_EC_HOST_V500_SN) },
            };
            picCodes.Add("ODS-EC", ec1Fw);
            picCodes.Add("OEHA", ec2Fw);

            // ECFan
            VersionNumber fan1Min = new VersionNumber("3.00", true);
            VersionNumber fan1Max = new VersionNumber("2.01", true);
            SortedList<VersionNumber, PicFirmware> fan1Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { fan1Min, new PicFirmware("ODS-FAN", fan1Min, fan1Max, bootloaderVersion, Properties.Resources.PIC_EC_FAN_V300) },
            };
            SortedList<VersionNumber, PicFirmware> fan2Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("OFEA", fan1Min, bootloaderVersion, bootloaderVersion, Properties.Resources.PIC_EC_FAN_V300) },
            };
            picCodes.Add("ODS-FAN", fan1Fw);
            picCodes.Add("OFEA", fan2Fw);

            //RCM Delta
            VersionNumber rcm1Min = new VersionNumber("5.04", true);
            VersionNumber rcm1Max = new VersionNumber("5.00m", true);
            VersionNumber rcm1RtnV = new VersionNumber("5.99", true);
            VersionNumber rcm2Min = new VersionNumber("6.04", true);
            VersionNumber rcm2Max = new VersionNumber("6.00", true);
            // Reads the static property, which returns bootloaderVersion; this works only because
            // that field is initialized before PicCodes.
            VersionNumber rcm2RtnV = BootloaderVersion;
            // The only list here with two entries. SortedList orders them by key, 5.04 before
            // 6.04, and adding a key twice would throw during initialization.
            SortedList<VersionNumber, PicFirmware> rcm1Fw = new SortedList<VersionNumber, PicFirmware>(2) {
                { rcm1Min, new PicFirmware("RCM-DELTA", rcm1Min, rcm1Max, rcm1RtnV, Properties.Resources.PIC_RCM_DELTA_V504) },
                { rcm2Min, new PicFirmware("RCM-DELTA", rcm2Min, rcm2Max, rcm2RtnV, Properties.Resources.PIC_RCM_DELTA_V604) },
            };
            SortedList<VersionNumber, PicFirmware> rcm3Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("MdGA", rcm1Min, bootloaderVersion, rcm1RtnV, Properties.Resources.PIC_RCM_DELTA_V504) },
            };
            SortedList<VersionNumber, PicFirmware> rcm4Fw = new SortedList<VersionNumber, PicFirmware>(1) {
                { bootloaderVersion, new PicFirmware("MdHA", rcm2Min, bootloaderVersion, rcm2RtnV, Properties.Resources.PIC_RCM_DELTA_V604) },
            };
            picCodes.Add("RCM-DELTA", rcm1Fw);
            picCodes.Add("POW-SWI-250-DB", rcm1Fw);
            picCodes.Add("MdGA", rcm3Fw);
            picCodes.Add("MdHA", rcm4Fw);
            return picCodes;
        }

        /// <summary>
        /// Init a FirmwareList object with the given directory.
        /// </summary>
        /// <param name="path">The firmware path used to initialize the list object.</param>
        public FirmwareList(string path = "") {
            // Only prepares empty stores and records the path; no files are read until
            // ProcessDirectory or ProcessFirmwareZipFile runs.
            EMFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            DigiFirmware = new Dictionary<string, List<IFirmware>>();
            OwlFirmware = new Dictionary<string, List<IFirmware>>();
            QuetzalFirmware = new Dictionary<string, List<IFirmware>>();
            BlackBirdFirmware = new Dictionary<string, Dictionary<string, List<IFirmware>>>();
            PartnerFirmware = new Dictionary<HardwareType, Dictionary<string, List<IFirmware>>>();
            SkippedFiles = new List<SettableKeyValuePair<FileInfo, string>>();

            // Stored as given; FindFirmware passes the full name of the scanned directory.
            Path = path;
        }

        /// <summary>
        /// Nested by OEM, then by software type, with each list kept in ascending version order.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> EMFirmware { get; private set; }
        /// <summary>
        /// Keyed by software type only; the OEM plays no part for the Digi, Owl and Quetzal stores.
        /// </summary>
        public Dictionary<string, List<IFirmware>> DigiFirmware { get; private set; }
        public Dictionary<string, List<IFirmware>> OwlFirmware { get; private set; }
        public Dictionary<string, List<IFirmware>> QuetzalFirmware { get; private set; }
        /// <summary>
        /// Same OEM-then-software-type nesting as EMFirmware. The OEM key "ALL" serves as a
        /// fallback in GetAllFirmware.
        /// </summary>
        public Dictionary<string, Dictionary<string, List<IFirmware>>> BlackBirdFirmware { get; private set; }
        /// <summary>
        /// Catch-all for hardware types without a dedicated store, keyed by the HardwareType value
        /// itself and then by software type.
        /// </summary>
        public Dictionary<HardwareType, Dictionary<string, List<IFirmware>>> PartnerFirmware { get; private set; }

        /// <summary>
        /// Each zip that raised a ZipException, paired with the exception message; Clear does not
        /// reset this list.
        /// </summary>
        public IList<SettableKeyValuePair<FileInfo, string>> SkippedFiles { get; private set; }

        /// <summary>
        /// True only when all six stores have no keys; entries in SkippedFiles do not count. The
        /// Add methods create a key only together with an entry, so any store with a key holds
        /// firmware.
        /// </summary>
        public bool Empty {
            get {
                return EMFirmware.Count == 0 &&
                    DigiFirmware.Count == 0 &&
                    OwlFirmware.Count == 0 &&
                    BlackBirdFirmware.Count == 0 &&
                    QuetzalFirmware.Count == 0 &&
                    PartnerFirmware.Count == 0;
            }
        }

        public string Path { get; private set; }

        public static string DmOem {
            get {
                return "GDM";
            }
        }

        public static VersionNumber BootloaderVersion {
            get {
                return bootloaderVersion;
            }
        }
        #endregion

        /// <summary>
        /// Copies before sorting so the caller's list keeps its order. List.Sort uses the elements'
        /// default comparer, so the firmware objects must be comparable. After the reverse, the
        /// largest element sits at index 0, and an empty list makes that index throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static IFirmware GetNewestFirmware(IList<IFirmware> fws) {
            if (fws == null) {
                throw new NullReferenceException("Null IFirmware list passed to GetNewestFirmware.");
            }

            List<IFirmware> sortedFw = new List<IFirmware>(fws.Count);
            sortedFw.AddRange(fws);
            sortedFw.Sort();
            sortedFw.Reverse();

            return sortedFw[0];
        }
        #region methods
        /// <summary>
        /// Returns a list of the firmware found in the given directory.
        /// The search can recurse into subdirectories.
        /// </summary>
        /// <param name="p"></param>
        /// <param name="di">The directory where the firmware is located.</param>
        /// <param name="maxScanDepth">The depth to search. 0 means no recursion.</param>
        /// <param name="findingFirmware"></param>
        /// <returns>A FirmwareList object containing the firmware</returns>
        public static FirmwareList FindFirmware(GuiUpdater p, DirectoryInfo di, int maxScanDepth, Mutex findingFirmware) {
            FirmwareList fwList;
            try {
                // Blocks until no other scan holds the mutex, so scans sharing this Mutex run one
                // at a time. A Mutex must be released by the thread that acquired it, which the
                // finally block does on this same thread.
                findingFirmware.WaitOne();
                fwList = new FirmwareList(di.FullName);
                p.Mode = AnimationMode.Spinner;
                p.Text = "Processing files";
                fwList.ProcessDirectory(p, di, maxScanDepth);
                Thread.Sleep(0);
            } finally {
                // Runs even when the scan throws, so the progress display leaves the spinner and
                // the mutex is freed.
                p.Mode = AnimationMode.Static;
                p.Text = "Done processing";
                findingFirmware.ReleaseMutex();
            }

            return fwList;
        }

        /// <summary>
        /// Depth counts down by one per level: 0 scans only di, and 1 adds its direct
        /// subdirectories. A negative depth never reaches zero and so walks the whole tree.
        /// Subdirectories are handled before the zips of the directory itself.
        /// </summary>
        private void ProcessDirectory(GuiUpdater p, DirectoryInfo di, int maxScanDepth) {
            if (maxScanDepth != 0) {
                foreach (DirectoryInfo dInfo in di.GetDirectories()) {
                    ProcessDirectory(p, dInfo, maxScanDepth - 1);
                }
            }
            // Only files matching *.zip are considered; no other file is opened.
            foreach (FileInfo file in di.GetFiles("*.zip")) {
                ProcessFirmwareZipFile(p, file);
                Thread.Sleep(0);
            }
        }

        /// <summary>
        /// Wraps the path in a FileInfo; the FileInfo overload does the work.
        /// </summary>
        public void ProcessFirmwareZipFile(GuiUpdater p, string fileName) {
            ProcessFirmwareZipFile(p, new FileInfo(fileName));
        }

        /// <summary>
        /// Processes the given firmware file and adds any found firmware to the list.
        /// </summary>
        /// <param name="p">The GUIUpdater for progress reporting.</param>
        /// <param name="fi">The FileInfo containing information about the file to be parsed.</param>
        public void ProcessFirmwareZipFile(GuiUpdater p, FileInfo fi) {
            p.Text = string.Format("Processing file: {0}", fi.Name);
            // Stays Unknown unless an entry name is recognized; an unrecognized or unreadable
            // archive then matches no case in the switch below.
            HardwareType hwType = HardwareType.Unknown;

            ZipInputStream zIn = null;
            try {
                // Only ZipException is caught below. If File.OpenRead fails, that exception leaves
                // this method after the finally block, with zIn still null.
                zIn = new ZipInputStream(File.OpenRead(fi.FullName));
                ZipEntry theEntry;
                // Reads entry headers until the first recognized name. Each test applies Contains
                // to the lower-cased full entry name, so "Sub/Firmware.IMG" becomes
                // "sub/firmware.img" and is classed as EM. When a name would match several tests,
                // the earlier test wins.
                while (hwType == HardwareType.Unknown && (theEntry = zIn.GetNextEntry()) != null) {
                    string entryName = theEntry.Name.ToLower();
                    if (entryName.Contains("firmware.img")) {
                        hwType = HardwareType.EM;
                    } else if (entryName.Contains("webdata.bin")) {
                        hwType = HardwareType.EM;
                    } else if (entryName.Contains("firmware.em2")) {
                        hwType = HardwareType.EM;
                    } else if (entryName.Contains("bn2") && entryName.Contains("webdata")) {
                        hwType = HardwareType.EM;
                    } else if (entryName.Contains("firmware.pkg")) {
                        hwType = HardwareType.Owl;
                    } else if (entryName.Contains("firmware.owl")) {
                        hwType = HardwareType.Owl;
                    } else if (entryName.Contains("release.elf.bin.pkg")) {
                        hwType = HardwareType.Owl;
                    } else if (entryName.Contains("flashfile.bin")) {
                        hwType = HardwareType.Owl;
                    } else if (entryName.Contains("oeminfo.txt")) {
                        hwType = HardwareType.Owl;
                    } else if (entryName.Contains("firmware.bb")) {
                        hwType = HardwareType.BlackBird;
                    } else if (entryName.Contains("image.bin")) {
                        hwType = HardwareType.Digi;
                    }
                }
            } catch (ZipException e) {
                // The file is recorded with the outer exception's message only; the loop then
                // prints the whole inner-exception chain to the console.
                Console.WriteLine("Error in file: {0}", fi.FullName);
                SkippedFiles.Add(new SettableKeyValuePair<FileInfo, string>(fi, e.Message));
                for (Exception ex = e; ex != null; ex = ex.InnerException) {
                    Console.WriteLine();
                    Console.WriteLine(ex.Message);
                    Console.WriteLine("------- Stack Trace -------");
                    Console.WriteLine(ex.StackTrace);
                    Console.WriteLine("---------------------------");
                }
            } finally {
                if (zIn != null) {
                    zIn.Close();
                    zIn.Dispose();
                }
            }
            // Switches on the type's name string, and each firmware constructor reopens the
            // archive by its full path. Each Add call here binds at compile time to the typed
            // overload for that class, not to the IFirmware dispatcher. A type matching no case
            // adds nothing.
            switch (hwType.HwType) {
                case "EM":
                    Add(new EMFirmware(fi.FullName));
                    break;
                case "BlackBird":
                    Add(new BBFirmware(fi.FullName));
                    break;
                case "Owl":
                    Add(new OwlFirmware(fi.FullName));
                    break;
                case "Quetzal":
                    Add(new QuetzalFirmware(fi.FullName));
                    break;
                case "Digi":
                    Add(new DigiFirmware(fi.FullName));
                    break;
            }
        }

        /// <summary>
        /// Clears all the firmware lists.
        /// </summary>
        public void Clear() {
            // Empties all six stores but leaves SkippedFiles and Path as they are.
            EMFirmware.Clear();
            DigiFirmware.Clear();
            OwlFirmware.Clear();
            QuetzalFirmware.Clear();
            BlackBirdFirmware.Clear();
            PartnerFirmware.Clear();
        }

        /// <summary>
        /// Goes through the dispatcher one item at a time, so duplicates are skipped and the target
        /// list is re-sorted after every insert.
        /// </summary>
        public void AddRange(IEnumerable<IFirmware> fwList) {
            foreach (IFirmware fw in fwList) {
                Add(fw);
            }
        }

        /// <summary>
        /// Adds the given IFirmware to the firmware list.
        /// </summary>
        /// <param name="fw">The IFirmware object to be added.</param>
        public void Add(IFirmware fw) {
            // Dispatches on the HwType name, and the object's class must agree with that name,
            // since each cast throws InvalidCastException otherwise. Any other name lands in
            // PartnerFirmware.
            switch (fw.HwType.HwType) {
                case "Owl":
                    Add((OwlFirmware)fw);
                    break;
                case "Quetzal":
                    Add((QuetzalFirmware)fw);
                    break;
                case "Digi":
                    Add((DigiFirmware)fw);
                    break;
                case "EM":
                    Add((EMFirmware)fw);
                    break;
                case "BlackBird":
                    Add((BBFirmware)fw);
                    break;
                default:
                    AddPartnerFw(fw);
                    break;
            }
        }

        /// <summary>
        /// Takes the OEM, software type and hardware type from the device.
        /// </summary>
        public List<IFirmware> GetAllFirmware(GDevice unit) {
            return GetAllFirmware(unit.OEM, unit.SwType, unit.HwType);
        }

        /// <summary>
        /// Each branch throws ArgumentException instead of returning an empty list. For every
        /// branch except EM, the list returned is the stored one itself, not a copy, so a caller
        /// that changes it changes the index.
        /// </summary>
        public List<IFirmware> GetAllFirmware(string oem, string swType, HardwareType hwType) {
            switch (hwType.HwType) {
                case "EM":
                    List<IFirmware> fwList = new List<IFirmware>();
                    // Inside this class the bare name EMFirmware in an expression binds to the
                    // dictionary property, so the static call spells out
                    // FenvaRex.Firmware.EMFirmware. Here swType is split into OEM and firmware
                    // name, and the oem argument is not used in this branch.
                    EMFirmware.EMFirmwareInfo egauge = FenvaRex.Firmware.EMFirmware.ParseOEMandSWType(swType);
                    if (EMFirmware.ContainsKey(egauge.OEM) &&
                        EMFirmware[egauge.OEM].ContainsKey(egauge.FirmwareName)) {
                        // The stored list is copied, so this is the only branch that hands back a
                        // fresh list.
                        fwList.AddRange(EMFirmware[egauge.OEM][egauge.FirmwareName]);
                    }

                    // If firmware has a conversion, check if the device needs that firmware.
                    if (FenvaRex.Firmware.EMFirmware.OEMConversions.ContainsKey(egauge.FirmwareName)) {
                        // The conversion target is itself a combined string parsed the same way.
                        // GetConversionFirmware then keeps whichever list has the newer top
                        // version.
                        EMFirmware.EMFirmwareInfo original = FenvaRex.Firmware.EMFirmware.ParseOEMandSWType(FenvaRex.Firmware.EMFirmware.OEMConversions[egauge.FirmwareName]);
                        fwList = GetConversionFirmware(original.OEM, original.FirmwareName, hwType, fwList);
                    }

                    if (fwList.Count > 0) {
                        return fwList;
                    }
                    // Reached when neither the direct lookup nor a conversion produced firmware.
                    throw new ArgumentException("No firmware for " + swType);
                case "Digi":
                    List<IFirmware> digiList = new List<IFirmware>();
                    if (DigiFirmware.ContainsKey(swType)) {
                        digiList = DigiFirmware[swType];
                    }

                    if (FenvaRex.Firmware.DigiFirmware.OEMConversions.ContainsKey(swType)) {
                        string origSwType = FenvaRex.Firmware.DigiFirmware.OEMConversions[swType];
                        // These lookups ignore the OEM argument, so the converted software type is
                        // passed in both positions.
                        digiList = GetConversionFirmware(origSwType, origSwType, hwType, digiList);
                    }

                    if (digiList.Count > 0) {
                        return digiList;
                    }
                    throw new ArgumentException("No firmware for " + swType);
                case "Owl":
                    List<IFirmware> owlList = new List<IFirmware>();
                    if (OwlFirmware.ContainsKey(swType)) {
                        owlList = OwlFirmware[swType];
                    }

                    if (FenvaRex.Firmware.OwlFirmware.OEMConversions.ContainsKey(swType)) {
                        string origSwType = FenvaRex.Firmware.OwlFirmware.OEMConversions[swType];
                        owlList = GetConversionFirmware(origSwType, origSwType, hwType, owlList);
                    }

                    if (owlList.Count > 0) {
                        return owlList;
                    }
                    throw new ArgumentException("No firmware for " + swType);
                case "Quetzal":
                    List<IFirmware> quetzalList = new List<IFirmware>();
                    if (QuetzalFirmware.ContainsKey(swType)) {
                        quetzalList = QuetzalFirmware[swType];
                    }

                    if (FenvaRex.Firmware.QuetzalFirmware.OEMConversions.ContainsKey(swType)) {
                        string origSwType = FenvaRex.Firmware.QuetzalFirmware.OEMConversions[swType];
                        quetzalList = GetConversionFirmware(origSwType, origSwType, hwType, quetzalList);
                    }

                    if (quetzalList.Count > 0) {
                        return quetzalList;
                    }
                    throw new ArgumentException("No firmware for " + swType);
                case "BlackBird":
                    List<IFirmware> bbList = new List<IFirmware>();
                    if (BlackBirdFirmware.ContainsKey(oem) &&
                        BlackBirdFirmware[oem].ContainsKey(swType)) {
                        bbList = BlackBirdFirmware[oem][swType];
                    }
                    // DeviceConversions swaps only the software type; the device's own OEM is
                    // kept.
                    if (BBFirmware.DeviceConversions.ContainsKey(swType)) {
                        bbList = GetConversionFirmware(oem, BBFirmware.DeviceConversions[swType], hwType, bbList);
                    }
                    // Used only when nothing was found for the real OEM, directly or by
                    // conversion; the "ALL" bucket then serves every OEM.
                    if (bbList.Count == 0) {
                        if (BlackBirdFirmware.ContainsKey("ALL") && 
                            BlackBirdFirmware["ALL"].ContainsKey(swType)) {
                            bbList = BlackBirdFirmware["ALL"][swType];
                        }
                    }
                    if (bbList.Count > 0) {
                        return bbList;
                    }
                    throw new ArgumentException("No firmware for " + oem + " " + swType);
                default:
                    // The two messages separate a hardware type with no store at all from one that
                    // lacks this software type.
                    if (PartnerFirmware.ContainsKey(hwType)) {
                        if (PartnerFirmware[hwType].ContainsKey(swType)) {
                            return PartnerFirmware[hwType][swType];
                        }
                        throw new ArgumentException(string.Format("No firmware for {0} {1}", hwType.HwType, swType));
                    }
                    throw new ArgumentException(string.Format("No firmware for {0}", hwType.HwType));
            }
        }

        /// <summary>
        /// Looks up the list for the converted type and returns it instead of origList when
        /// origList is empty or the converted list's newest version is not lower; a tie goes to the
        /// converted list. For example, original 1.2 against converted 1.3 returns the converted
        /// list, while converted 1.3 against original 1.4 keeps origList. If the converted type has
        /// no firmware, the ArgumentException from GetAllFirmware is swallowed and origList comes
        /// back unchanged. Because the lookup goes through GetAllFirmware, the converted type's own
        /// conversions apply too.
        /// </summary>
        private List<IFirmware> GetConversionFirmware(string newOem, string newSwType, HardwareType hwType, List<IFirmware> origList) {
            try {
                List<IFirmware> oemFw = GetAllFirmware(newOem, newSwType, hwType);
                IFirmware newestOemFirmware = GetNewestFirmware(oemFw);

                IFirmware origFw = null;
                if (origList.Count > 0) {
                    origFw = GetNewestFirmware(origList);
                }

                if (origFw == null || newestOemFirmware.Version >= origFw.Version) {
                    origList = oemFw;
                }
            }
            catch (ArgumentException) {
            }
            return origList;
        }

        /// <summary>
        /// Takes the OEM, software type and hardware type from the device.
        /// </summary>
        public IFirmware GetNewestFirmware(GDevice unit) {
            return GetNewestFirmware(unit.OEM, unit.SwType, unit.HwType);
        }

        public IFirmware GetNewestFirmware(string oem, string swType, HardwareType hwType) {
            // Unknown is rejected with ArgumentOutOfRangeException before it could fall into the
            // partner lookup.
            if (hwType == HardwareType.Unknown) {
                throw new ArgumentOutOfRangeException("hwType", "Unknown hardware type: " + hwType);
            }
            // Copies before reversing, so a stored list that GetAllFirmware returns directly keeps
            // its ascending order. Picking index 0 relies on the Add methods sorting after every
            // insert.
            List<IFirmware> fwList = new List<IFirmware>(GetAllFirmware(oem, swType, hwType));
            // Sort list: newest firmware is first
            fwList.Reverse();
            
            return fwList[0];
        }

        /// <summary>
        /// Fills in defaults before the search: a null version counts as the bootloader version,
        /// and a null table means the built-in PicCodes. Returns null when the type is not in the
        /// table.
        /// </summary>
        internal static PicFirmware GetNewestPicFirmware(string picType, VersionNumber currentVersion = null, bool allowOverride = false, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes = null) {
            if (string.IsNullOrEmpty(picType)) {
                throw new FenvaRexException("Cannot find PIC firmware. No PIC type given.");
            }
            if (picCodes == null) {
                picCodes = PicCodes;
            }
            if (currentVersion == null) {
                currentVersion = BootloaderVersion;
            }
            return FindNewestPicFirmware(picType, currentVersion, allowOverride, picCodes);
        }

        /// <summary>
        /// Derives the PIC type and current version from the unit's XmlData, then runs the same
        /// search as the string overload. Unlike that overload, a missing version is an error
        /// rather than defaulting to the bootloader version.
        /// </summary>
        internal static PicFirmware GetNewestPicFirmware(GDevice unit, int deviceNum = 0, bool allowOverride = false, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes = null) {
            // An empty XmlData and a missing device both throw IndexOutOfRangeException. A device
            // that is present but not Available throws FenvaRexException.
            if (unit.XmlData.Count == 0) {
                throw new IndexOutOfRangeException(string.Format("No devices available. Cannot determine PIC type for device {0}.", deviceNum));
            }
            Sensor device = unit.XmlData.ItemOrDefault(deviceNum);
            if (device == null) {
                throw new IndexOutOfRangeException(string.Format("Device {0} not present. Cannot determine PIC type.", deviceNum));
            }
            if (!device.Available) {
                throw new FenvaRexException(string.Format("Device {0} is not available. Cannot determine PIC type.", deviceNum));
            }
            if (picCodes == null) {
                picCodes = PicCodes;
            }
            string swType;
            if (device.Attributes.ContainsKey("type")) {
                Sensor.AttributeValue attr = device.Attributes["type"];
                // The type is compared in upper case, and any type beginning DM16 or DM48 is then
                // folded to the single "DM" key, so "dm16x" becomes "DM".
                swType = attr.Value.ToUpperInvariant();
                if (swType.StartsWith("DM16") || swType.StartsWith("DM48")) {
                    swType = "DM";
                }
            } else {
                throw new KeyNotFoundException(
                    string.Format("Type attribute not found for device {0}. Cannot determine PIC type.", deviceNum)
                );
            }
            VersionNumber version;
            // Device 0 takes its version from the "pversion" attribute of the XmlData entry at -1,
            // never from its own attributes; higher device numbers use their own "version". A
            // negative deviceNum that resolves to a device matches neither branch and throws.
            if (deviceNum == 0 && unit.XmlData.Contains(-1) && unit.XmlData[-1].Attributes.ContainsKey("pversion")) {
                Sensor.AttributeValue attr = unit.XmlData[-1].Attributes["pversion"];
                version = new VersionNumber(attr.Value, true);
            } else if (deviceNum > 0 && device.Attributes.ContainsKey("version")) {
                version = new VersionNumber(device.Attributes["version"].Value, true);
            } else {
                throw new KeyNotFoundException(
                    string.Format("No PIC version available for device {0}.", deviceNum)
                );
            }

            return FindNewestPicFirmware(swType, version, allowOverride, picCodes);
        }

        /// <summary>
        /// A type missing from the table leaves fw null. A MaxVersion equal to the bootloader
        /// version lifts the upper limit. Without allowOverride, the entry's Version must also be
        /// at least picVersion. For example, with picVersion 3.00, an entry with MinVersion 2.00,
        /// Version 2.50 and MaxVersion 4.00 qualifies only when allowOverride is set, while one
        /// with Version 3.10 qualifies either way.
        /// </summary>
        private static PicFirmware FindNewestPicFirmware(string swType, VersionNumber picVersion, bool allowOverride, IDictionary<string, SortedList<VersionNumber, PicFirmware>> picCodes) {
            PicFirmware fw = null;
            if (picCodes.ContainsKey(swType)) {
                if (allowOverride) {
                    fw = picCodes[swType].Find(a => a.Value.MinVersion <= picVersion && (a.Value.MaxVersion >= picVersion || a.Value.MaxVersion == bootloaderVersion)).Value;
                } else {
                    fw = picCodes[swType].Find(a => a.Value.MinVersion <= picVersion && a.Value.Version >= picVersion && (a.Value.MaxVersion >= picVersion || a.Value.MaxVersion == bootloaderVersion)).Value;
                }
            }
            return fw;
        }

        /// <summary>
        /// Creates the bucket for a new software type on first use and skips firmware that the list
        /// already Contains by the firmware's own equality; such duplicates are only logged to the
        /// console.
        /// </summary>
        private void Add(DigiFirmware fw) {
            if (!DigiFirmware.ContainsKey(fw.SwType)) {
                DigiFirmware.Add(fw.SwType, new List<IFirmware>());
            }

            if (!DigiFirmware[fw.SwType].Contains(fw)) {
                DigiFirmware[fw.SwType].Add(fw);
                // make sure that the list stays sorted so the newest firmware
                // is always at the end of the array
                DigiFirmware[fw.SwType].Sort();
            } else {
                Console.WriteLine(string.Format("Already have {0} firmware: {1}", HardwareType.Digi, fw));
            }
        }

        /// <summary>
        /// Same bucket, duplicate and sort pattern as the Digi store, keyed by software type.
        /// </summary>
        private void Add(QuetzalFirmware fw) {
            if (!QuetzalFirmware.ContainsKey(fw.SwType)) {
                QuetzalFirmware.Add(fw.SwType, new List<IFirmware>());
            }

            if (!QuetzalFirmware[fw.SwType].Contains(fw)) {
                QuetzalFirmware[fw.SwType].Add(fw);
                // make sure that the list stays sorted so the newest firmware
                // is always at the end of the array
                QuetzalFirmware[fw.SwType].Sort();
            } else {
                Console.WriteLine(string.Format("Already have {0} firmware: {1}", HardwareType.Quetzal, fw));
            }
        }

        /// <summary>
        /// Same bucket, duplicate and sort pattern as the Digi store, keyed by software type.
        /// </summary>
        private void Add(OwlFirmware fw) {
            if (!OwlFirmware.ContainsKey(fw.SwType)) {
                OwlFirmware.Add(fw.SwType, new List<IFirmware>());
            }

            if (!OwlFirmware[fw.SwType].Contains(fw)) {
                OwlFirmware[fw.SwType].Add(fw);
                // make sure that the list stays sorted so the newest firmware
                // is always at the end of the array
                OwlFirmware[fw.SwType].Sort();
            } else {
                Console.WriteLine(string.Format("Already have {0} firmware: {1}", HardwareType.Owl, fw));
            }
        }

        /// <summary>
        /// Two-level bucket, OEM first and then software type, each level created on first use.
        /// </summary>
        private void Add(BBFirmware fw) {
            if (!BlackBirdFirmware.ContainsKey(fw.OEM)) {
                BlackBirdFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
            }

            if (!BlackBirdFirmware[fw.OEM].ContainsKey(fw.SwType)) {
                BlackBirdFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
            }

            if (!BlackBirdFirmware[fw.OEM][fw.SwType].Contains(fw)) {
                BlackBirdFirmware[fw.OEM][fw.SwType].Add(fw);
                // make sure that the list stays sorted so the newest firmware
                // is always at the end of the array
                BlackBirdFirmware[fw.OEM][fw.SwType].Sort();
            } else {
                Console.WriteLine(string.Format("Already have {0} firmware: {1}", HardwareType.BlackBird, fw));
            }
        }

        private void Add(EMFirmware fw) {
            // In the copy branch, the firmware passed in is not stored itself; only the per-offset
            // copies are stored, each passing through this method again. All other EM firmware
            // goes straight into the OEM and software-type buckets.
            if (fw.Version.Major >= 2 && fw.OEM == fw.SwType) {
                // If the firmware is version 2 and the names of the OEM
                // and the firmware are the same, then copy the bootloader
                // for every offset.
                foreach (string offset in MeterLayout.GetAvailableOEMFirmware(fw.OEM)) {
                    Add(new EMFirmware(fw, MeterLayout.GetEMOEMData(offset, fw.OEM)));
                }
            } else {
                if (!EMFirmware.ContainsKey(fw.OEM)) {
                    EMFirmware.Add(fw.OEM, new Dictionary<string, List<IFirmware>>());
                }

                if (!EMFirmware[fw.OEM].ContainsKey(fw.SwType)) {
                    EMFirmware[fw.OEM].Add(fw.SwType, new List<IFirmware>());
                }

                if (!EMFirmware[fw.OEM][fw.SwType].Contains(fw)) {
                    EMFirmware[fw.OEM][fw.SwType].Add(fw);
                    // make sure that the list stays sorted so the newest firmware
                    // is always at the end of the array
                    EMFirmware[fw.OEM][fw.SwType].Sort();
                } else {
                    Console.WriteLine(string.Format("Already have {0} firmware: {1}", HardwareType.EM, fw));
                }
            }
        }

        /// <summary>
        /// Same bucket pattern as the other stores, with the HardwareType as the outer key, so
        /// lookups need a HardwareType value that the dictionary treats as equal.
        /// </summary>
        private void AddPartnerFw(IFirmware fw) {
            if (!PartnerFirmware.ContainsKey(fw.HwType)) {
                PartnerFirmware.Add(fw.HwType, new Dictionary<string, List<IFirmware>>());
            }

            if (!PartnerFirmware[fw.HwType].ContainsKey(fw.SwType)) {
                PartnerFirmware[fw.HwType].Add(fw.SwType, new List<IFirmware>());
            }

            if (!PartnerFirmware[fw.HwType][fw.SwType].Contains(fw)) {
                PartnerFirmware[fw.HwType][fw.SwType].Add(fw);
                // make sure that the list stays sorted so the newest firmware
                // is always at the end of the array
                PartnerFirmware[fw.HwType][fw.SwType].Sort();
            } else {
                Console.WriteLine(string.Format("Already have {0} firmware: {1}", fw.HwType, fw));
            }
        }
        #endregion
    }
}
