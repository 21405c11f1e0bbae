namespace FenvaRex.Devices
{
    /// <summary>
    /// Result of checking or updating the PIC of a device.
    /// </summary>
    internal enum PicUpdateStatus
    {
        NoneNeeded,
        NoneAvailable,
        UpdateRequired,
        Ok
    }
}
