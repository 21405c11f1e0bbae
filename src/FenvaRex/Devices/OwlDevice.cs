/*
 * Drives firmware and PIC microcontroller updates, reboots, default resets and kWh resets for one
 * hardware family of networked device through its embedded web server. Main firmware goes either
 * through UpdateFirmware, which posts a combined image to "combine_upload", or through
 * ConvertFirmware, which uploads a factory image and then a separate flash file system image. Both
 * paths then reboot, reread unit data, check the reported version and finish with UpdatePIC for
 * the onboard PIC. Reboot waits are sized by GetRebootTime from the sensor list and from
 * _postUpdateVersion, which the update paths set just before rebooting and clear in their finally
 * blocks. PIC uploads pass each response line to PICUpdateProcessor, which turns it into progress
 * text and throws HTTPResponseException for unknown lines, the type the two-attempt upload loops
 * catch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Network;
using GALVITEC;
using RenroTor;
using static RenroTor.HTTP;
using DorteVel;
using DorteVel.Exceptions;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Specializes GDevice for the Owl hardware type. Beyond the base class it keeps three pieces
    /// of state: the incoming firmware version used for reboot timing, the check-only flag for PIC
    /// status queries, and the fan letter last reported during a PIC upload.
    /// </summary>
    internal class OwlDevice : GDevice
    {
        /// <summary>
        /// Fills MerlinUploadPages, so the readonly list exists before any instance uploads through
        /// it.
        /// </summary>
        static OwlDevice()
        {
            MerlinUploadPages = InitUploadPages();
        }

        /// <summary>
        /// Builds the single-entry page list ("merlin.html") that the factory, flash-file and PIC
        /// uploads pass to the HTTP upload helpers.
        /// </summary>
        private static IList<string> InitUploadPages()
        {
            IList<string> toReturn = new List<string>(1);
            toReturn.Add("merlin.html");
            return toReturn;
        }

        public OwlDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater p, bool ha, IEnumerable<NetworkCredential> c)
            : base(address, xmlData, p, ha, c)
        {
        }

        public override HardwareType HwType
        {
            get { return HardwareType.Owl; }
        }

        /// <summary>
        /// Runs only the unmanaged half of the base Dispose pattern by passing false.
        /// </summary>
        ~OwlDevice()
        {
            Dispose(false);
        }

        /// <summary>
        /// Compared with the upper-cased Server header of the root page; a match marks the unit as
        /// running its bootloader.
        /// </summary>
        private const string BootloaderHeader = "ITW EMBEDDED WEB SERVER (V1.0)";
        /// <summary>
        /// Stored as SwType and OEM for a bootloader unit; ConvertFirmware refuses combined images
        /// while either field holds it.
        /// </summary>
        private const string BootloaderId = "BTLDR";
        /// <summary>
        /// Written over the first bytes of a copy of the firmware image whenever UpdateFirmware
        /// forces an OEM override.
        /// </summary>
        private static readonly byte[] OverrideOEMEncoding = new byte[] { 65, 76, 76 };
        private static readonly IList<string> MerlinUploadPages;
        /// <summary>
        /// After a main update, the onboard PIC is updated only when the firmware is at or above
        /// this version, and UpdatePIC refuses to run below it.
        /// </summary>
        private static readonly VersionNumber MinPicUpdateVersion = new VersionNumber("3.1.10");
        /// <summary>
        /// Lowest unit firmware that may program the slave fan board PICs in UpdateSlaveBoardPIC.
        /// </summary>
        private static readonly VersionNumber MinECSlavePicUpdateVersion = new VersionNumber("3.6.10");
        /// <summary>
        /// When the firmware being installed is at or above this version, GetRebootTime adds 10
        /// seconds for power-switch and RC units.
        /// </summary>
        private static readonly VersionNumber MinRCSlowRebootVersion = new VersionNumber("3.9.4");
        /// <summary>
        /// A PIC image flagged as slow bootloader needs unit firmware at or above this version;
        /// otherwise UpdatePIC throws and asks for a main update first.
        /// </summary>
        private static readonly VersionNumber MinSlowBootloaderVersion = new VersionNumber("3.9.6");
        /// <summary>
        /// Non-null only between an upload and the end of that update's finally block, so reboot
        /// timing can depend on the incoming firmware version.
        /// </summary>
        private VersionNumber _postUpdateVersion = null;
        /// <summary>
        /// Set only inside CheckPICUpdateStatus, so that UpdatePIC stops before uploading and
        /// reports UpdateRequired.
        /// </summary>
        private bool _checkUpdateStatusOnly;

        /// <summary>
        /// Public entry point with no forced OEM override, using the newest available firmware.
        /// </summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            return UpdateFirmware(activeUpdaters, cancel, false);
        }

        /// <summary>
        /// Takes one slot of activeUpdaters for the whole upload. It releases the slot as soon as
        /// the upload is accepted, so other units can start while this one reboots, and finally
        /// releases it only if that early release never happened, so each WaitOne is matched by one
        /// Release. Every exception is caught, its message is shown on ActivePrinter and false is
        /// returned.
        /// </summary>
        private bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel, bool forceOverride, OwlFirmware fw = null)
        {
            bool keepGoing = false, retVal = true;

            if (activeUpdaters != null)
            {
                activeUpdaters.WaitOne();
            }

            ActivePrinter.Text = "Updating firmware";
            ActivePrinter.Mode = AnimationMode.Spinner;
            try
            {
                if (fw == null)
                {
                    // With no firmware given, the newest entry of AvailableFirmware is used; the
                    // cast expects that entry to be an OwlFirmware.
                    fw = (OwlFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware);
                }
                // Factory-format images need the two-stage upload in ConvertFirmware. That call
                // gets no semaphore because this method already holds a slot, and keepGoing stays
                // false so finally releases it.
                if (fw.FileType == OwlFirmware.FileFormat.Factory)
                {
                    ConvertFirmware(fw, null, cancel);
                }
                else
                {
                    if (!HttpAlive)
                    {
                        throw new WebException("Unable to update firmware due to bad flash file.");
                    }

                    // The upload pages come from Factory for this unit, not from the fixed
                    // MerlinUploadPages used by the factory and PIC paths.
                    IList<string> uploadPages = Factory.GetUnitHttpUploadPages(this);
                    ActivePrinter.Mode = AnimationMode.Spinner;
                    ActivePrinter.Text = "Updating firmware";
                    try
                    {
                        // A software type mismatch is allowed only if OEMConversions maps the
                        // unit's current SwType to the firmware's type. The upload then proceeds
                        // as a forced override, which also makes UpdateUnitData re-detect SwType
                        // afterwards.
                        if (fw.SwType != SwType && !forceOverride)
                        {
                            if (OwlFirmware.OEMConversions.ContainsKey(SwType) && OwlFirmware.OEMConversions[SwType] == fw.SwType)
                            {
                                forceOverride = true;
                            }
                            else
                            {
                                throw new FenvaRexException(String.Format("Cannot convert {0} device to {1}", SwType, fw.SwType));
                            }
                        }

                        byte[] image = fw.GetFirmwareImage();

                        if (forceOverride)
                        {
                            // The override bytes go into a fresh copy, so the array returned by
                            // GetFirmwareImage is left as it was.
                            byte[] newImage = new byte[image.Length];
                            Array.Copy(image, newImage, newImage.Length);
                            Array.Copy(OverrideOEMEncoding, 0, newImage, 0, OverrideOEMEncoding.Length);
                            image = newImage;
                        }
                        // Cancellation is polled once, without blocking, just before the upload;
                        // it is not checked again after the upload starts.
                        if (cancel != null && cancel.WaitOne(0, false))
                        {
                            throw new CancelledException();
                        }
                        HttpResponseBlock hrb = HTTPWrapper.UploadFile(image, fw.FirmwareFileName, this, "combine_upload",
                                                                       "fw_image", null, null, null, uploadPages, true,
                                                                        null, false, false);
                        // Any response without "succeeded" (in any case) fails. The regex takes
                        // the h2 heading and the first line of the paragraph after it; when the
                        // heading mentions company firmware, the heading replaces the message.
                        // With no match both groups are empty, which gives "Failed: ."
                        if (!hrb.Response.ToLowerInvariant().Contains("succeeded"))
                        {
                            Match errorMatch = Regex.Match(hrb.Response, "<h2>(.*)</h2><p>(.*)<br>");
                            string errorType = errorMatch.Groups[1].Value;
                            string errorMessage = errorMatch.Groups[2].Value;
                            if (errorType.Contains("company firmware"))
                            {
                                errorMessage = errorType;
                            }
                            throw new FenvaRexException(String.Format("Failed: {0}.", errorMessage), Address);
                        }
                        // Early release: the upload is done, so the slot is freed before the long
                        // reboot wait.
                        if (activeUpdaters != null)
                        {
                            activeUpdaters.Release();
                        }
                        keepGoing = true;
                    }
                    catch (DirectoryNotFoundException dne)
                    {
                        // DirectoryNotFoundException and FileNotFoundException derive from
                        // IOException, so their catches must come first; each rewraps the error
                        // with a firmware-specific message.
                        throw new DirectoryNotFoundException("Unable to load firmware", dne);
                    }
                    catch (FileNotFoundException fnfe)
                    {
                        throw new FileNotFoundException(String.Format("Unable to load firmware from {0}", fnfe.FileName), fnfe);
                    }
                    catch (IOException ioe)
                    {
                        throw new IOException("Connection lost while uploading firmware.", ioe);
                    }
                    // Set before Reboot so GetRebootTime can add the slow-reboot allowance for the
                    // incoming version.
                    _postUpdateVersion = fw.Version;

                    if (!Reboot(false))
                    {
                        throw new FenvaRexException("Unit " + Address.Host + " failed to reboot after firmware update.");
                    }
                    ActivePrinter.Mode = AnimationMode.Spinner;
                    ActivePrinter.Text = "Gathering version data";
                    // Passing forceOverride makes the refresh re-run software type detection,
                    // because the OEM may have changed along with the image.
                    UpdateUnitData(forceOverride);
                    WaitForDevicePresence(0, 60, 4, false);
                    // The version must equal the firmware's version exactly; a unit that came back
                    // on any other image fails here.
                    if (!Version.Equals(fw.Version))
                    {
                        throw new FenvaRexException("Failed version check.", Address);
                    }
                    // The onboard PIC update runs only when the new firmware supports it; any
                    // exception it throws also lands in the outer catch.
                    if (Version >= MinPicUpdateVersion)
                    {
                        UpdatePIC(0);
                    }
                    ActivePrinter.Text = String.Format("OK.  New version: {0}.", fw.Version);
                }
            }
            catch (Exception exc)
            {
                ActivePrinter.Text = exc.Message;
                retVal = false;
            }
            finally
            {
                // keepGoing becomes true only after the early release, so the slot is never
                // released twice.
                if (!keepGoing && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
                _postUpdateVersion = null;
                ActivePrinter.Mode = AnimationMode.Static;
            }

            return retVal;
        }

        /// <summary>
        /// Estimates, in seconds, how long a reboot takes, from the type of sensor 0 and the sensor
        /// list. Example: an RC unit receiving 3.9.4 or later, with five sensors of which one is
        /// powerDM, gets 140 + 10 + min(15, 30) + 155 = 320. An unknown type, or no sensor 0 at
        /// all, keeps the 90-second base.
        /// </summary>
        private int GetRebootTime()
        {
            int result = 90;
            string type = "";
            // Without sensor 0 the type stays empty, which matches neither branch below.
            if (XmlData.Contains(0))
            {
                type = XmlData[0].Type;
            }

            if (type.StartsWith("Pow-Swi") || type.StartsWith("RC"))
            {
                result = 140;
                if (_postUpdateVersion != null && _postUpdateVersion >= MinRCSlowRebootVersion)
                {
                    result += 10;
                }
            }
            else if (type.Equals("ODS-EC"))
            {
                result = 120;
            }

            // Add three seconds per sensor, up to a max of 30 extra seconds.
            if (XmlData.Count > 1)
            {
                // The count includes sensor 0, so ten or more sensors reach the 30-second cap, and
                // a single sensor adds nothing.
                result += Math.Min(XmlData.Count * 3, 30);
            }

            // Add 2:35 for every powerDM module found.
            result += 155 * XmlData.Count(s => s.Type == "powerDM");

            return result;
        }

        /// <summary>
        /// Refreshes unit data. Only when the refresh succeeds and the OEM may have changed does it
        /// force DetermineSoftwareType to query the web server again.
        /// </summary>
        private bool UpdateUnitData(bool oemChanged)
        {
            bool update = UpdateUnitData();
            if (update)
            {
                if (oemChanged)
                {
                    DetermineSoftwareType(true);
                }
            }
            return update;
        }

        /// <summary>
        /// Installs firmware that may be of another software type. Combined images go to
        /// UpdateFirmware with a forced override. Factory images are uploaded in two stages: the
        /// firmware, then a reboot, then the flash file system image, all sent to the fixed merlin
        /// pages. Unlike UpdateFirmware, this method rethrows errors after showing them.
        /// Credentials may be swapped for the unit's HTTP passwords and are always restored in
        /// finally.
        /// </summary>
        internal protected override GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters,
                                                            ManualResetEvent cancel)
        {
            bool keepGoing = false;
            OwlFirmware theNewFirmware = (OwlFirmware)newFirmware;
            IList<NetworkCredential> origCreds = Credentials;

            if (activeUpdaters != null)
            {
                activeUpdaters.WaitOne();
            }
            try
            {
                // Credentials count as missing when they are null, empty, or a single entry with
                // an empty user name; only then are the factory passwords used.
                if (origCreds == null || origCreds.Count == 0 || (origCreds.Count == 1 && origCreds[0].UserName == ""))
                {
                    Credentials = Factory.GetUnitHttpPasswords(this);
                }
                if (theNewFirmware.FileType != OwlFirmware.FileFormat.Factory)
                {
                    // Bootloader units can only take factory images, so combined images are
                    // refused.
                    if (SwType == BootloaderId || OEM == BootloaderId)
                    {
                        throw new FenvaRexException(String.Format("Cannot program {0} bootloader with {1} firmware.", HwType, theNewFirmware.FileType));
                    }
                    // No semaphore is passed because this method holds any slot itself. On failure
                    // UpdateFirmware has already put its reason in ActivePrinter.Text, which
                    // becomes this exception's message.
                    if (!UpdateFirmware(null, cancel, true, theNewFirmware))
                    {
                        throw new FenvaRexException(ActivePrinter.Text);
                    }
                    // The combined path also checks that the flash file system carries the
                    // firmware's build date.
                    CheckForFlashFile(theNewFirmware.BuildDate);
                    return this;
                }

                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Updating firmware";
                try
                {
                    byte[] image = theNewFirmware.GetFirmwareImage();
                    // Sleep(0) gives up the rest of the time slice before the cancellation check.
                    Thread.Sleep(0);
                    if (cancel != null && cancel.WaitOne(0, false))
                    {
                        throw new CancelledException();
                    }
                    HttpResponseBlock hrb = HTTPWrapper.UploadFile(image, theNewFirmware.FirmwareFileName, this, "fw_upload",
                                                                   "fw_image", null, null, null, MerlinUploadPages, true,
                                                                    null, false, false);
                    if (!hrb.Response.ToLowerInvariant().Contains("image upload succeeded"))
                    {
                        string[] responseLines = hrb.Response.Split(new[] { '\n' });
                        int errorLine = Array.FindLastIndex(responseLines, l => l.ContainsHTML());
                        if (errorLine < 2)
                        {
                            errorLine = responseLines.Length + 1;
                        }
                        throw new FenvaRexException(String.Format("Failed: {0}.", responseLines[errorLine - 2]), Address);
                    }
                    ActivePrinter.Mode = AnimationMode.Static;
                }
                catch (IOException ioe)
                {
                    throw new IOException("Connection lost while uploading firmware.", ioe);
                }

                // As in UpdateFirmware, this lets GetRebootTime size the wait for the incoming
                // version.
                _postUpdateVersion = theNewFirmware.Version;

                if (!Reboot(false))
                {
                    throw new FenvaRexException(String.Format("Unit {0} failed to reboot after firmware update.", Address.Host), Address);
                }


                try
                {
                    ActivePrinter.Text = "Updating flash file";
                    ActivePrinter.Mode = AnimationMode.Spinner;
                    ActivePrinter.Percent = 0.0;
                    // The web data image is uploaded as "ffs_image" only after the unit has
                    // rebooted into the new firmware.
                    byte[] image = theNewFirmware.GetWebdataImage();
                    Thread.Sleep(0);
                    HttpResponseBlock hrb = HTTPWrapper.UploadFile(image, theNewFirmware.FirmwareFileName, this, "ffs_upload",
                                                                   "ffs_image", null, null, null, MerlinUploadPages, true,
                                                                    null, false, false);
                    // Uses the same error extraction as the firmware upload, but here any response
                    // containing "succeeded" passes.
                    if (!hrb.Response.ToLowerInvariant().Contains("succeeded"))
                    {
                        string[] responseLines = hrb.Response.Split(new[] { '\n' });
                        int errorLine = Array.FindLastIndex(responseLines, l => l.ContainsHTML());
                        if (errorLine < 2)
                        {
                            errorLine = responseLines.Length + 1;
                        }
                        throw new FenvaRexException(String.Format("Failed: {0}.", responseLines[errorLine - 2]), Address);
                    }
                    // The slot is released once both images are in; finally then skips its release
                    // because keepGoing is true.
                    if (activeUpdaters != null)
                    {
                        activeUpdaters.Release();
                    }
                    keepGoing = true;
                    ActivePrinter.PrintWaitCountDown(5, "Waiting", null);
                }
                catch (IOException ioe)
                {
                    throw new IOException("Connection lost while uploading webdata.", ioe);
                }
                ActivePrinter.Text = "Gathering version data";
                ActivePrinter.Mode = AnimationMode.Spinner;

                Thread.Sleep(1000);
                // The OEM may have changed, so the software type is detected again from the
                // refreshed data.
                UpdateUnitData(true);

                // Flash file checking runs before the version comparison, so a missing or stale
                // file system is reported first.
                CheckForFlashFile(theNewFirmware.BuildDate);

                if (!Version.Equals(theNewFirmware.Version))
                {
                    throw new FenvaRexException("Failed version check.", Address);
                }
                if (Version >= MinPicUpdateVersion)
                {
                    UpdatePIC(0);
                }
                ActivePrinter.Text = String.Format("OK.  New version: {0}.", theNewFirmware.Version);
            }
            catch (Exception exc)
            {
                ActivePrinter.Text = exc.Message;
                // The message stays on the printer and the exception goes on to the caller.
                throw;
            }
            finally
            {
                // The original credentials, even if null, are restored whatever happened.
                Credentials = origCreds;
                ActivePrinter.Mode = AnimationMode.Static;
                _postUpdateVersion = null;
                if (!keepGoing && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
            }
            return this;
        }

        /// <summary>
        /// Fetches /merlin.htm and fails unless the page contains the expected build date and does
        /// not report an empty flash file system. The returned credential index is not used.
        /// </summary>
        private void CheckForFlashFile(string buildDate)
        {
            int credentialsIndex;
            HttpResponseBlock hrb = HTTPWrapper.SendGet(this, "/merlin.htm", 10, out credentialsIndex, null, false);
            if (!hrb.Response.Contains(buildDate))
            {
                throw new FenvaRexException("Failed flash file upload verification: Could not find build date.");
            }
            if (hrb.Response.Contains("<p>0 files in the flash file system"))
            {
                throw new FenvaRexException("Failed flash file upload verification: No files in file system.");
            }
        }

        /// <summary>
        /// Normal detection: SwType is queried again only while it is still unknown.
        /// </summary>
        internal protected override void DetermineSoftwareType()
        {
            DetermineSoftwareType(false);
        }

        /// <summary>
        /// Reads the unit's identity from entry -1 of XmlData, which must exist and have
        /// attributes, or DeviceNotProgrammedException is thrown. SwType and OEM come from the root
        /// page's Server header and are fetched only when forced or still unknown. DeviceType and
        /// Version are always reread from the attributes.
        /// </summary>
        internal protected void DetermineSoftwareType(bool oemChanged)
        {
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0)
            {
                int httpTimeout = 10;
                if (Address.UseHTTPS)
                {
                    httpTimeout = 60;
                }
                // HTTPS responses can be slow, so the request timeout
                // goes up to 60 seconds for HTTPS
                if (oemChanged || String.IsNullOrEmpty(SwType) || SwType == UnknownDeviceType || SwType == UnknownOEMCode)
                {
                    int credentialsIndex;
                    // Only the Server header decides the type; the page body is not examined.
                    HttpResponseBlock hrb = HTTPWrapper.SendGet(this, "/", httpTimeout, out credentialsIndex, null, false);
                    if (hrb.Server.ToUpperInvariant().Contains(BootloaderHeader))
                    {
                        SwType = BootloaderId;
                    }
                    else
                    {
                        // Only the first three letters of the word before "Embedded Web Server"
                        // are kept, upper-cased with CultureSettings.Culture, and then mapped
                        // through DevToFwTranslations when listed there. Example: "Abcdef Embedded
                        // Web Server" yields "ABC", which is used as is if it has no translation.
                        Match serverTypeMatch = Regex.Match(hrb.Server, @"(\w+) Embedded Web Server");
                        if (serverTypeMatch.Success)
                        {
                            string owlType = serverTypeMatch.Groups[1].Value.Substring(0, 3).ToUpper(CultureSettings.Culture);
                            SwType = DeviceUtils.DevToFwTranslations.ContainsKey(owlType) ? DeviceUtils.DevToFwTranslations[owlType] : owlType;
                        }
                        else
                        {
                            // A header matching neither form marks the unit with the unknown OEM
                            // code, so the next normal detection tries again.
                            SwType = UnknownOEMCode;
                        }
                    }
                    // We need to set the OEM type here because (sometimes) we change it
                    // while figuring out the SwType
                    OEM = SwType;
                }

                // Without a name attribute the device type falls back to UnknownDeviceType.
                if (XmlData[-1].Attributes.ContainsKey("name"))
                {
                    DeviceType = XmlData[-1].Attributes["name"].Value;
                }
                else
                {
                    DeviceType = UnknownDeviceType;
                }

                // product-version takes precedence over version; if neither is present, a fixed
                // version string is used.
                if (XmlData[-1].Attributes.ContainsKey("product-version"))
                {
                    Version = new VersionNumber(XmlData[-1].Attributes["product-version"].Value, false);
                }
                else if (XmlData[-1].Attributes.ContainsKey("version"))
                {
                    Version = new VersionNumber(XmlData[-1].Attributes["version"].Value, false);
                }
                else
                {
                    Version = new VersionNumber("3.x.y", false);
                }
            }
            else
            {
                throw new DeviceNotProgrammedException(String.Format("Unable to determine software type for Owl at {0}", Address.Host));
            }
        }

        /// <summary>
        /// Reboots without skipping the countdown wait.
        /// </summary>
        public override bool Reboot(bool forceReboot)
        {
            return Reboot(forceReboot, false);
        }

        /// <summary>
        /// With forceReboot set, posts kill_fw to program_device; otherwise it only waits out a
        /// reboot the device is already doing. The wait lasts GetRebootTime seconds unless skipWait
        /// is set, and is followed by a ping check of up to 60 seconds. The return value is the
        /// ping result, and any exception is rethrown after the status shows failure.
        /// </summary>
        internal bool Reboot(bool forceReboot, bool skipWait)
        {
            ActivePrinter.Text = "Waiting for reboot";
            ActivePrinter.Mode = AnimationMode.Spinner;
            bool rebootVerified = true;

            // Computed before the reboot request, while XmlData still describes the running unit.
            int remainingTime = GetRebootTime();

            try
            {
                if (forceReboot)
                {
                    List<PostVariable> pvs = new List<PostVariable>(1);
                    pvs.Add("kill_fw", "");
                    HTTPWrapper.SendPost(this, "program_device", pvs, 10, false, false, 0);
                }
                if (!skipWait)
                {
                    ActivePrinter.PrintWaitCountDown(remainingTime, "Waiting for reboot", null);
                }
                ActivePrinter.Text = "Waiting for reboot";
                ActivePrinter.Mode = AnimationMode.Spinner;
                bool httpAlive;
                // PingCheckUnit also reports whether HTTP answered.
                rebootVerified = PingCheckUnit(60.0, out httpAlive);

                // If the ping failed or HTTP is not up yet, HTTP is polled every 250 ms for up to
                // 30 more seconds; this polling does not change the returned value.
                if (!rebootVerified || !httpAlive)
                {
                    DateTime start = DateTime.UtcNow;
                    DateTime counter = start.AddSeconds(30.0);
                    while (!httpAlive && DateTime.UtcNow < counter)
                    {
                        httpAlive = HttpCheckUnit();
                        if (!httpAlive)
                        {
                            Thread.Sleep(250);
                        }
                    }
                }
            }
            catch (Exception)
            {
                rebootVerified = false;
                throw;
            }
            finally
            {
                // The final status text is set here even when an exception escapes.
                ActivePrinter.Text = rebootVerified ? "OK" : "Failed to reboot";
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return rebootVerified;
        }

        /// <summary>
        /// Posts resetall=defaults, then waits for unit entry -1 to come back. "OK" appears only
        /// when no exception escaped, since the failure path rethrows.
        /// </summary>
        public override void RestoreDefaults()
        {
            List<PostVariable> pvs = new List<PostVariable>();
            try
            {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;
                pvs.Add("resetall", "defaults");
                // Units whose sensor 0 type attribute contains ODS (in any case) use the ODS
                // configuration page; all others use the admin configuration page.
                if (XmlData.Contains(0) && XmlData[0].Attributes.ContainsKey("type") &&
                    XmlData[0].Attributes["type"].Value.ToUpperInvariant().Contains("ODS"))
                {
                    HTTPWrapper.SendPost(this, "/dyn_odsconfig.htm", pvs, 10, true, false, 0);
                }
                else
                {
                    HTTPWrapper.SendPost(this, "/dyn_config_admin.htm", pvs, 10, true, false, 0);
                }
                WaitForDevicePresence(-1, 60, 6, true);
            }
            catch
            {
                ActivePrinter.Text = "Failed";
                throw;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
            }
            ActivePrinter.Text = "OK";
        }

        /// <summary>
        /// Only the unit's internal meter can be reset, and only for power-switch and RC types; any
        /// device number above 0 is refused.
        /// </summary>
        public override void ResetKWh(int deviceNumber)
        {
            if (deviceNumber > 0)
            {
                throw new NotSupportedException(String.Format("Cannot reset external kWh on {0}-type device.", HwType));
            }

            string type = "";
            if (XmlData.Contains(0))
            {
                type = XmlData[0].Type;
            }
            if (type.StartsWith("Pow-Swi") || type.StartsWith("RC"))
            {
                List<PostVariable> pvs = new List<PostVariable>(1);
                pvs.Add("rcm250_reset_kwh_all", "defaults");
                // The reset counts as done only with status 200 and a body containing HTML in any
                // case.
                HttpResponseBlock hrb = HTTPWrapper.SendPost(this, "dyn_control.htm", pvs, 10, true, false, 0);
                if (hrb.Code != HttpStatusCode.OK || !hrb.Response.ToUpperInvariant().Contains("HTML"))
                {
                    throw new FenvaRexException(String.Format("Failed to reset kWh on {0} device {1}", this, deviceNumber));
                }
            }
            else
            {
                throw new NotSupportedException(String.Format("Cannot reset internal kWh on {0}.", DeviceType));
            }
        }

        /// <summary>
        /// Runs the checks in UpdatePIC without uploading by setting the check-only flag. finally
        /// clears the flag even when UpdatePIC throws, so later UpdatePIC calls upload normally.
        /// </summary>
        public override PicUpdateStatus CheckPICUpdateStatus(int deviceNumber)
        {
            try
            {
                _checkUpdateStatusOnly = true;
                return UpdatePIC(deviceNumber);
            }
            finally
            {
                _checkUpdateStatusOnly = false;
            }
        }

        /// <summary>
        /// Updates the onboard PIC. It checks the firmware level and device presence, picks a PIC
        /// image, compares it with the installed PIC version, uploads with up to two attempts, then
        /// waits and rereads the PIC version, which must equal the image's. The default fileName
        /// "~~~~" selects the newest image known to FirmwareList, and any other non-empty name
        /// loads that file as a candidate. Returns NoneAvailable, NoneNeeded, UpdateRequired
        /// (check-only) or Ok.
        /// </summary>
        public override PicUpdateStatus UpdatePIC(int deviceNumber, bool allowOverride = false, string fileName = "~~~~")
        {
            if (Version < MinPicUpdateVersion)
            {
                throw new NotSupportedException(String.Format("{0}-type devices require firmware {1} or newer to program PICs.", HwType, MinPicUpdateVersion));
            }
            if (deviceNumber > 0)
            {
                throw new NotSupportedException(String.Format("{0}-type device can only program onboard PIC.", HwType));
            }
            if (!WaitForDevicePresence(deviceNumber, 60, 4, true))
            {
                throw new FenvaRexException(String.Format("Error starting PIC update. Could not find device {0}", deviceNumber));
            }

            PicFirmware newFirmware;
            if (fileName == "~~~~")
            {
                newFirmware = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride, null);
            }
            else if (!String.IsNullOrEmpty(fileName))
            {
                newFirmware = FirmwareList.GetNewestPicFirmware(this, 0, allowOverride, PicFirmware.LoadFromFile(fileName));
            }
            else
            {
                throw new ArgumentException("Null or empty fileName passed to UpdatePIC.");
            }

            int origDeviceNumber = deviceNumber;
            // Device 0 is looked up as unit entry -1 in XmlData, where the PIC version attribute
            // lives; origDeviceNumber keeps the caller's number for the presence checks.
            if (deviceNumber == 0)
            {
                deviceNumber = -1;
            }

            VersionNumber curPicVersion = null;
            // pversion is preferred. The plain version attribute is used only for entries other
            // than -1, because on the unit entry it holds the firmware version.
            if (XmlData.Contains(deviceNumber) && XmlData[deviceNumber].Attributes.ContainsKey("pversion"))
            {
                Sensor.AttributeValue curPicVersionVal = XmlData[deviceNumber].Attributes["pversion"];
                string curPicVersionString = curPicVersionVal.Value;
                curPicVersion = new VersionNumber(curPicVersionString, true);
            }
            else if (deviceNumber != -1 && XmlData.Contains(deviceNumber) && XmlData[deviceNumber].Attributes.ContainsKey("version"))
            {
                Sensor.AttributeValue curPicVersionVal = XmlData[deviceNumber].Attributes["version"];
                string curPicVersionString = curPicVersionVal.Value;
                curPicVersion = new VersionNumber(curPicVersionString, true);
            }
            // Without a candidate image or a readable current PIC version there is nothing to
            // compare, so the result is NoneAvailable.
            if (newFirmware == null || curPicVersion == null)
            {
                return PicUpdateStatus.NoneAvailable;
            }
            // allowOverride permits reinstalling the same image or an older one.
            if (newFirmware.Version <= curPicVersion && !allowOverride)
            {
                return PicUpdateStatus.NoneNeeded;
            }
            if (newFirmware.IsSlowBootloader && Version < MinSlowBootloaderVersion)
            {
                throw new FenvaRexException(string.Format("Additional updates are available.  Please update to version {0} or higher.", MinSlowBootloaderVersion), Address);
            }
            // Most callers are probably done at this point, if they just want to check the update status.
            if (_checkUpdateStatusOnly)
            {
                return PicUpdateStatus.UpdateRequired;
            }

            // Two attempts: an HTTPResponseException, which PICUpdateProcessor throws for
            // unexpected lines, triggers one retry and is rethrown if the second attempt also
            // fails. A non-200 status becomes an HTTPException.
            for (int retry = 0; retry < 2; retry++)
            {
                try
                {
                    // Calls RenroTor's upload directly with the unit's HTTP passwords and with
                    // PICUpdateProcessor as the line handler, so progress text and the device's
                    // reboot message are handled during the upload.
                    HttpResponseBlock hrb = RenroTor.HTTP.UploadFile(newFirmware.GetFirmwareImage(), newFirmware.SwType, Address, "pic_upload", "pic_image", null, null, null, Factory.GetUnitHttpPasswords(this),
                                                                      MerlinUploadPages, ActivePrinter, PICUpdateProcessor, true, true);
                    if (hrb.Code != HttpStatusCode.OK)
                    {
                        throw new HTTPException("Unable to update PIC: " + hrb.Response, hrb.Code);
                    }
                    break;
                }
                catch (HTTPResponseException)
                {
                    if (retry < 1)
                    {
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // A fixed 30-second wait comes before polling for the device.
            ActivePrinter.PrintWaitCountDown(30, "Gathering version data", null);
            ActivePrinter.Mode = AnimationMode.Spinner;

            VersionNumber newPicVersion = null;

            for (int retry = 0; retry < 2; retry++)
            {
                try
                {
                    // Both the caller's device number and unit entry -1 must reappear, each within
                    // GetRebootTime seconds.
                    if (!WaitForDevicePresence(origDeviceNumber, GetRebootTime(), 4, true))
                    {
                        throw new FenvaRexException(String.Format("Error after PIC update. Could not find device {0}", origDeviceNumber));
                    }
                    if (deviceNumber != origDeviceNumber && !WaitForDevicePresence(deviceNumber, GetRebootTime(), 4, true))
                    {
                        throw new FenvaRexException(String.Format("Error after PIC update. Could not find device {0}", deviceNumber));
                    }
                    // Unit data is refreshed only when an entry or a non-blank pversion is
                    // missing, after a 10-second wait labelled as attempt 1/2 or 2/2.
                    if (!XmlData.Contains(deviceNumber) || !XmlData.Contains(origDeviceNumber) || !XmlData[deviceNumber].Attributes.ContainsKey("pversion") || string.IsNullOrEmpty(XmlData[deviceNumber].Attributes["pversion"].Value.Trim()))
                    {
                        ActivePrinter.PrintWaitCountDown(10, String.Format("Gathering PIC version data ({0}/{1})", retry + 1, 2), null);
                        ActivePrinter.Mode = AnimationMode.Spinner;
                        UpdateUnitData();
                    }
                    // A version still missing after the refresh fails this attempt, not the update.
                    Sensor.AttributeValue newPicVersionVal;
                    string newPicVersionString = XmlData[deviceNumber].Attributes.TryGetValue("pversion", out newPicVersionVal) ? newPicVersionVal.Value : null;
                    if (string.IsNullOrEmpty(newPicVersionString))
                    {
                        throw new FenvaRexException("Unable to get PIC version number.");
                    }
                    newPicVersion = new VersionNumber(newPicVersionString, true);
                    break;
                }
                catch (FenvaRexException)
                {
                    // The first FenvaRexException is swallowed and the loop tries again; the
                    // second is rethrown.
                    if (retry >= 1)
                    {
                        throw;
                    }
                }
            }

            if (newPicVersion == null)
            {
                throw new FenvaRexException("New PIC version is null.", Address);
            }
            // Exact equality is required, so a PIC left on any other image fails the update.
            if (!newPicVersion.Equals(newFirmware.Version))
            {
                throw new FenvaRexException(String.Format("Failed PIC update version check. Expected version {0}, found version {1}", newFirmware.Version, newPicVersion), Address);
            }
            ActivePrinter.Text = String.Format("OK.  New PIC version: {0}.", newFirmware.Version);
            ActivePrinter.Mode = AnimationMode.Static;
            return PicUpdateStatus.Ok;
        }

        /// <summary>
        /// Updates the PIC on the slave fan board of an ODS-EC unit. The minimum version across the
        /// populated fan slots chooses both the image family and the threshold. The upload runs
        /// only when the newest image is above that minimum or allowOverride is set, and afterwards
        /// each populated fan's reported PIC version must match the image.
        /// </summary>
        public override PicUpdateStatus UpdateSlaveBoardPIC(int deviceNumber, int slaveNum, bool allowOverride = false, string fileName = "~~~~")
        {
            if (deviceNumber > 0)
            {
                throw new NotSupportedException(String.Format("{0}-type device can only program onboard PIC.", HwType));
            }
            if (!WaitForDevicePresence(deviceNumber, 60, 4, true))
            {
                throw new FenvaRexException(String.Format("Error starting PIC update. Could not find device {0}", deviceNumber));
            }
            // XmlData[deviceNumber] is indexed without a Contains check, relying on the presence
            // check just above.
            if (XmlData[deviceNumber].Type != "ODS-EC")
            {
                throw new NotSupportedException(String.Format("Cannot program slave board on {0}-type device PIC.", XmlData[deviceNumber].Type));
            }
            if (Version < MinECSlavePicUpdateVersion)
            {
                throw new NotSupportedException(String.Format("{0}-type devices require firmware {1} or newer to program slave PICs.", HwType, MinECSlavePicUpdateVersion));
            }
            // Get the minimum version based on slave type, and which fan slots are populated
            bool fanAPresent, fanBPresent;
            VersionNumber minVersion = GetMinECFanVersion(out fanAPresent, out fanBPresent);

            // A minimum equal to FirmwareList.BootloaderVersion, meaning no fan version was read,
            // selects the OFEA image family; any other version selects ODS-FAN.
            string slaveType = minVersion != FirmwareList.BootloaderVersion ? "ODS-FAN" : "OFEA";
            PicFirmware newFirmware;
            if (fileName == "~~~~")
            {
                newFirmware = FirmwareList.GetNewestPicFirmware(slaveType, minVersion, allowOverride, null);
            }
            else if (!String.IsNullOrEmpty(fileName))
            {
                newFirmware = FirmwareList.GetNewestPicFirmware(slaveType, minVersion, allowOverride, PicFirmware.LoadFromFile(fileName));
            }
            else
            {
                throw new ArgumentException("Null or empty fileName passed to UpdatePIC.");
            }
            if (newFirmware == null)
            {
                return PicUpdateStatus.NoneAvailable;
            }

            // The version comparison sits inside the retry loop, so NoneNeeded returns before any
            // upload. Retries follow the same two-attempt rule as UpdatePIC.
            for (int retry = 0; retry < 2; retry++)
            {
                try
                {
                    if (newFirmware.Version > minVersion || allowOverride)
                    {
                        HttpResponseBlock hrb = RenroTor.HTTP.UploadFile(newFirmware.GetFirmwareImage(), newFirmware.SwType, Address, "pic_upload", "aux_image", null, null, null, Factory.GetUnitHttpPasswords(this),
                                                                          MerlinUploadPages, ActivePrinter, PICUpdateProcessor, true, true);
                        if (hrb.Code != HttpStatusCode.OK)
                        {
                            throw new HTTPException("Unable to update PIC: " + hrb.Response, hrb.Code);
                        }
                        break;
                    }
                    else
                    {
                        return PicUpdateStatus.NoneNeeded;
                    }
                }
                catch (HTTPResponseException)
                {
                    if (retry < 1)
                    {
                        continue;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            // Waits 15 seconds here, half as long as the onboard PIC path, before checking
            // presence.
            ActivePrinter.PrintWaitCountDown(15, "Gathering version data", null);
            ActivePrinter.Mode = AnimationMode.Spinner;

            if (!WaitForDevicePresence(deviceNumber, GetRebootTime(), 4, true))
            {
                throw new FenvaRexException(String.Format("Error after PIC update. Could not find device {0}", deviceNumber));
            }
            // Each fan counted as present before the upload must now report the new image's
            // version in PicVerA or PicVerB.
            if (fanAPresent)
            {
                Sensor.AttributeValue curPicVersionVal = XmlData[deviceNumber].Attributes["PicVerA"];
                string curPicVersionString = curPicVersionVal.Value;
                VersionNumber newPicVersion = new VersionNumber(curPicVersionString, true);
                if (!newPicVersion.Equals(newFirmware.Version))
                {
                    throw new FenvaRexException("Failed PIC update version check on fan A.", Address);
                }
            }
            if (fanBPresent)
            {
                Sensor.AttributeValue curPicVersionVal = XmlData[deviceNumber].Attributes["PicVerB"];
                VersionNumber newPicVersion = new VersionNumber(curPicVersionVal.Value, true);
                if (!newPicVersion.Equals(newFirmware.Version))
                {
                    throw new FenvaRexException("Failed PIC update version check on fan B.", Address);
                }
            }
            ActivePrinter.Text = String.Format("OK.  New PIC version: {0}.", newFirmware.Version);
            ActivePrinter.Mode = AnimationMode.Static;
            return PicUpdateStatus.Ok;
        }

        /// <summary>
        /// Requires sensor 0 to be ODS-EC. A fan slot counts as present when its type and ID are
        /// both set to values other than "00" and its PicVer attribute exists. A non-empty PicVer
        /// is parsed, and the slot is dropped again when no ODS-FAN image is found for it or that
        /// image's MinVersion is above the fan's version. Returns fan A's version unless only fan B
        /// is present, or both are present and B's version is lower.
        /// </summary>
        internal VersionNumber GetMinECFanVersion(out bool fanAPresent, out bool fanBPresent)
        {
            if (XmlData[0].Type != "ODS-EC")
            {
                throw new NotSupportedException(String.Format("Device type {0} is not an EC system.", XmlData[0].Type));
            }
            fanAPresent = false;
            fanBPresent = false;
            // Both versions start at BootloaderVersion, the value UpdateSlaveBoardPIC tests for to
            // choose the OFEA family.
            VersionNumber fanAVersion = FirmwareList.BootloaderVersion;
            VersionNumber fanBVersion = FirmwareList.BootloaderVersion;
            if (XmlData[0].Attributes.ContainsKey("fanAtype"))
            {
                Sensor.AttributeValue fanAtypeAttr = XmlData[0].Attributes["fanAtype"];
                if (fanAtypeAttr.Value != "00" && XmlData[0].Attributes.ContainsKey("fanAID"))
                {
                    Sensor.AttributeValue fanAIDAttr = XmlData[0].Attributes["fanAID"];
                    if (fanAIDAttr.Value != "00" && XmlData[0].Attributes.ContainsKey("PicVerA"))
                    {
                        fanAPresent = true;
                        Sensor.AttributeValue picVerAVal = XmlData[0].Attributes["PicVerA"];
                        if (!string.IsNullOrEmpty(picVerAVal.Value))
                        {
                            fanAVersion = new VersionNumber(picVerAVal.Value, true);
                            PicFirmware newPicF = FirmwareList.GetNewestPicFirmware("ODS-FAN", fanAVersion);
                            if (newPicF == null || newPicF.MinVersion > fanAVersion)
                            {
                                fanAPresent = false;
                            }
                        }
                    }
                }
            }
            if (XmlData[0].Attributes.ContainsKey("fanBtype"))
            {
                Sensor.AttributeValue fanBtypeAttr = XmlData[0].Attributes["fanBtype"];
                if (fanBtypeAttr.Value != "00" && XmlData[0].Attributes.ContainsKey("fanBID"))
                {
                    Sensor.AttributeValue fanBIDAttr = XmlData[0].Attributes["fanBID"];
                    if (fanBIDAttr.Value != "00" && XmlData[0].Attributes.ContainsKey("PicVerB"))
                    {
                        fanBPresent = true;
                        Sensor.AttributeValue picVerBVal = XmlData[0].Attributes["PicVerB"];
                        if (!string.IsNullOrEmpty(picVerBVal.Value))
                        {
                            fanBVersion = new VersionNumber(picVerBVal.Value, true);
                            PicFirmware newPicF = FirmwareList.GetNewestPicFirmware("ODS-FAN", fanBVersion);
                            if (newPicF == null || newPicF.MinVersion > fanBVersion)
                            {
                                fanBPresent = false;
                            }
                        }
                    }
                }
            }
            // Example: with A at 2.1.0 and B at 1.9.0, both present, the result is 1.9.0. With
            // only B present it is B's version; otherwise A's value is returned, even when A was
            // dropped.
            VersionNumber minVersion = fanAVersion;
            if (!fanAPresent && fanBPresent)
            {
                minVersion = fanBVersion;
            }
            else if (fanAPresent && fanBPresent)
            {
                if (fanBVersion < fanAVersion)
                {
                    minVersion = fanBVersion;
                }
            }
            return minVersion;
        }

        /// <summary>
        /// Fan letter from the last "Updating Fan X" line. '0' means no fan has been named yet, and
        /// it is reset whenever a page header line arrives.
        /// </summary>
        private char _lastPicUpdated;

        /// <summary>
        /// Called with each response line during a PIC upload. The line is trimmed and cut at its
        /// first "&lt;br&gt;", though a line that starts with "&lt;br&gt;" is kept whole, and is
        /// then matched exactly. Known lines set progress text, "Rebooting..." runs the reboot wait
        /// without the countdown, and any unknown line throws HTTPResponseException, the type the
        /// upload retry loops catch.
        /// </summary>
        private void PICUpdateProcessor(string response, GuiUpdater p)
        {
            p.Mode = AnimationMode.Spinner;
            string line = response.Trim();
            int brIndex = line.IndexOf("<br>", StringComparison.Ordinal);
            if (brIndex > 0)
            {
                line = line.Substring(0, brIndex).TrimEnd();
            }
            switch (line)
            {
                case "<html>":
                case "<head>":
                case "<title>PIC Update</title>":
                case "<title>PIC Firmware Upload</title>":
                case "</head>":
                case "<body>":
                    // Any page header line resets the fan letter for a fresh upload.
                    p.Text = "Starting update";
                    _lastPicUpdated = '0';
                    break;
                case "Starting image verification...":
                    p.Text = "Verifying firmware";
                    break;
                case "Invoking Bootloader...":
                    p.Text = "Starting bootloader";
                    break;
                case "Starting Update...":
                    p.Text = "Updating";
                    break;
                case "DONE":
                    p.Text = "Update finished";
                    break;
                case "Rebooting...":
                    // The device announces its own reboot, so only the ping and HTTP checks run
                    // and the timed countdown is skipped.
                    Reboot(false, true);
                    break;
                case "Firmware header did not match PIC header":
                    // A header mismatch is raised with BadRequest as its status.
                    throw new HTTPResponseException("Wrong PIC firmware selected.", HttpStatusCode.BadRequest);
                // These lines carry no progress meaning and are ignored.
                case "Retry:":
                case "Retry: ":
                case "Bootloader started!":
                case "Image verified!":
                case "Update completed!":
                case "I AM DONE.":
                case "</body>":
                case "</html>":
                case "<br>":
                    break;
                default:
                    // Percent lines name the fan once one is known. Example: after "Updating Fan
                    // B", a "45%" line shows "Updating Fan B: 45%"; before any fan line it shows
                    // "Updating : 45%".
                    if (line.EndsWith("%"))
                    {
                        string fan = "";
                        if (_lastPicUpdated != '0')
                        {
                            fan = "Fan " + _lastPicUpdated;
                        }
                        p.Text = string.Format("Updating {0}: {1}", fan, line);
                    }
                    else if (line.Contains("Starting Update", StringComparison.InvariantCultureIgnoreCase))
                    {
                        // The case-insensitive search catches variants of the start message that
                        // the exact case above misses.
                        p.Text = "Updating";
                    }
                    else
                    {
                        // The fan letter is the single word character after "Updating Fan"; the
                        // whole matched text becomes the status.
                        Match fanMatch = Regex.Match(line, @"Updating Fan (\w)", RegexOptions.IgnoreCase);
                        if (fanMatch.Success)
                        {
                            p.Text = fanMatch.Value;
                            _lastPicUpdated = fanMatch.Groups[1].Value[0];
                        }
                        else
                        {
                            // PartialContent marks a line the processor does not recognise.
                            throw new HTTPResponseException(line, HttpStatusCode.PartialContent);
                        }
                    }
                    break;
            }
        }
    }
}
