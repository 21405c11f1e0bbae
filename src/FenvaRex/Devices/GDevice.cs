namespace FenvaRex.Devices
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Net;
    using System.Text;
    using System.Threading;
    using System.Xml;

    using FenvaRex.Devices.Xml;
    using FenvaRex.Devices.Xml.Parse;
    using FenvaRex.Firmware;
    using FenvaRex.Network;

    using GALVITEC;
    using GALVITEC.Controls;

    using RenroTor;
    using static RenroTor.HTTP;

    using DorteVel;
    using DorteVel.Collections.Generic;

    /// <summary>
    /// A device that communicates through an HTTP interface.
    /// </summary>
    internal class GDevice : IDisposable
    {
        /// <summary>
        /// Unknown string.
        /// </summary>
        public const string UnknownOEMCode = "UNK";

        /// <summary>
        /// Unknown string.
        /// </summary>
        public const string UnknownDeviceType = "Unknown";

        /// <summary>
        /// The address of the device.
        /// </summary>
        protected NetworkLocation _address;

        /// <summary>
        /// DeviceFactory singleton.
        /// </summary>
        private static DeviceFactory _factory;

        /// <summary>
        /// Initializes a new instance of the GDevice class.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="p">
        /// Console updater.
        /// </param>
        /// <param name="c">
        /// Credentials.
        /// </param>
        public GDevice(NetworkLocation address, GuiUpdater p, IEnumerable<NetworkCredential> c)
        {
            this._address = address;
            this.SwType = UnknownDeviceType;
            this.OEM = UnknownOEMCode;
            // Placeholder until UpdateUnitData reads data.xml. Until then ToString shows
            // DeviceType "Unknown" with this version.
            this.Version = new VersionNumber("9.9.9x", false);
            this.DeviceType = UnknownDeviceType;
            this.HttpAlive = false;
            // XmlData starts null here, until UpdateUnitData loads it.
            this.XmlData = null;
            // A null updater is swapped for DummyPrinter, so ActivePrinter calls need no null
            // test.
            this.ActivePrinter = p ?? GuiUpdater.DummyPrinter;
            // Credentials are copied into a new list; a null c gives an empty list.
            this.Credentials = new List<NetworkCredential>();
            if (c != null)
            {
                this.Credentials.AddRange(c);
            }

            this.AvailableFirmware = new List<IFirmware>();
        }

        /// <summary>
        /// Initializes a new instance of the GDevice class.
        /// </summary>
        /// <param name="address">
        /// The address.
        /// </param>
        /// <param name="xmlData">
        /// The XML data.
        /// </param>
        /// <param name="p">
        /// Console updater.
        /// </param>
        /// <param name="ha">
        /// HttpAlive status.
        /// </param>
        /// <param name="c">
        /// Credentials.
        /// </param>
        /// <exception cref="ArgumentNullException">
        /// Argument exception.
        /// </exception>
        /// <exception cref="ArgumentException">
        /// No server information in the XML data.
        /// </exception>
        public GDevice(NetworkLocation address, IndexedList<int, Sensor> xmlData, GuiUpdater p, bool ha, IEnumerable<NetworkCredential> c)
        {
            this._address = address;
            this.SwType = UnknownDeviceType;
            this.OEM = UnknownOEMCode;
            this.Version = new VersionNumber("9.9.9x", false);
            this.DeviceType = UnknownDeviceType;
            // Stored as given: unlike the other constructor, a null p leaves ActivePrinter null.
            this.ActivePrinter = p;
            this.HttpAlive = ha;
            this.Credentials = new List<NetworkCredential>();
            if (c != null)
            {
                this.Credentials.AddRange(c);
            }

            this.AvailableFirmware = new List<IFirmware>();
            if (xmlData != null)
            {
                this.XmlData = xmlData;
            }
            else
            {
                // HwType is virtual, so an override runs here before the derived constructor body.
                throw new ArgumentNullException(string.Format("Null XmlData passed to {0} \"{1}\"", this.HwType, address.Host));
            }

            // Entry -1 holds the server's own data. It must exist and carry at least one
            // attribute.
            if (!this.XmlData.Contains(-1) || this.XmlData[-1].Attributes.Count == 0)
            {
                throw new ArgumentException(string.Format("Unable to retrieve server information for {0} \"{1}\"", this.HwType, address.Host));
            }
        }

        /// <summary>
        /// Gets the DeviceFactory instance.
        /// </summary>
        public static DeviceFactory Factory
        {
            get
            {
                // Fetched on first use and cached after that.
                if (_factory == null)
                {
                    _factory = DeviceFactory.Instance;
                }

                return _factory;
            }
        }

        /// <summary>
        /// Gets the XML data.
        /// </summary>
        public IndexedList<int, Sensor> XmlData { get; protected set; }

        /// <summary>
        /// Gets the type of the hardware.
        /// </summary>
        public virtual HardwareType HwType
        {
            get
            {
                return HardwareType.Unknown;
            }
        }

        /// <summary>
        /// Gets the type of the software.
        /// </summary>
        public string SwType { get; protected set; }

        /// <summary>
        /// Gets the OEM.
        /// </summary>
        public string OEM { get; protected set; }

        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Gets the version.
        /// </summary>
        public VersionNumber Version { get; protected set; }

        /// <summary>
        /// Gets or sets the address.
        /// </summary>
        public virtual NetworkLocation Address 
        { 
            get
            {
                return this._address;
            }

            protected set
            {
                this._address = value;
            }
        }

        /// <summary>
        /// Gets or sets the credentials.
        /// </summary>
        public IList<NetworkCredential> Credentials { get; set; }

        /// <summary>
        /// Gets the available firmware.
        /// </summary>
        public IList<IFirmware> AvailableFirmware { get; private set; }

        /// <summary>
        /// Gets or sets the active printer.
        /// </summary>
        public GuiUpdater ActivePrinter { get; protected set; }

        /// <summary>
        /// Gets the status info.
        /// </summary>
        public StatusInfo StatusInfo
        {
            get
            {
                // A new snapshot is built on each read.
                return new StatusInfo(this.ToString(), this.Address.ToString(), this.Credentials.Count);
            }
        }

        /// <summary>
        /// Gets or sets the type of the device.
        /// </summary>
        protected string DeviceType { get; set; }

        /// <summary>
        /// Gets a value indicating whether HTTP is alive.
        /// </summary>
        protected internal bool HttpAlive { get; protected set; }

        /// <summary>
        /// Gets the hardware id.
        /// </summary>
        public string HardwareID
        {
            get
            {
                string s;
                // Without an entry -1 or a mac-address attribute, every device reports the same
                // all-zero ID.
                if (this.XmlData != null && this.XmlData.Contains(-1) && this.XmlData[-1].Attributes.ContainsKey("mac-address"))
                {
                    s = this.XmlData[-1].Attributes["mac-address"].Value;
                }
                else
                {
                    s = "00:00:00:00:00:00";
                }

                return s;
            }
        }

        /// <summary>
        /// Clean up all managed and unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            // No finalizer is declared here; SuppressFinalize covers subclasses that add one.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// To string method.
        /// </summary>
        /// <returns>
        /// String representation of object.
        /// </returns>
        public override string ToString()
        {
            return string.Format("{0} {1}", this.DeviceType, this.Version);
        }

        /// <summary>
        /// Add firmware.
        /// </summary>
        /// <param name="fws">
        /// Firmware to add.
        /// </param>
        /// <exception cref="FormatException">
        /// Format exception.
        /// </exception>
        public virtual void AddFirmware(IEnumerable<IFirmware> fws)
        {
            foreach (var fw in fws)
            {
                // Stops at the first mismatch; firmware accepted earlier in the same call stays
                // added.
                if (fw.HwType != this.HwType)
                {
                    throw new FormatException(string.Format("Cannot add {0}-type firmware to {1}-type device.", fw.HwType, this.HwType));
                }

                // Membership uses IFirmware equality. Duplicates are skipped with a console
                // message.
                if (!this.AvailableFirmware.Contains(fw))
                {
                    this.AvailableFirmware.Add(fw);
                }
                else
                {
                    Console.WriteLine("Already have firmware " + fw + ". Skipping.");
                }
            }
        }

        /// <summary>
        /// Reboot method.
        /// </summary>
        /// <param name="forceReboot">
        /// Whether or not to force a reboot.
        /// </param>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// Reboot not supported on this product.
        /// </exception>
        public virtual bool Reboot(bool forceReboot)
        {
            throw new NotSupportedException("Unable to reboot " + this.HwType + "-type device");
        }

        /// <summary>
        /// Restore defaults.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// Restoring defaults not supported on this product.
        /// </exception>
        public virtual void RestoreDefaults()
        {
            throw new NotSupportedException("Unable to restore defaults on " + this.HwType + "-type device");
        }

        /// <summary>
        /// Update unit data.
        /// </summary>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        public virtual bool UpdateUnitData()
        {
            var resp = new HttpResponseBlock();
            // At most two GETs are sent. An HTTPException on the first is swallowed and the loop
            // repeats while the code is not OK; one on the second propagates.
            var count = 1;

            do
            {
                try
                {
                    int timeOut;
                    if (this.Address.UseHTTPS)
                    {
                        // HTTPS gets six times the plain HTTP timeout.
                        timeOut = 60;
                    }
                    else
                    {
                        timeOut = 10;
                    }

                    resp = HTTPWrapper.SendGet(this, "data.xml", timeOut, out _, null, false);
                }
                catch (RenroTor.HTTP.HTTPException)
                {
                    if (count >= 2)
                    {
                        throw;
                    }
                }

                count++;
            }
            while (resp.Code != System.Net.HttpStatusCode.OK && count <= 2);

            if (resp.Code != System.Net.HttpStatusCode.OK)
            {
                throw new RenroTor.HTTP.HTTPException("Unable to collect unit data: " + resp.Code, resp.Code);
            }
            else if (resp.Response.Contains("<<<") && resp.Response.Contains(">>>"))
            {
                // A reply holding both "<<<" and ">>>" is taken as an unprogrammed unit, even with
                // status OK.
                throw new RenroTor.HTTP.HTTPException("Unable to collect unit data:  Unit is not programmed.", resp.Code);
            }

            // Now to parse:
            MemoryStream ms = null;
            try
            {
                // The response text is re-encoded as UTF-8 for the parser.
                ms = new MemoryStream(Encoding.UTF8.GetBytes(resp.Response));
                var parsedData = XmlDataParse.Parse(ms);
                // A null parse result returns false and leaves XmlData as it was.
                if (parsedData != null)
                {
                    this.XmlData = parsedData;
                    // The base DetermineSoftwareType throws. A subclass that reports a known
                    // HwType must override it, or this method throws NotSupportedException.
                    if (this.HwType != HardwareType.Unknown)
                    {
                        this.DetermineSoftwareType();
                    }

                    return true;
                }

                return false;
            }
            catch (XmlException ex)
            {
                // Rethrown with the address for context; the inner exception is kept.
                // WaitForDevicePresence catches XmlException and retries.
                throw new XmlException(string.Format("Error in {0}/data.xml: {1}", this.Address, ex.Message), ex);
            }
            finally
            {
                if (ms != null)
                {
                    ms.Close();
                }
            }
        }

        /// <summary>
        /// Update firmware.
        /// </summary>
        /// <param name="activeUpdaters">
        /// Active updaters.
        /// </param>
        /// <param name="cancel">
        /// Cancel.
        /// </param>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        public virtual bool UpdateFirmware(Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            // The base cannot update; it reports that and returns false.
            this.ActivePrinter.Text = string.Format("Unable to update firmware of {0}-type device", this.HwType);
            this.ActivePrinter.Mode = AnimationMode.Static;
            if (activeUpdaters != null)
            {
                // Gives back the caller's slot before returning. Semaphore.Release throws
                // SemaphoreFullException if the caller held none.
                activeUpdaters.Release();
            }

            return false;
        }

        /// <summary>
        /// Convert firmware.
        /// </summary>
        /// <param name="newFirmware">
        /// New firmware.
        /// </param>
        /// <param name="activeUpdaters">
        /// Active updaters.
        /// </param>
        /// <param name="cancel">
        /// Cancel.
        /// </param>
        /// <returns>
        /// GDevice object.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// Not supported exception.
        /// </exception>
        protected internal virtual GDevice ConvertFirmware(IFirmware newFirmware, Semaphore activeUpdaters, ManualResetEvent cancel)
        {
            this.ActivePrinter.Mode = AnimationMode.Static;
            this.ActivePrinter.Text = string.Format("Unable to convert firmware of {0}-type device", this.HwType);
            if (activeUpdaters != null)
            {
                // Released before the throw so the slot is not kept.
                activeUpdaters.Release();
            }

            throw new NotSupportedException(this.ActivePrinter.Text);
        }

        /// <summary>
        /// Determine software type.
        /// </summary>
        /// <exception cref="NotSupportedException">
        /// Determining software type not supported on this product.
        /// </exception>
        protected internal virtual void DetermineSoftwareType()
        {
            throw new NotSupportedException("Cannot determine software type of " + this.HwType + "-type device.");
        }

        /// <summary>
        /// Wait for a device to become available.
        /// </summary>
        /// <param name="deviceNumber">
        /// The device number to wait for (-1 to wait for server itself).
        /// </param>
        /// <param name="totalWaitTime">
        /// The total maximum amount of time to wait, in seconds.
        /// </param>
        /// <param name="attempts">
        /// The maximum number of attempts to get the device information.
        /// </param>
        /// <param name="updateUnitData">
        /// Whether or not to get fresh data before waiting for the device.
        /// </param>
        /// <returns>
        /// The value did the device become available.
        /// </returns>
        public bool WaitForDevicePresence(int deviceNumber, int totalWaitTime, int attempts, bool updateUnitData = true)
        {
            var tstart = DateTime.UtcNow;
            var oldMode = this.ActivePrinter.Mode;
            var oldText = this.ActivePrinter.Text;
            var currentAttempt = 1;
            var doNotUpdate = false;
            const string LongFormattedString = "Waiting for device information {0}/{1}";

            // Non-positive values fall back to 3 attempts and 30 seconds.
            if (attempts <= 0)
            {
                attempts = 3;
            }

            if (totalWaitTime <= 0)
            {
                totalWaitTime = 30;
            }

            // The deadline counts from entry, so the first refresh uses up part of it.
            var tend = tstart.AddSeconds(totalWaitTime);

            if (updateUnitData)
            {
                try
                {
                    this.UpdateUnitData();
                }
                catch (RenroTor.HTTP.HTTPException e)
                {
                    // Only timeouts and XML errors lead to a retry. Any other HTTP status
                    // propagates at once, and the printer text and mode are then not restored.
                    if (e.StatusCode == HttpStatusCode.RequestTimeout)
                    {
                        doNotUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    doNotUpdate = true;
                }
            }

            // doNotUpdate keeps the loop going after a failed refresh, even if older data already
            // lists the device. Without loaded data the device counts as not listed.
            while ((doNotUpdate || this.XmlData == null || !this.XmlData.Contains(deviceNumber)) && DateTime.UtcNow < tend)
            {
                // Integer division: 30 over 3 attempts gives 10, 10 over 3 gives 3, and more
                // attempts than seconds gives 0. Only the deadline ends the loop, so the shown
                // count can pass attempts, e.g. "4/3".
                this.ActivePrinter.PrintWaitCountDown(totalWaitTime / attempts, string.Format(LongFormattedString, currentAttempt, attempts), null);
                this.ActivePrinter.Text = "Gathering unit data";
                this.ActivePrinter.Mode = AnimationMode.Spinner;
                try
                {
                    this.UpdateUnitData();
                    doNotUpdate = false;
                }
                catch (RenroTor.HTTP.HTTPException e)
                {
                    if (e.StatusCode == HttpStatusCode.RequestTimeout)
                    {
                        doNotUpdate = true;
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (XmlException)
                {
                    doNotUpdate = true;
                }

                currentAttempt++;
            }

            this.ActivePrinter.Text = oldText;
            this.ActivePrinter.Mode = oldMode;

            // True if the last loaded data lists the device, even when the deadline was reached.
            return this.XmlData != null && this.XmlData.Contains(deviceNumber);
        }

        /// <summary>
        /// Resets the kWh count
        /// </summary>
        /// <param name="deviceNumber">
        /// The device Number.
        /// </param>
        public virtual void ResetKWh(int deviceNumber)
        {
            throw new NotSupportedException(string.Format("Cannot reset kWh on {0}-type device.", this.HwType));
        }

        /// <summary>
        /// Toggle relays method.
        /// </summary>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        /// <param name="relays">
        /// The relays.
        /// </param>
        /// <param name="cancel">
        /// The cancel.
        /// </param>
        /// <exception cref="NotSupportedException">
        /// Not supported exception.
        /// </exception>
        public virtual void ToggleRelays(int deviceNumber, IList<SettableKeyValuePair<int, Relay.RelayState>> relays, ManualResetEvent cancel)
        {
            throw new NotSupportedException(string.Format("Cannot toggle relays on {0}-type device.", this.HwType));
        }

        /// <summary>
        /// Check PIC update status method.
        /// </summary>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        public virtual PicUpdateStatus CheckPICUpdateStatus(int deviceNumber)
        {
            // Unlike the other base members, this does not throw.
            return PicUpdateStatus.NoneNeeded;
        }

        /// <summary>
        /// Update PIC method.
        /// </summary>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        /// <param name="allowOverride">
        /// The override.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <exception cref="NotSupportedException">
        /// Not supported exception.
        /// </exception>
        public virtual PicUpdateStatus UpdatePIC(int deviceNumber, bool allowOverride = false, string fileName = "~~~~")
        {
            throw new NotSupportedException(string.Format("Cannot program PIC on {0}-type device.", this.HwType));
        }

        /// <summary>
        /// Update slave board PIC method.
        /// </summary>
        /// <param name="deviceNumber">
        /// The device number.
        /// </param>
        /// <param name="slaveNum">
        /// The slave number.
        /// </param>
        /// <param name="allowOverride">
        /// The override.
        /// </param>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <returns>
        /// The status.
        /// </returns>
        /// <exception cref="NotSupportedException">
        /// Not supported exception.
        /// </exception>
        public virtual PicUpdateStatus UpdateSlaveBoardPIC(int deviceNumber, int slaveNum, bool allowOverride = false, string fileName = "~~~~")
        {
            throw new NotSupportedException(string.Format("Cannot program slave board PIC on {0}-type device.", this.HwType));
        }

        /// <summary>
        /// Dispose method.
        /// </summary>
        /// <param name="disposing">
        /// The disposing.
        /// </param>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// Wait for unit data method.
        /// </summary>
        /// <param name="cancel">
        /// The cancel.
        /// </param>
        /// <exception cref="NotSupportedException">
        /// Not supported exception.
        /// </exception>
        public virtual void WaitForData(ManualResetEvent cancel)
        {
            throw new NotSupportedException(string.Format("Cannot wait for unit data on {0}-type device.", this.HwType));
        }

        /// <summary>
        /// Ping check unit method.
        /// </summary>
        /// <param name="timeOut">
        /// The time out.
        /// </param>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        protected bool PingCheckUnit(double timeOut)
        {
            // Discards whether HTTP was what answered.
            return this.PingCheckUnit(timeOut, out _);
        }

        /// <summary>
        /// Ping check unit method.
        /// </summary>
        /// <param name="timeOut">
        /// The time out.
        /// </param>
        /// <param name="foundHTTP">
        /// Whether or not HTTP was found.
        /// </param>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        protected bool PingCheckUnit(double timeOut, out bool foundHTTP)
        {
            var success = false;
            foundHTTP = false;

            var tstart = DateTime.UtcNow;
            var tend = tstart.AddSeconds(timeOut);
            // A timeOut of zero or less makes no attempt and returns false. An attempt begun just
            // before the deadline can run past it.
            while (!success && DateTime.UtcNow < tend)
            {
                // foundHTTP ends true only when the ping failed and the HTTP check succeeded.
                success = ICMP.PingUnit(this.Address, 5.0, null, null);

                if (!success)
                {
                    success = this.HttpCheckUnit();
                    foundHTTP = success;
                }
            }

            return success;
        }

        /// <summary>
        /// Http check unit method.
        /// </summary>
        /// <returns>
        /// Whether or not the operation was successful.
        /// </returns>
        protected bool HttpCheckUnit()
        {
            var success = false;
            int timeOut;
            if (this.Address.UseHTTPS)
            {
                // 30 for HTTPS here, against 60 in UpdateUnitData.
                timeOut = 30;
            }
            else
            {
                timeOut = 10;
            }

            var res = HTTPWrapper.SendGet(this, "/", timeOut, out _, null, false);
            // Only 200 counts; any other status, including redirects, is a failure.
            if (res.Code == HttpStatusCode.OK)
            {
                success = true;
            }

            return success;
        }
    }
}
