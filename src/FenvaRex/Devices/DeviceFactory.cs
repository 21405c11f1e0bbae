namespace FenvaRex.Devices
{
    using System.Collections.Generic;
    using System.Net;

    using FenvaRex.Firmware;
    using FenvaRex.Network;

    using GALVITEC;
    using GALVITEC.Controls;

    using RenroTor;

    using DorteVel.Collections.Generic;

    /// <summary>
    /// Builds the device objects of the updater and gives them their passwords and upload pages.
    /// </summary>
    internal class DeviceFactory
    {
        /// <summary>
        /// Built once when the class is first used, so every thread reads the same instance.
        /// </summary>
        private static readonly DeviceFactory _instance = new DeviceFactory();

        /// <summary>
        /// Never written after construction, so reads from many threads are safe.
        /// </summary>
        private readonly IDictionary<string, string> _niceNames = new Dictionary<string, string>();

        /// <summary>
        /// Gets the DeviceFactory singleton.
        /// </summary>
        public static DeviceFactory Instance
        {
            get
            {
                return _instance;
            }
        }

        /// <summary>
        /// Gets the display names of data.xml keys. The parser falls back to the key itself for a
        /// key that is not listed.
        /// </summary>
        public IDictionary<string, string> NiceNamesDictionary
        {
            get
            {
                return this._niceNames;
            }
        }

        /// <summary>
        /// Gets or sets whether EM units may use passive FTP; the setting is class-wide on EMDevice.
        /// </summary>
        public bool AllowPassiveMode
        {
            get
            {
                return EMDevice.AllowPassiveMode;
            }

            set
            {
                EMDevice.AllowPassiveMode = value;
            }
        }

        /// <summary>
        /// Creates one device of unknown type for each address, each printing into its own row of
        /// the list, starting at row firstRow.
        /// </summary>
        public IList<GDevice> CreateUnknownDeviceList(IList<SettableKeyValuePair<NetworkLocation, IList<NetworkCredential>>> ips, int firstRow, DbListView sw)
        {
            var units = new List<GDevice>(ips.Count);
            for (int i = 0; i < ips.Count; i++)
            {
                // "N/A" is the status placeholder the list puts in a new row.
                units.Add(new GDevice(ips[i].Key, new GuiUpdater(sw, firstRow + i, "N/A", AnimationMode.Static), ips[i].Value));
            }

            return units;
        }

        /// <summary>
        /// Reads data.xml of the unit and returns a device of the type its console-id names, with
        /// the unit's address, data, row printer and credentials. A unit whose type is unknown is
        /// returned as it is.
        /// </summary>
        public GDevice DetermineHwType(GDevice unit)
        {
            // While the type is Unknown, UpdateUnitData only loads the data. A unit that does not
            // answer makes it throw HTTPException.
            unit.UpdateUnitData();

            // Without a console-id the unit counts as "unk", the code HardwareType keeps for
            // Unknown.
            var consoleId = unit.XmlData.Contains(-1) && unit.XmlData[-1].Attributes.ContainsKey("console-id")
                                ? unit.XmlData[-1].Attributes["console-id"].Value
                                : "unk";

            // The same test as GDevice.HttpCheckUnit: the web interface answers the root page.
            var httpAlive = HTTPWrapper.SendGet(unit, "/", unit.Address.UseHTTPS ? 30 : 10, out _, null, false).Code == HttpStatusCode.OK;

            GDevice device;
            switch (HardwareType.GetHardwareTypeFromConsoleId(consoleId).HwType)
            {
                case HardwareType.BlackBirdName:
                    device = new BBDevice(unit.Address, unit.XmlData, unit.ActivePrinter, httpAlive, unit.Credentials);
                    break;
                case HardwareType.DigiName:
                    device = new DigiDevice(unit.Address, unit.XmlData, unit.ActivePrinter, httpAlive, unit.Credentials);
                    break;
                case HardwareType.EMName:
                    device = new EMDevice(unit.Address, unit.XmlData, unit.ActivePrinter, httpAlive, unit.Credentials);
                    break;
                case HardwareType.OwlName:
                    device = new OwlDevice(unit.Address, unit.XmlData, unit.ActivePrinter, httpAlive, unit.Credentials);
                    break;
                case HardwareType.QuetzalName:
                    device = new QuetzalDevice(unit.Address, unit.XmlData, unit.ActivePrinter, httpAlive, unit.Credentials);
                    break;
                default:
                    return unit;
            }

            device.DetermineSoftwareType();
            return device;
        }

        /// <summary>
        /// Gets the HTTP credentials to log in to the unit with: its own.
        /// </summary>
        public IList<NetworkCredential> GetUnitHttpPasswords(GDevice unit)
        {
            return unit.Credentials;
        }

        /// <summary>
        /// Gets the FTP credentials to log in to the unit with: its own.
        /// </summary>
        public IList<NetworkCredential> GetUnitFtpPasswords(GDevice unit)
        {
            return unit.Credentials;
        }

        /// <summary>
        /// Gets the FTP credentials to try on a unit running this firmware. EMDevice only tries
        /// the first to learn whether FTP still answers; it is the blank credential RenroTor.HTTP
        /// also uses when a unit has none.
        /// </summary>
        public IList<NetworkCredential> GetUnitFtpPasswords(EMFirmware fw)
        {
            return new List<NetworkCredential> { new NetworkCredential() };
        }

        /// <summary>
        /// Gets the pages to request before an upload. None: the upload then logs in with the
        /// unit's first credential.
        /// </summary>
        public IList<string> GetUnitHttpUploadPages(GDevice unit)
        {
            return new List<string>(0);
        }
    }
}
