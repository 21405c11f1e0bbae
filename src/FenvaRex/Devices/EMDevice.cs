/*
 * Manages energy-monitor units: it keeps their address on plain HTTP at port 80, reads their
 * software type and version, reboots them, restores their defaults and reprograms them. The
 * software type and version come from the cached XML record at key -1 or, when that record is
 * missing or empty, from an FTP build tag. UpdateFirmware and ConvertFirmware follow the same
 * sequence: upload firmware, upload web data, refresh the unit data, then check the version and
 * bootloader revision. The firmware path depends on the old and new major versions and can use
 * FTP, a migration image or TFTP. Progress is shown through ActivePrinter, and a caller-supplied
 * semaphore limits how many units upload at once.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Text.RegularExpressions;
using GALVITEC;
using DorteVel;
using DorteVel.Exceptions;
using FenvaRex.Devices.Meters;
using FenvaRex.Devices.Xml;
using FenvaRex.Firmware;
using FenvaRex.Properties;
using RenroTor;
using static RenroTor.HTTP;
using System.Net.Sockets;
using FenvaRex.Network;
using System.Net;

namespace FenvaRex.Devices
{
    /// <summary>
    /// Concrete class for interacting with Energy Monitors.
    /// </summary>
    internal class EMDevice : GDevice
    {
        /// <summary>
        /// Threshold for the bootloader check: after an update, firmware at or above this version
        /// must also report an updated bootloader revision.
        /// </summary>
        private static VersionNumber _newBootloaderVersion = new VersionNumber("2.11");
        /// <summary>
        /// Static, so the setting is shared by every EMDevice instance; it defaults to false until
        /// AllowPassiveMode is set.
        /// </summary>
        private static bool _classAllowPassiveMode;

        /// <summary>
        /// Instantiates an EMDevice object.
        /// </summary>
        /// <param name="address">
        /// The address of the device.
        /// </param>
        /// <param name="xmlData">
        /// Cached XML data returned from the Xml interface.
        /// </param>
        /// <param name="p">
        /// An object for reporting the status of the device.
        /// </param>
        /// <param name="ha">
        /// True if the unit's built-in web interface was enabled when we enumerated the device, false otherwise.
        /// </param>
        public EMDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater p, bool ha, IEnumerable<NetworkCredential> c)
            : base(address, xmlData, p, ha, c)
        {
            // The handlers are only subscribed here and are not called, so the address keeps its
            // current port and protocol until one of them changes; the Address setter, by
            // contrast, applies both rules at once.
            if (_address != null)
            {
                _address.PortChanged += new NetworkLocation.ChangePortHandler(PortChanged);
                _address.ProtocolChanged += new NetworkLocation.ChangeProtocolHandler(ProtocolChanged);
            }
        }

        public override HardwareType HwType
        {
            get
            {
                return HardwareType.EM;
            }
        }

        public override NetworkLocation Address
        {
            get
            {
                return _address;
            }

            protected set
            {
                if (_address != null)
                {
                    // Handlers are detached from the old location before replacing it, so it stops
                    // being forced to port 80 once it is no longer this device's address; removing
                    // a fresh delegate works because delegates to the same static method compare
                    // equal.
                    _address.PortChanged -= new NetworkLocation.ChangePortHandler(PortChanged);
                    _address.ProtocolChanged -= new NetworkLocation.ChangeProtocolHandler(ProtocolChanged);
                }

                _address = value;

                if (_address != null)
                {
                    _address.PortChanged += new NetworkLocation.ChangePortHandler(PortChanged);
                    _address.ProtocolChanged += new NetworkLocation.ChangeProtocolHandler(ProtocolChanged);
                    // Calling the handlers directly applies the port-80 and no-HTTPS rules to the
                    // new address straight away instead of waiting for its next change event.
                    PortChanged(_address, _address.Port64);  // Port for EM units must be 80.
                    ProtocolChanged(_address, _address.UseHTTPS);
                }
            }
        }

        internal static bool AllowPassiveMode
        {
            get
            {
                return _classAllowPassiveMode;
            }
            set
            {
                _classAllowPassiveMode = value;
            }
        }

        private bool UnitAllowPassiveMode
        {
            get
            {
                // Passive FTP is used only when the class-wide switch is on and the unit runs 1.48
                // or a later 1.x; for example 1.48 gives true if the switch is on, while 1.47 or
                // any 2.x gives false.
                return (Version.Major == 1 && Version.Minor >= 48 && _classAllowPassiveMode);
            }
        }

        ~EMDevice()
        {
            // Passes false, following the usual dispose pattern for a call made from the
            // finalizer.
            Dispose(false);
        }

        /// <summary>
        /// Lower-cases and replaces dashes and slashes with underscores, so "AB-C/d" becomes
        /// "ab_c_d".
        /// </summary>
        public static string GenerateXmlSwType(string swt)
        {
            return swt.Replace('-', '_').Replace('/', '_').ToLower();
        }

        // Handlers for port and protocol changes.
        private static void PortChanged(object sender, ulong port)
        {
            // Ensure some different object did not invoke this handler.
            if (sender.GetType() != typeof(NetworkLocation))
            {
                // The check compares exact types, so a subclass of NetworkLocation is rejected
                // too; a null sender fails at GetType with a NullReferenceException before this
                // throw is reached.
                throw new FenvaRexException("Object of type " + sender.GetType() + " passed to EMDevice.PortChanged");
            }
            // Any other port is overwritten with 80; if that assignment raises the event again,
            // the second call sees 80 and does nothing.
            if (port != 80)
            {
                ((NetworkLocation)sender).Port = 80;
            }
        }

        private static void ProtocolChanged(object sender, bool protocol)
        {
            // Ensure some different object did not invoke this handler.
            if (sender.GetType() != typeof(NetworkLocation))
            {
                // Same exact-type guard as PortChanged.
                throw new FenvaRexException("Object of type " + sender.GetType() + " passed to EMDevice.ProtocolChanged");
            }
            // Turning HTTPS on is always undone, so the unit is reached over plain HTTP only.
            if (protocol)
            {
                ((NetworkLocation)sender).UseHTTPS = false;
            }
        }

        /// <summary>
        /// This class method overwrites the firmware on a currently enumerated EM device with the newest firmware code
        /// available.  The local firmware directory is scanned when the device is enumerated, and
        /// the newest available firmware is chosen from the map of available firmware.
        /// </summary>
        public override bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            // Becomes true once the semaphore slot has been given back early, so the finally block
            // does not release it a second time.
            bool securityInvalidated = false;
            bool updateSuccess = false;
            // Names the upload stage that was running, so a SocketException message can say
            // whether firmware or webdata was being sent.
            string updateFailMsg = string.Empty;

            if (activeUpdaters != null)
            {
                // Blocks until a slot is free; the slot is held through both uploads and released
                // before verification.
                activeUpdaters.WaitOne();
            }

            try
            {
                // A zero timeout only polls the cancel event; the CancelledException is caught
                // below, its message is shown and the method returns false.
                if (cancel != null && cancel.WaitOne(0, false))
                {
                    throw new CancelledException();
                }

                updateFailMsg = "firmware";
                EMFirmware firmwareFile = UploadFirmwareFile();

                System.Threading.Thread.Sleep(1000);  // In case the unit is logging....

                updateFailMsg = "webdata";
                UploadWebdataFile(firmwareFile);

                // Verify correctness.
                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Gathering version data";

                if (activeUpdaters != null)
                {
                    // The uploads are finished at this point, so another unit may start uploading
                    // while this one is still being verified.
                    activeUpdaters.Release();
                }
                securityInvalidated = true;

                System.Threading.Thread.Sleep(1000);  // In case the unit is logging....

                UpdateUnitData();

                // UpdateUnitData is expected to refresh Version from the unit; a mismatch with the
                // uploaded image's version counts as a failure.
                if (!Version.Equals(firmwareFile.Version))
                {
                    throw new FenvaRexException("Failed version check.", Address);
                }
                // If new firmware needs new bootloader
                if (Version >= _newBootloaderVersion)
                {
                    // Runs only for 2.11 or later; NeedsBootloaderUpdate then depends on the
                    // bootldr-rev value in XmlData after the refresh.
                    if (NeedsBootloaderUpdate())
                    {
                        throw new FenvaRexException("Unable to update bootloader.", Address);
                    }
                }
                updateSuccess = true;

                ActivePrinter.Text = string.Format("OK.  New version: {0}.", firmwareFile.Version);
            }
            catch (SocketException)
            {
                // Exceptions are not rethrown here; every failure ends as status text and a false
                // return.
                ActivePrinter.Text = string.Format("Connection lost while uploading {0}.  Try again in a moment.", updateFailMsg);
            }
            catch (Exception e)
            {
                ActivePrinter.Text = e.Message;
            }
            finally
            {
                // Covers every path that ends before the early release, including cancellation and
                // upload errors.
                if (!securityInvalidated && activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return updateSuccess;
        }

        /// <summary>
        /// Converts the unit to other EM firmware and returns a new EMDevice for it. The caller
        /// must already hold a semaphore slot, and this method releases it exactly once on every
        /// way out: on cancellation, on a failed firmware upload, or in the final finally block.
        /// </summary>
        protected internal override GDevice ConvertFirmware(FenvaRex.Firmware.IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            if (newFirmware.HwType != HardwareType.EM)
            {
                throw new NotSupportedException(string.Format("Unable to convert EM device to {0} device.", newFirmware.HwType));
            }

            IndexedList<int, Sensor> oldXmlData = XmlData;
            // Writing the target SwType into the record's name attribute makes the new device's
            // DetermineSoftwareType report the target software type and OEM.
            oldXmlData[-1].Attributes.AddOrSetValue("name", newFirmware.SwType);
            // The new object shares the address, status printer and credentials of this one.
            var newDevice = new EMDevice(Address, oldXmlData, ActivePrinter, HttpAlive, Credentials);

            newDevice.DetermineSoftwareType();

            // Upload the new firmware.
            if (cancel != null && cancel.WaitOne(0, false))
            {
                // The caller's slot is given back, as on every other way out.
                if (activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
                throw new CancelledException();
            }

            try
            {
                // The firmware is uploaded through this device, so the choice of FTP, migration or
                // TFTP is based on the old device's Version.
                UploadFirmwareFile((EMFirmware)newFirmware);
            }
            catch (Exception e)
            {
                if (activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
                if (e.Message.Contains("Unable to login"))
                {
                    // A login failure gets a hint added, and the original exception is kept as the
                    // inner exception.
                    throw new FenvaRexException(String.Format("{0}  \nTry reloading current device firmware.", e.Message), e);
                }
                // Any other error is rethrown unchanged once the slot has been released.
                throw;
            }
            try
            {
                // Verify the new firmware.
                System.Threading.Thread.Sleep(1000);
                // The web data goes through the new device object, whose SwType and OEM already
                // reflect the target firmware.
                newDevice.UploadWebdataFile((EMFirmware)newFirmware);
                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Gathering version data";

                System.Threading.Thread.Sleep(1000);
                newDevice.UpdateUnitData();

                if (!newDevice.Version.Equals(newFirmware.Version))
                {
                    throw new FenvaRexException("Failed version check.", Address);
                }
                else if (newDevice.Version >= _newBootloaderVersion && newDevice.NeedsBootloaderUpdate())
                {
                    throw new FenvaRexException("Unable to update bootloader.", Address);
                }
            }
            catch (Exception e)
            {
                ActivePrinter.Text = e.Message;
                // The error message stays visible as status text and the exception still reaches
                // the caller.
                throw;
            }
            finally
            {
                if (activeUpdaters != null)
                {
                    activeUpdaters.Release();
                }
                ActivePrinter.Mode = AnimationMode.Static;
            }

            ActivePrinter.Text = "OK";
            return newDevice;
        }

        /// <summary>
        /// Fills SwType, DeviceType, Version and OEM. The cached XML record at key -1 is preferred;
        /// if there is none, the unit's FTP build tag is read instead. When neither gives a
        /// software type, DeviceType becomes UnknownDeviceType and DeviceNotProgrammedException is
        /// thrown.
        /// </summary>
        protected internal override void DetermineSoftwareType()
        {
            if (XmlData.Contains(-1) && XmlData[-1].Attributes.Count > 0)
            {
                SwType = XmlData[-1].Attributes["name"].Value;
                DeviceType = XmlData[-1].Attributes["name"].Value;
                // When the record has no version attribute, the version defaults to "2.xx".
                Version = XmlData[-1].Attributes.ContainsKey("version") ? new VersionNumber(XmlData[-1].Attributes["version"].Value) : new VersionNumber("2.xx");
                try
                {
                    // ParseOEMandSWType reports unparseable names as FormatException, which is
                    // rethrown with the device address attached.
                    OEM = EMFirmware.ParseOEMandSWType(SwType).OEM;
                }
                catch (FormatException ex)
                {
                    throw new FenvaRexException(string.Format("Could not determine OEM of {0}.", SwType), Address, ex);
                }
            }
            else
            {
                IList<NetworkCredential> creds = Factory.GetUnitFtpPasswords(this);
                string tag = FTP.GetBuildTag(Address, creds, false, true, ActivePrinter);
                // The tag must contain three @@@ markers: the first group is a version such as
                // 2.11 and the second is the software type. For example "@@@2.11@@@abc-def@@@"
                // gives Version 2.11 and SwType "abc-def".
                Match m = Regex.Match(tag, @"@@@(\d\.\d\d+?\S{0,})@@@(\S.+)@@@");
                if (m.Success)
                {
                    Version = new VersionNumber(m.Groups[1].Value);
                    SwType = m.Groups[2].Value;
                    DeviceType = m.Groups[2].Value;
                    try
                    {
                        OEM = EMFirmware.ParseOEMandSWType(SwType).OEM;
                    }
                    catch (FormatException ex)
                    {
                        throw new FenvaRexException(string.Format("Could not determine OEM of {0}.", SwType), Address, ex);
                    }
                }
                else
                {
                    DeviceType = UnknownDeviceType;
                    throw new DeviceNotProgrammedException(string.Format("Unable to determine software type for EM meter at {0}", Address.Host));
                }
            }
        }

        /// <summary>
        /// Reboots the specified device.
        /// </summary>
        /// <exception cref="FenvaRexException">
        /// Indicates the unit failed to reboot in a timely fashion.
        /// </exception>
        /// <exception cref="System.Net.WebException">
        /// Indicates the reboot request could not be sent.
        /// </exception>
        public override bool Reboot(bool forceReboot)
        {
            // When forceReboot is false nothing is sent and the method only waits for the unit to
            // answer again, which is how the upload code checks a reboot the unit starts by
            // itself.
            ActivePrinter.Text = "Waiting for reboot";
            ActivePrinter.Mode = AnimationMode.Spinner;

            // Stays true unless PingCheckUnit returns false or an exception is thrown; the finally
            // block shows the matching status text.
            bool rebootVerified = true;  // innocent until proven guilty...
            try
            {
                // If unit is OK, tell it to reboot.
                if (forceReboot)
                {
                    // Posts with a timeout of 10 and no body.
                    HTTPWrapper.SendPost(this, "reboot.htm", null, 10, false);
                }

                // Waits up to 60 for the unit to respond, using the same units PingCheckUnit
                // expects.
                rebootVerified = PingCheckUnit(60);
            }
            catch (Exception)
            {
                rebootVerified = false;
                // The failure status is shown by the finally block before the exception
                // propagates.
                throw;
            }
            finally
            {
                ActivePrinter.Text = rebootVerified ? "OK" : "Failed to reboot";
                ActivePrinter.Mode = AnimationMode.Static;
            }
            return rebootVerified;
        }

        /// <summary>
        /// Executes a restore-defaults on the device.  It is assumed intrinsically that the
        /// XML data has already been collected and verified.  
        /// </summary>
        /// <exception cref="System.Net.Sockets.SocketException">
        /// If the socket has been shut down (possibly meaning the unit is rebooting, or if 
        /// the device is simply responding to slowly to get the socket's read operation to
        /// complete. 
        /// </exception>
        public override void RestoreDefaults()
        {
            var vars = new List<PostVariable>();

            try
            {
                ActivePrinter.Text = "Executing";
                ActivePrinter.Mode = AnimationMode.Spinner;

                // Firmware 0.x and 1.x take a GET to /3 with numbered fields; 2.x takes a POST to
                // /config.htm with named fields; any other major version is rejected.
                if (Version.Major <= 1)
                {
                    vars.Add("02", "on");
                    vars.Add("01", @"Restore+Defaults");
                    vars.Add("03", "true");
                    int credentialsIndex;
                    // The credential index that comes back is not used.
                    HTTPWrapper.SendGet(this, "/3", 10, out credentialsIndex, vars, false);
                }
                else if (Version.Major == 2)
                {
                    vars.Add("ip_reset", "on");
                    vars.Add("set_defs", "Restore+Defaults");
                    HTTPWrapper.SendPost(this, "/config.htm", vars, 10, true, false);
                }
                else
                {
                    throw new NotSupportedException(string.Format("Unable to restore defaults on EM unit with firmware {0}.", Version));
                }
            }
            catch
            {
                // Any failure, including an unsupported version, leaves "Failed" as status text
                // before the exception is rethrown.
                ActivePrinter.Text = "Failed";
                throw;
            }
            finally
            {
                ActivePrinter.Mode = AnimationMode.Static;
            }
            ActivePrinter.Text = "OK";
        }

        public override void WaitForData(ManualResetEvent cancel)
        {
            // Time for EM collection must account for mounting multiple addresses across a single RJ-485 line.
            MeterLayout emLayout = MeterLayout.GetEMOEMData(this);
            // Wait time grows with the larger of the main and auxiliary counts. For example,
            // counts 4 and 10 give ceil(10 × 3.15) = 32; with an auxiliary count of 16, 50.4
            // rounds up to 51 and the extra 5 makes 56.
            int timeOut = (int)Math.Ceiling(Math.Max(emLayout.MainCount, emLayout.AuxCount) * 3.15);
            if (emLayout.AuxCount >= 16)
            {
                timeOut += 5;
            }

            ActivePrinter.PrintWaitCountDown(timeOut, "Waiting for data", cancel);
            // Data is read only after the countdown ends; what happens if cancel is set during the
            // countdown depends on PrintWaitCountDown.
            UpdateUnitData();
        }

        /// <summary>
        /// Picks the newest firmware found for this device and uploads it. A different SwType is
        /// allowed only when OEMConversions maps the current SwType to exactly that target;
        /// otherwise the method throws before anything is sent.
        /// </summary>
        private EMFirmware UploadFirmwareFile()
        {
            EMFirmware firmwareFile = (EMFirmware)FirmwareList.GetNewestFirmware(AvailableFirmware);
            if (firmwareFile.SwType != SwType)
            {
                // Check for valid OEM convsersions first.
                if (!EMFirmware.OEMConversions.ContainsKey(SwType) ||
                    EMFirmware.OEMConversions[SwType] != firmwareFile.SwType)
                {
                    throw new FenvaRexException(string.Format("Cannot convert {0} device to {1}", SwType, firmwareFile.SwType));
                }
            }

            // Update device
            UploadFirmwareFile(firmwareFile);
            return firmwareFile;
        }

        /// <summary>
        /// Chooses the upload path from the current major version and the image's major version.
        /// For 1.x to 1.x the image goes over FTP. For a 2.x image, a 1.x unit first gets migration
        /// code over FTP, and a 2.x unit whose bootloader is out of date first gets the bootloader
        /// updater over TFTP; the 2.x image is then sent over TFTP. Any other pairing throws
        /// NotSupportedException.
        /// </summary>
        private void UploadFirmwareFile(EMFirmware fw)
        {
            // These credentials come from the running unit; the migration check below instead uses
            // credentials for the target firmware.
            IList<NetworkCredential> credsList = Factory.GetUnitFtpPasswords(this);

            ActivePrinter.Text = "Connecting";
            ActivePrinter.Mode = AnimationMode.Spinner;

            if (Version.Major <= 1 && fw.Version.Major == 1)
            {
                // Runs before the image replaces the firmware.
                ForceSaveBlockWrite();

                FTP.UploadFile(Address, "firmware.img", fw.GetFirmwareImage(), credsList, false, UnitAllowPassiveMode, ActivePrinter);
                ActivePrinter.PrintWaitCountDown(15, "Waiting for reboot", null);

                // The unit reboots by itself after the upload, so Reboot(false) only waits for it
                // to come back.
                if (!Reboot(false))
                {
                    throw new FTP.FTPException("Unit failed to reboot after firmware update.");
                }
            }
            else if (fw.Version.Major == 2)
            {
                // The label gets "(1/2)" for the first reboot and "(2/2)" for the final one when
                // an extra stage runs first.
                string dots = "Waiting for reboot";

                // The V2 binary can only be uploaded via TFTP, so we need to migrate
                // to V2 first.
                if (Version.Major <= 1)
                {
                    ForceSaveBlockWrite();

                    bool ftpLoginFailed = false;
                    int retryCount = 0;

                    IList<NetworkCredential> creds = Factory.GetUnitFtpPasswords(fw);
                    // The loop stops only when opening FTP with the target firmware's credentials
                    // throws an FTPException without "login failed" in its message. A successful
                    // open, or a "login failed" message, counts as one more attempt, and after two
                    // attempts the next pass throws.
                    while (!ftpLoginFailed)
                    {
                        if (retryCount < 2)
                        {
                            FTP.UploadFile(Address, "firmware.img", Resources.EM_Migration_Code, credsList, false, UnitAllowPassiveMode, ActivePrinter);
                            ActivePrinter.PrintWaitCountDown(15, (dots + " (1/2)"), null);

                            if (!Reboot(false))
                            {
                                throw new FTP.FTPException("Unit failed to reboot after migration code upload.");
                            }

                            ActivePrinter.Mode = AnimationMode.Spinner;
                            ActivePrinter.Text = "Verifying";
                            var ftp = new FTP();
                            try
                            {
                                // Only the first credential for the target firmware is tried.
                                ftp.Open(Address, creds[0].UserName, creds[0].Password, UnitAllowPassiveMode);
                            }
                            catch (FTP.FTPException e)
                            {
                                if (!e.Message.Contains("login failed"))
                                {
                                    ftpLoginFailed = true;
                                }
                            }
                            finally
                            {
                                ftp.Close();
                                // Counted in finally, so every attempt counts whether or not Open
                                // threw.
                                retryCount++;
                                ActivePrinter.Mode = AnimationMode.Static;
                            }
                        }
                        else
                        {
                            throw new FTP.FTPException("Unable to upload migration code.");
                        }
                    }

                    dots += " (2/2)";
                }
                // Else if bootloader is old.  The V2 binary can only be uploaded via TFTP, but
                // because FTP no longer works we need to update the bootloader as well.
                else if (NeedsBootloaderUpdate())
                {
                    try
                    {
                        // Sent with at most two retries; TFTP and web errors are wrapped with one
                        // shared message and kept as inner exceptions.
                        TFTP.UploadFile(Address, "firmware.img", Resources.EM_Boot_Updater_v1, maxRetries: 2, ActivePrinter);
                        ActivePrinter.PrintWaitCountDown(15, (dots + " (1/2)"), null);
                    }
                    catch (TFTP.TFTPException e)
                    {
                        throw new FenvaRexException("Unable to upload bootloader migration code.", e);
                    }
                    catch (WebException e)
                    {
                        throw new FenvaRexException("Unable to upload bootloader migration code.", e);
                    }



                    dots += " (2/2)";
                }
                // The file name comes from the firmware object, unlike the fixed "firmware.img"
                // used in the earlier stages.
                TFTP.UploadFile(Address, fw.FirmwareFileName, fw.GetFirmwareImage(), maxRetries: 2, ActivePrinter);
                ActivePrinter.PrintWaitCountDown(15, dots, null);

                if (!Reboot(false))
                {
                    // Thrown with code 0 and a message, unlike the FTP branch.
                    throw new TFTP.TFTPException(0, "Unit failed to reboot after firmware update.");
                }
            }
            else
            {
                throw new NotSupportedException(string.Format("Unable to program EM {0} device with firmware {1}.", this.Version, fw.Version));
            }
        }

        private bool NeedsBootloaderUpdate()
        {
            // Even if migrating, always update bootloader if old because newer firmware's
            // cannot be uploaded via FTP, and all mirgration methods require FTP.

            // Therefore, anything old from v1 needs the updated bootloader  
            if (Version.Major <= 1 || Version < _newBootloaderVersion)
            {
                return true;
            }
            // Otherwise update only if not already updated (bootldr-rev=1)
            else
            {
                int bootldrRev = 0;
                if (XmlData.Contains(-1) &&
                    XmlData[-1].Attributes.ContainsKey("bootldr-rev"))
                {
                    // A missing or unparseable value leaves bootldrRev at 0, so the method returns
                    // true; for example 2.12 with bootldr-rev "1" returns false.
                    Int32.TryParse(XmlData[-1].Attributes["bootldr-rev"].Value, out bootldrRev);
                }

                // Need update if no record of being updated (2.11 bootloader not installed yet)
                return (bootldrRev < 1);
            }
        }

        // User reports indicate that they have to save the block write feature
        // each time the EM updates.  Because this has been shown to be the case
        // for V1 EM's, we will replicate the action here to be safe...
        private void ForceSaveBlockWrite()
        {
            // Skipped for 0.x units and when the web interface was not alive, because the settings
            // are read and saved through HTTP.
            if (Version.Major == 0 || !HttpAlive)
            {
                return;
            }

            int credentialsIndex;
            HttpResponseBlock resp = HTTPWrapper.SendGet(this, "config.htm", 10, out credentialsIndex, null, false);
            string id13 = "";
            string id14 = "";
            string id18 = "";
            string id15 = "";
            // Each pattern takes the word-character value of one numbered field from the config
            // page; a field that is not found is sent back as an empty value.
            Match m = Regex.Match(resp.Response, "name=13 value=\"(\\w*)\"");
            if (m.Success)
            {
                id13 = m.Groups[1].Value;
            }
            m = Regex.Match(resp.Response, "name=14 value=\"(\\w*)\"");
            if (m.Success)
            {
                id14 = m.Groups[1].Value;
            }
            m = Regex.Match(resp.Response, "name=18 value=\"(\\w*)\"");
            if (m.Success)
            {
                id18 = m.Groups[1].Value;
            }
            m = Regex.Match(resp.Response, "name=15 value=\"(\\w*)\"");
            if (m.Success)
            {
                id15 = m.Groups[1].Value;
            }

            var vars = new List<PostVariable>();
            vars.Add("13", id13);
            vars.Add("14", id14);
            vars.Add("18", id18);
            vars.Add("15", id15);
            vars.Add("05", @"Save+Changes");
            // The four values read above are sent back unchanged with the save command; any status
            // other than 200 OK stops the firmware update.
            if (HTTPWrapper.SendGet(this, "/2", 5, out credentialsIndex, vars, false).Code != HttpStatusCode.OK)
            {
                throw new DeviceNotProgrammedException("Unit failed to save configuration data.");
            }
        }

        /// <summary>
        /// Uploads the web data for the target firmware. For 1.x to 1.x it sends webdata.bin over
        /// FTP. For a 2.x image it HTTP-posts the web image to mpfsupload and then the OEM layout
        /// binary to oemup.htm, checking each response text. Any other pairing throws
        /// NotSupportedException.
        /// </summary>
        private void UploadWebdataFile(EMFirmware fw)
        {
            if (Version.Major <= 1 && fw.Version.Major == 1)
            {
                ActivePrinter.Mode = AnimationMode.Spinner;
                ActivePrinter.Text = "Connecting";

                IList<NetworkCredential> credsList = Factory.GetUnitFtpPasswords(this);

                FTP.UploadFile(Address, "webdata.bin", fw.GetWebdataImage(), credsList, false, UnitAllowPassiveMode, ActivePrinter);
            }
            else if (fw.Version.Major == 2)
            {
                try
                {
                    // Upload webdata.gmbf
                    HttpResponseBlock resp = HTTPWrapper.UploadFile(fw.GetWebdataImage(), fw.WebdataFileName, this, "mpfsupload");
                    // Success is detected only by this text in the reply; otherwise the error is
                    // taken from the bold MPFS line, if there is one.
                    if (!resp.Response.Contains("MPFS Update Successful"))
                    {
                        Match m = Regex.Match(resp.Response, "<b>MPFS (.*)</b>");
                        string error = m.Groups[1].Value;
                        throw new FenvaRexException(string.Format("Failed: {0}.", error), Address);
                    }

                    // Upload oemdata.bin
                    MeterLayout.EMBinaryFormat format = MeterLayout.EMBinaryFormat.V1;
                    // The binary format follows the firmware's minor version: 12 or more gives V3,
                    // 5 to 11 gives V2, and below 5 gives V1; for example 2.11 uses V2.
                    if (fw.Version.Minor >= 12)
                    {
                        format = MeterLayout.EMBinaryFormat.V3;
                    }
                    else if (fw.Version.Minor >= 5)
                    {
                        format = MeterLayout.EMBinaryFormat.V2;
                    }

                    try
                    {
                        MeterLayout layout = MeterLayout.GetEMOEMData(fw);
                        resp = HTTPWrapper.UploadFile(layout.GetEMBinary(format), "oemdata.bin", this, "oemup.htm");
                        // The reply must echo the firmware's SwType and must not contain the error
                        // text; both checks must pass.
                        if (!resp.Response.Contains(fw.SwType))
                        {
                            throw new FenvaRexException(string.Format("Failed: {0}.", resp.Response), Address);
                        }
                        if (resp.Response.Contains("Firmware Update Error"))
                        {
                            throw new FenvaRexException("Failed: Firmware configuration mismatch.", Address);
                        }
                    }
                    catch (System.IO.IOException e)
                    {
                        // This IOException is itself caught by the outer handler, so an OEM-data
                        // failure reaches the caller wrapped twice: the outer message names
                        // webdata and the inner one names OEM data.
                        throw new System.IO.IOException("Connection lost while uploading OEM data.", e);
                    }
                }
                catch (System.IO.IOException e)
                {
                    throw new System.IO.IOException("Connection lost while uploading webdata.", e);
                }
                finally
                {
                    // Resets the spinner on success and on failure; the branch above sets the
                    // spinner but not the status text.
                    ActivePrinter.Mode = AnimationMode.Static;
                }
            }
            else
            {
                throw new NotSupportedException(string.Format("Unable to program EM {0} device with webdata {1}.", this.Version, fw.Version));
            }
        }
    }
}
