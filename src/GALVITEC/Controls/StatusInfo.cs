using System.Globalization;

namespace GALVITEC.Controls
{
    /// <summary>
    /// What a status row shows of a unit: its name, its address and how many credentials it has.
    /// </summary>
    internal class StatusInfo
    {
        public StatusInfo(string name, string address, int credentialsCount)
        {
            Name = name;
            Address = address;
            CredentialsCountString = credentialsCount.ToString(CultureInfo.InvariantCulture);
        }

        public string Name { get; private set; }

        public string Address { get; private set; }

        public string CredentialsCountString { get; private set; }
    }
}
