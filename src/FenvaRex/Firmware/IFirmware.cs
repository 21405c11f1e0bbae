using System;
using FenvaRex.Devices;
using DorteVel;

namespace FenvaRex.Firmware
{
    /// <summary>
    /// A firmware package read from disk. IComparable orders packages so that the newest sorts
    /// last; FirmwareList keeps its lists sorted with it.
    /// </summary>
    internal interface IFirmware : IComparable
    {
        HardwareType HwType { get; }
        string SwType { get; }
        string OEM { get; }
        VersionNumber Version { get; }
        string FirmwarePackageFile { get; }
        DateTime CreateDate { get; }
    }
}
